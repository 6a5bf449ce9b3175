/*
 * Declares small shared types: a two-dimensional segment with a boolean flag, and three
 * enumerations whose members number from zero in declaration order.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Splatform;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DynamicPlatforms
{
    /// <summary>
    /// As a struct it is copied on assignment, and a default instance has both ends at the origin
    /// and Major false.
    /// </summary>
    internal struct GridLine
    {
        internal Vector2 A;
        internal Vector2 B;
        internal bool Major;
    }

    internal enum LiftControlLayout
    {
        Minimal,
        Classic,
        SideBySide,
        Basic,
    }

    internal enum PlacementVerdict
    {
        World,
        Attach,
        Blocked
    }

    internal enum PlatformShapeKind
    {
        Square,
        Rectangle,
        Octagon
    }
}
