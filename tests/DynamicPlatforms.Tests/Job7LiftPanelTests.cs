/*
 * Exercises the lift controls piece and the floor panel it opens. BuildLift places a lift with a
 * floor and the controls, adds floors 3 m apart through the editor, then stands the player on the
 * lift aiming at the controls' button. The tests read the board labels and the panel built under
 * the GUI front canvas, and follow trips started from it. They cover closing keys, build mode,
 * floor-button layout, a lift destroyed under open controls and board fitting. The last tests call
 * LiftControlState's helpers with plain values.
 */
using System.Linq;
using DynamicMotionShared;
using Jotunn.Managers;
using StandInHost;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DynamicPlatforms.Tests
{
    public class Job7LiftPanelTests : WorldTest
    {
        /// <summary>
        /// Every test here places exactly one lift, so Single finds it.
        /// </summary>
        static LiftPlatform Lift => LiftPlatform.Loaded.Single();

        /// <summary>A lift with a floor and controls facing its centre, floors added in the editor (3 m apart), the
        /// player standing on it and aiming at the controls' button.</summary>
        static GameObject BuildLift(bool finish, params string[] floors)
        {
            PlaceLift(Spot);
            Host.Place("wood_floor", Spot + Vector3.up * 0.2f);
            var controls = Host.Place(LiftControls.PrefabName, new Vector3(0f, 0.4f, 4.5f));
            if (finish || floors.Length > 0)
            {
                // Floor i is added at 3i + 3 m, so First is at 3 m and Second at 6 m; Escape then
                // closes the editor.
                OpenEditorAndAddFloors(Spot + Vector3.up * 0.1f, finish, floors.Select((name, i) => (name, 3f * i + 3f)).ToArray());
                Host.Key("Escape");
            }
            // The player stands on the lift 0.4 m up at z 5.3 and aims at the controls' hit
            // target, and a short wait lets the hover settle.
            Host.Stand(new Vector3(0f, 0.4f, 5.3f));
            Host.Look(controls.GetComponentInChildren<LiftControlHit>().transform.position);
            Host.Wait(0.3f);
            return controls;
        }

        /// <summary>The text of a board label (Floor, State, LiftName) as drawn now.</summary>
        static string Board(GameObject controls, string part) =>
            controls.GetComponentsInChildren<WorldControlText>().Single(l => l.name == part).GetComponentInChildren<TMPro.TMP_Text>(true).text;
        static Transform Panel => GUIManager.CustomGUIFront.transform.Find("DynamicPlatformsLiftPanel");
        /// <summary>
        /// Reads the colour of a floor button's face, which tells the lit destination apart from
        /// the other buttons.
        /// </summary>
        static Color FaceColour(int floor) =>
            Panel.GetComponentsInChildren<Transform>().Single(t => t.name == "Floor_" + floor).Find("Face").GetComponent<Image>().color;

        [Fact]
        public void Job7_LiftControlsOpenThePanelWhoseFloorButtonSendsTheLiftAndFollowsIt()
        {
            var controls = BuildLift(true, "First", "Second");
            Assert.NotNull(Host.Player.GetHoverObject().GetComponent<LiftControlHit>());
            Assert.Equal("Lift Controls\nGround\n[E] Lift panel\n[P] Lift Editor", Plain(Host.HoverText));
            Assert.Equal("Ground", Board(controls, "Floor"));
            Assert.Equal("Ready", Board(controls, "State"));
            Assert.True(controls.GetComponent<LiftControlPresentation>().Fits);

            Host.Use();
            Assert.True(LiftPanel.IsOpen);
            var lines = Host.WindowTexts();
            // The panel lists the top floor first, so Second comes above First and First above
            // Ground.
            int top = lines.IndexOf("2  Second"), middle = lines.IndexOf("1  First"), ground = lines.IndexOf("G  Ground");
            Assert.True(top >= 0 && top < middle && middle < ground, Window);
            Assert.Contains("height 0.0 m", lines);

            Host.Click("Second");
            Host.Wait(1f);
            Assert.True(Lift.Moving);
            Assert.Contains("▲", lines = Host.WindowTexts());
            Assert.Contains(lines, l => l.StartsWith("travelling | height"));
            Assert.Equal("Up · To Second", Board(controls, "State"));
            // Mid-trip the board shows the direction and destination, and the destination button
            // is lit.
            Assert.NotEqual(FaceColour(0), FaceColour(2)); // the destination is lit

            Host.Wait(4f);
            Assert.False(Lift.Moving);
            Assert.Equal(6f, Lift.CurrentOffset, 2);
            // The player stood 0.4 m above the cabin and has ridden the 6 m climb to 6.4 m.
            Assert.Equal(6.4f, Host.Player.transform.position.y, 1);
            Assert.Contains("height 6.0 m", Host.WindowTexts());
            Assert.Equal("Second", Board(controls, "Floor"));
            Assert.Equal("Ready", Board(controls, "State"));
            Assert.NotEqual(FaceColour(0), FaceColour(2));

            Host.Key("Escape");
            Assert.False(LiftPanel.IsOpen);
            Assert.Empty(Host.WindowTexts());
            Assert.Empty(EngineLoop.Errors);
        }

        [Theory]
        [InlineData("Use")]
        [InlineData("P")]
        [InlineData("×")]
        public void ThePanelClosesOnItsKeysAndGivesBackInputAndCursor(string key)
        {
            BuildLift(true, "First");
            // The cursor starts hidden and locked so the test can see the panel free it and then
            // restore it.
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
            Host.Use();
            // The Use press that opened it does not close it again.
            Assert.True(LiftPanel.IsOpen);
            Assert.Equal(1, GUIManager.InputBlockCount);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // Use, P and the × button each close the panel, leave the editor closed, release the
            // single input block, and hide and lock the cursor again.
            if (key == "×") Host.Click(key); else Host.Key(key);
            Assert.False(LiftPanel.IsOpen);
            Assert.False(LiftEditor.IsOpen);
            Assert.Empty(Host.WindowTexts());
            Assert.Equal(0, GUIManager.InputBlockCount);
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void InBuildModeThePanelSaysSoAndSendsNothing()
        {
            var controls = BuildLift(false, "First");
            Assert.Equal("Building", Board(controls, "State"));
            Host.Use();
            Assert.Contains("BUILD MODE", Window);
            // NewMessages drains earlier messages so only the reply to this click is checked.
            Host.NewMessages();
            Host.Click("First");
            Assert.Contains("centre: The lift is in build mode.", Host.NewMessages());
            Host.Wait(1f);
            Assert.False(Lift.Moving);
            Assert.Equal(0f, Lift.CurrentOffset);
            Assert.Equal(FaceColour(0), FaceColour(1));
        }

        [Theory]
        [InlineData(5, 2, 0f, false)]
        [InlineData(12, 3, 104f, false)]
        [InlineData(13, 3, 0f, true)]
        public void FloorButtonsRunTopFloorFirstInColumnsAndScrollPastFourRows(int count, int columns, float groundX, bool scrolls)
        {
            BuildLift(false);
            Host.Use();
            Assert.True(LiftPanel.IsOpen);
            // The open panel is rebuilt when the lift's floors change.
            PlatformLimits.MaxFloors.Entry.Value = 20f;
            var floors = Enumerable.Range(0, count).Select(i => new LiftFloor(i == 0 ? "Ground" : "F" + i, i * 2f)).ToList();
            Zdo(Lift).Set(LiftPlatform.KFloors, LiftFloors.Serialize(floors));
            Host.Frames(2);

            // Button positions are keyed by the number after Floor_.
            var buttons = Panel.GetComponentsInChildren<RectTransform>().Where(t => t.name.StartsWith("Floor_"))
                .ToDictionary(t => int.Parse(t.name.Substring(6)), t => t.anchoredPosition);
            Assert.Equal(Enumerable.Range(0, count), buttons.Keys.OrderBy(i => i));
            var firstRow = buttons.Values.Where(p => p.y == buttons.Values.Max(q => q.y)).ToList();
            Assert.Equal(columns, firstRow.Count);
            // The top floor is leftmost in the first row, and Ground sits in the bottom row. With
            // 5 floors in 2 columns Ground is at x 0; with 12 in 3 columns it is third in its row,
            // at x 104. 13 floors need a fifth row, so the buttons move into a scroll view's
            // Content.
            Assert.Equal(firstRow.Min(p => p.x), buttons[count - 1].x);
            Assert.Equal(buttons.Values.Max(p => p.y), buttons[count - 1].y);
            Assert.Equal(buttons.Values.Min(p => p.y), buttons[0].y);
            Assert.Equal(groundX, buttons[0].x);
            Assert.Equal(scrolls, (bool)Panel.GetComponentInChildren<ScrollRect>());
            Assert.Equal(scrolls ? "Content" : Panel.name, Panel.GetComponentsInChildren<Transform>().First(t => t.name == "Floor_0").parent.name);
        }

        [Fact]
        public void ControlsWhoseLiftIsGoneSayTheyAreNotAnchored()
        {
            BuildLift(true, "First");
            Host.Use();
            Assert.True(LiftPanel.IsOpen);
            // Without the lift the pieces on it lose their support and break within half a second: keep them.
            foreach (var wear in Object.FindObjectsOfType<WearNTear>()) wear.m_noSupportWear = true;
            // Destroying the lift closes the open panel and releases its input block. The controls
            // then report that they are not anchored.
            ZNetScene.instance.Destroy(Lift.gameObject);
            Host.Frames(2);
            Assert.False(LiftPanel.IsOpen);
            Assert.Equal(0, GUIManager.InputBlockCount);
            Assert.Equal("Lift Controls\nNot anchored to a lift", Plain(Host.HoverText));
            Host.NewMessages();
            Host.Use();
            Assert.False(LiftPanel.IsOpen);
            Assert.Contains("centre: These controls are not anchored to a lift.", Host.NewMessages());
        }

        [Theory]
        [InlineData(.72f, .82f, .1f, .24f, "Observation deck", true)]
        [InlineData(.4f, .82f, .1f, .4f, "", false)]          // the button passes the side edges
        [InlineData(.72f, .45f, .1f, .2f, "", false)]         // the floor label runs into the button
        [InlineData(.72f, .82f, .25f, .24f, "A very long lift alias", false)] // the wrapped label is too tall
        public void TheBoardFitsOnlyWhenButtonsAndLabelsStayInside(float width, float height, float text, float button, string alias, bool fits)
        {
            var board = BuildLift(false).GetComponent<LiftControlPresentation>();
            var profile = new LiftControlProfile { Width = width, Height = height, TextSize = text, ButtonSize = button, Alias = alias };
            Assert.True(profile.Valid);
            board.ApplyProfile(profile);
            // An empty alias leaves Ground on the Floor label, while a given alias replaces it.
            Assert.Equal(alias.Length > 0 ? alias : "Ground", Board(board.gameObject, "Floor"));
            Assert.Equal(fits, board.Fits);
        }

        [Theory]
        [InlineData(0, 3, true, false)]
        [InlineData(1, 3, true, true)]
        [InlineData(2, 3, false, true)]
        [InlineData(3, 3, false, false)]
        [InlineData(-1, 3, false, false)]
        public void ControlStateOffersUpBelowTheTopAndDownAboveTheGround(int index, int count, bool up, bool down)
        {
            // Up holds for indexes 0 to count − 2 and Down for 1 to count − 1; indexes outside 0
            // to count − 1 give neither.
            Assert.Equal(up, LiftControlState.Up(index, count));
            Assert.Equal(down, LiftControlState.Down(index, count));
        }

        [Fact]
        public void ControlStateTravelAndAcceptedCall()
        {
            // Travel gives the sign of the trip, and 0 when not moving or when origin and target
            // match.
            Assert.Equal(1, LiftControlState.Travel(true, 0f, 3f));
            Assert.Equal(-1, LiftControlState.Travel(true, 3f, 0f));
            Assert.Equal(0, LiftControlState.Travel(false, 0f, 3f));
            Assert.Equal(0, LiftControlState.Travel(true, 3f, 3f));
            // Accepted needs the first flag set and the second and third clear, matching non-empty
            // ids, and heights within a small tolerance: 0.005 m apart passes, 0.02 m does not.
            Assert.True(LiftControlState.Accepted(true, false, false, "f1", "f1", 3f, 3.005f));
            Assert.False(LiftControlState.Accepted(true, false, false, "f1", "f1", 3f, 3.02f));
            Assert.False(LiftControlState.Accepted(true, false, false, "f1", "f2", 3f, 3f));
            Assert.False(LiftControlState.Accepted(true, true, false, "f1", "f1", 3f, 3f));
            Assert.False(LiftControlState.Accepted(true, false, true, "f1", "f1", 3f, 3f));
            Assert.False(LiftControlState.Accepted(false, false, false, "f1", "f1", 3f, 3f));
            Assert.False(LiftControlState.Accepted(true, false, false, "", "", 3f, 3f));
        }
    }
}
