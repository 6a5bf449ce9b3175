// Stand-in for the modding library's entry points: Jotunn.Main (its plug-in id) and Jotunn.Logger,
// which writes to standard output and keeps the lines in memory for the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";
    }

    public static class Logger
    {
        /// <summary>Stand-in only: every line logged since the world was last reset.</summary>
        public static List<string> Lines { get; } = new List<string>();

        static Logger() { EngineLoop.Resetting += () => Lines.Clear(); }

        static void Write(string level, object data)
        {
            var line = $"[{level}] {data}";
            Lines.Add(line);
            System.Console.WriteLine(line);
        }

        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);
    }
}
