/*
 * Groups nullable display options for a config entry, plus an optional callback that draws the
 * entry's editor.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace DynamicPlatforms;

internal sealed class ConfigurationManagerAttributes {
  public int? Order;
  public bool? IsAdminOnly;
  public bool? ReadOnly;
  public bool? Browsable;
  public bool? IsAdvanced;
  public Action<ConfigEntryBase> CustomDrawer;
}
