/*
 * Tests the lift editor's MOD SETTINGS page: applying server limits, the information tab, window
 * opacity and the link to Your lifts. On a client only an admin may change limits.
 * PlatformLimits.Set clamps values to each limit's range, rounds whole limits and refuses NaN.
 * Each applied value shows up both in the limit and in the "Server Limits" config entry.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using StandInHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job12SettingsTests : WorldTest
    {
        static void OpenSettings()
        {
            Assert.True(PlaceLift(Spot));
            Host.Look(Spot);
            Host.Key("P");
            Host.Click("MOD SETTINGS");
        }

        /// <summary>
        /// The label text and its input field share a parent. Single throws if the label is missing
        /// or appears twice.
        /// </summary>
        static InputField Field(string label) => UnityEngine.Object.FindObjectsOfType<Text>()
            .Single(t => t.text == label).transform.parent.GetComponentInChildren<InputField>();

        [Fact]
        public void Job12_ModSettingsApplyALimitInformationAndWindowOpacity()
        {
            OpenSettings();
            var window = Host.WindowTexts();
            // Each of the 8 limits has its own Apply row. Max lift height starts at 50.
            Assert.Equal(8, window.Count(l => l.EndsWith("[Apply]")));
            Assert.Contains("Max lift height (m)  {50}  [Apply]", window);

            Host.Set("Max lift height (m)", "80");
            Host.Click("Apply Max lift height (m)");
            Assert.Equal(80f, PlatformLimits.MaxHeight.Value);
            Assert.Equal(80f, Host.Plugin.Config["Server Limits", "Max Lift Height"].BoxedValue);
            Assert.Contains("Max lift height set to 80.", Host.WindowTexts());

            Host.Click("INFORMATION");
            Assert.Contains(Host.WindowTexts(), l => l.StartsWith("Finish building on the THIS LIFT tab"));

            var page = UnityEngine.Object.FindObjectsOfType<Image>().Single(i => i.name == "DynamicPlatformsPage");
            float opaque = page.color.a;
            Host.Set("Window opacity", "0.4");
            Assert.Equal(0.4f, (float)Host.Plugin.Config["Lift Editor", "Window Opacity"].BoxedValue, 3);
            // Opacity scales the page's own alpha: a page with alpha a ends up with a × 0.4, not
            // simply 0.4.
            Assert.Equal(opaque * 0.4f, page.color.a, 3);

            Host.Click("MOD SETTINGS");
            Host.Click("Manage your lifts");
            Assert.Contains("Your lifts", Host.WindowTexts());
            Assert.Empty(EngineLoop.Errors);
        }

        // The host may (the job test applies a limit as the host); on a client only an admin may.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OnAClientOnlyAnAdminMayChangeLimits(bool allowed)
        {
            // With the host acting as a client, the admin flag alone decides whether limits can be
            // edited.
            ZNet.instance.m_actAsClient = true;
            SynchronizationManager.Instance.PlayerIsAdmin = allowed;
            OpenSettings();
            var field = Field("Max floors per lift");
            Assert.Equal(allowed, field.IsInteractable());
            Assert.Equal(allowed, field.transform.parent.GetComponentInChildren<Button>().IsInteractable());
            Assert.Equal(allowed, Host.WindowTexts().Contains("Host/admin: enter a value and press Apply. Limits are server synced and apply to every lift."));
            Assert.Equal(allowed, PlatformLimits.Set(PlatformLimits.MaxFloors, 20f));
            // For a non-admin, the refused Set leaves the default of 12 floors in place.
            Assert.Equal(allowed ? 20f : 12f, PlatformLimits.MaxFloors.Value);
            // The field cannot be interacted with, so typing into it throws.
            if (!allowed) { Assert.Throws<InvalidOperationException>(() => Host.Set("Max floors per lift", "30")); return; }

            Host.Set("Max floors per lift", "1000");
            Host.Click("Apply Max floors per lift");
            // 1000 is clamped to the 32-floor ceiling, and the field is rewritten to show "32".
            Assert.Equal(32f, PlatformLimits.MaxFloors.Value);
            Assert.Equal("32", Field("Max floors per lift").text);
            // An empty entry is refused with the range message and keeps the last value.
            Host.Set("Max floors per lift", "");
            Host.Click("Apply Max floors per lift");
            Assert.Contains("Enter a number between 2 and 32.", Host.WindowTexts());
            Assert.Equal(32f, PlatformLimits.MaxFloors.Value);
        }

        [Theory]
        [InlineData("Max Lift Speed", 0.2f, true, 0.5f)]          // clamped, not rounded
        [InlineData("Max Pieces Per Lift", 59.6f, true, 60f)]     // a whole limit is rounded
        [InlineData("Call Button Range", float.NaN, false, 60f)]  // not a number: refused
        public void LimitsAreClampedAndWholeOnesRounded(string key, float value, bool stored, float expected)
        {
            var limit = PlatformLimits.All.Single(l => l.Key == key);
            Assert.Equal(stored, PlatformLimits.Set(limit, value));
            Assert.Equal(expected, limit.Value, 3);
            Assert.Equal(expected, (float)Host.Plugin.Config["Server Limits", key].BoxedValue, 3);
        }
    }
}
