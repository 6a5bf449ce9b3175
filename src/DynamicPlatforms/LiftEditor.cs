/*
 * Runs an in-game window for editing lift platforms, call buttons and their attached control
 * panels, and for listing the player's placed lifts. Update watches the editor key and a config
 * checkbox, and calls Open, which saves the cursor state, blocks game input and calls Build. Build
 * destroys the whole panel and recreates it for the current mode and page. The page builders lay
 * out rows through Row and register refresher closures that Update runs every frame. Some edits
 * are sent to the lift at once; slider-style edits set a pending flag plus a draft field, and
 * FlushPending sends them at most every 0.2 s unless forced. Update compares PageSignature with
 * the value taken at the last build, so changes that arrive from elsewhere trigger a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DynamicMotionShared;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicPlatforms
{
    // Tabbed editor for lift platforms and call buttons. Slider changes are queued (200 ms) so drags stay
    // responsive without flooding the network.
    public sealed class LiftEditor : MonoBehaviour
    {
        /// <summary>
        /// The live window, or null when closed. IsOpen, Update and LateUpdate all key off whether
        /// it exists, and Build replaces it on every rebuild.
        /// </summary>
        private GameObject panel;
        /// <summary>
        /// Holds the opacity slider and the sun and moon icons. Its images are left out of
        /// imageAlpha, so fading the window never fades the control that undoes the fade.
        /// </summary>
        private GameObject opacityChrome;
        /// <summary>
        /// Backdrop of the dismantle dialog while it is shown. While it is set, Update skips
        /// rebuilds and refreshers, and Escape closes only the dialog.
        /// </summary>
        private GameObject confirmation;
        /// <summary>
        /// Chooses the tab set and the target that Update checks for validity. Registry has no lift
        /// or button target.
        /// </summary>
        private Mode mode = Mode.Lift;
        private int page;
        private LiftPlatform lift;
        private LiftCallButton button;
        /// <summary>
        /// The panel or call-button presentation being styled. A non-null value adds the DISPLAY
        /// and LABELS tabs after the first tab.
        /// </summary>
        private LiftControlPresentation controlTarget;
        /// <summary>
        /// Working copy of the presentation's profile, reloaded whenever the Display or Labels page
        /// is built. The edits made on those pages change it and set pendingControl.
        /// </summary>
        private LiftControlProfile controlDraft;
        private bool pendingControl;
        /// <summary>
        /// Requests a rebuild once no field is focused, no mouse drag is under way and no dialog is
        /// open. It is set by presentation messages or by the controlSyncAt deadline.
        /// </summary>
        private bool refreshControlResult;
        /// <summary>
        /// Unscaled time one second after a profile send, at which the page is rebuilt to show the
        /// stored profile if nothing new is pending. Zero means no wait is armed.
        /// </summary>
        private float controlSyncAt;
        /// <summary>
        /// Kept across rebuilds because Build creates the status label with this text, so a reply
        /// from the presentation is not wiped by the rebuild it causes.
        /// </summary>
        private string lastControlMessage = "";
        private RectTransform content;
        private ScrollRect pageScroll;
        private Text status;
        private Text summary;
        /// <summary>
        /// Vertical layout cursor inside the scroll content, in pixels from the top. Build resets
        /// it to 12 and each Row advances it by the row height plus 8.
        /// </summary>
        private float rowY;
        /// <summary>
        /// True while this editor holds GUIManager input blocking. It guards against saving the
        /// cursor state twice and restoring it twice.
        /// </summary>
        private bool inputBlocked;
        private bool cursorWasVisible;
        private CursorLockMode cursorWasLocked;
        /// <summary>
        /// Per-frame updaters registered by the page builders. They are cleared on every Build and
        /// Close, so they only touch widgets of the current page; each one also null-checks its
        /// widget.
        /// </summary>
        private readonly List<Action> refreshers = new List<Action>();

        /// <summary>
        /// Each flag pairs with a draft field below and marks that draft as waiting for
        /// FlushPending to send it.
        /// </summary>
        private bool pendingFrame, pendingSpeed, pendingMove, pendingGrid;
        private PlatformGrid gridDraft;
        private Vector3 moveOffset;
        private float moveYaw;
        private int frameShape;
        private float frameWidth, frameDepth;
        private float speedValue;
        /// <summary>
        /// Earliest unscaled time at which a non-forced FlushPending may send again.
        /// </summary>
        private float nextSend;
        /// <summary>
        /// Client-local opacity setting, bound in BindSettings. Readers fall back to 1 when it has
        /// not been bound.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<float> windowOpacity;
        private static EditorMenuAction managementAction;
        /// <summary>
        /// PageSignature as computed at the start of the last Build. A difference found in Update
        /// means the shown values are stale.
        /// </summary>
        private string pageSignature = "";
        /// <summary>
        /// Page ids matched by Build's switch and by the tab arrays. Any value not listed in the
        /// switch builds the This Lift page.
        /// </summary>
        private const int PageThisLift = 0, PageFloors = 2, PageSettings = 3, PageInfo = 4;
        private const int PageYourLifts = 5, PageButton = 10, PageDisplay = 11, PageLabels = 12;
        private const int PageCollision = 6;
        /// <summary>
        /// Original alpha of each window image, captured once per build. ApplyOpacity scales from
        /// these values, so repeated frames do not compound: an alpha of 0.65 at opacity 0.5 gives
        /// 0.325 every frame.
        /// </summary>
        private readonly Dictionary<Image, float> imageAlpha = new Dictionary<Image, float>();
        /// <summary>
        /// Generated once by OpacityIcon and shared by every later build in the process.
        /// </summary>
        private static Sprite moonIcon, sunIcon;

        private enum Mode
        {
            Lift = 0,
            Button = 1,
            Registry = 2,
        }

        /// <summary>
        /// Both the collision toggle and the measure button need an editable lift that is not
        /// moving. The toggle callback checks again at click time because the lift can start moving
        /// before the next rebuild disables it.
        /// </summary>
        private void BuildCollisionPage()
        {
            Heading("Moving cabin collision");
            Help("During travel, measured floor and wall sections replace supported rectangular collision. Openings stay open. Unsupported shapes, doors and containers keep their original collision. Full collision returns at stops and while building.", 70f);
            Toggle simple = UiFactory.CleanToggle("Use measured collision during travel", Row(42f).transform, Vector2.zero,
                790f, lift.SimplifiedCollision, v =>
            {
                if (lift && lift.LocalCanEdit && !lift.Moving) lift.Send("collision", p => p.Write(v));
            });
            // Reflects editability as of this build only. A later change to LocalCanEdit or Moving
            // alters PageSignature, which makes Update rebuild the page.
            simple.interactable = lift.LocalCanEdit && !lift.Moving;
            UiFactory.CleanButton("Measure cabin collision", Row(44f).transform, Vector2.zero, 360f, 36f,
                () => lift.Send("measure", null), true).interactable = lift.LocalCanEdit && !lift.Moving;
            UiFactory.CleanToggle("Show collision outlines (this client)", Row(42f).transform, Vector2.zero,
                790f, LiftPlatform.ShowCollision, v => LiftPlatform.ShowCollision = v);
            Text readiness = UiFactory.Label("", Row(52f).transform, Vector2.zero, 790f, 50f, 15, TextAnchor.UpperLeft, GUIManagerOrange, false);
            // Re-reads the lift's collision readiness text every frame, so measurements reported
            // later appear without a rebuild.
            refreshers.Add(() => { if (readiness && lift) readiness.text = lift.CollisionStatus; });
            Text outlines = UiFactory.Label("", Row(46f).transform, Vector2.zero, 790f, 44f, 14, TextAnchor.UpperLeft, GUIManagerOrange, false);
            refreshers.Add(() =>
            {
                if (outlines && lift) outlines.text = lift.CollisionOutlineStatus;
                // SetIsOnWithoutNotify mirrors the lift's saved value without firing the toggle
                // callback, which would send a "collision" message again.
                if (simple && lift) simple.SetIsOnWithoutNotify(lift.SimplifiedCollision);
            });
            Help("Yellow outlines are an unsaved preview; orange outlines are saved floor/wall sections. No wall is added to an open side. Older measurements need Measure cabin collision again. Slopes, irregular meshes and narrow objects keep native collision. The blue 2 m guide is the building limit.", 70f);
        }

        private static Color GUIManagerOrange => GUIManager.Instance.ValheimOrange;

        /// <summary>
        /// With a button target this is button.CanConfigure. Otherwise the lift must be editable by
        /// the local player and not being dismantled. It is always false without a controlTarget.
        /// </summary>
        private bool AppearanceEditable
        {
            get
            {
                // Resolves the owning lift for either mode. For an unlinked button this is null.
                LiftPlatform platform = button ? button.Lift : lift;
                return controlTarget && (button ? button.CanConfigure : platform && platform.LocalCanEdit && !platform.Dismantling);
            }
        }

        /// <summary>
        /// Stricter than AppearanceEditable for size and style changes. Beyond that check, one of
        /// three holds: there is no lift, the button is not attached to a cabin (empty CabinKey),
        /// or the lift is in build mode and stopped. &amp;&amp; binds tighter than ||, so a landing
        /// button linked to a moving lift stays editable, while a cabin button on that lift does
        /// not.
        /// </summary>
        private bool GeometryEditable
        {
            get
            {
                LiftPlatform platform = button ? button.Lift : lift;
                return AppearanceEditable && (!platform || button && button.CabinKey.Length == 0 || platform.BuildMode && !platform.Moving);
            }
        }

        /// <summary>
        /// Style and size controls use GeometryEditable. The title and activity toggles use
        /// AppearanceEditable, so they stay usable while the lift runs.
        /// </summary>
        private void BuildDisplayPage()
        {
            if (!controlTarget)
            {
                Help("Look directly at a panel or call button to edit its appearance.", 58f);
                return;
            }
            // Every rebuild starts the draft from the presentation's current profile, so after a
            // send and a rebuild the page shows what was stored.
            controlDraft = controlTarget.Profile;
            bool editable = GeometryEditable;
            Heading("Appearance style");
            string[] styles = LiftControlProfile.Styles(button);
            GameObject layoutRow = Row(42f);
            UiFactory.Label("Style", layoutRow.transform, new Vector2(-290f, 0f), 250f, 34f, 16,
                TextAnchor.MiddleLeft, Color.white, true);
            // Index 4 of the style list is the overhead display option, and indices 0–3 cast
            // directly to LiftControlLayout. The initial selection is therefore 4 whenever Display
            // is set.
            UiFactory.Dropdown(layoutRow.transform, new Vector2(55f, 0f), 440f,
                styles, controlDraft.Display ? 4 : (int)controlDraft.Layout, index =>
            {
                // Choosing display keeps the current layout and presets it with the display flag.
                // Any other choice presets that layout without it.
                if (index == 4) controlDraft.Preset(controlDraft.Layout, true);
                else controlDraft.Preset((LiftControlLayout)index, false);
                pendingControl = true;
            }).interactable = editable;
            Help("Minimal: clear floor label and large buttons. Classic: title, floor and activity above stacked buttons. Side by side: labels left, buttons right. Basic: recessed live floor readout with vertical buttons.", 64f);
            if (button) Help("Overhead display only turns this same piece into a cosmetic floor indicator with travel arrows. It has no E call action. Use Call Button to link it and Labels to style its lettering.", 58f);
            // Keep the tab selected while the lift is running; only the actual appearance/size edits need
            // stopped build mode. Linked floor, label and glow settings stay available from this page.
            if (!editable) Help("Stop the lift and turn on build mode to change an attached panel's style or size. Labels can still be edited when permitted.", 46f);
            // When a linked button cannot be restyled, this offers a jump to the lift's editor.
            // The pending edits are flushed first so they go to the current target, not the new
            // one.
            if (!editable && button && button.Lift)
            {
                LiftPlatform targetLift = button.Lift;
                UiFactory.CleanButton("Open linked lift settings", Row(42f).transform, Vector2.zero, 440f, 34f,
                    () => { FlushPending(true); Open(Mode.Lift, targetLift, null, PageThisLift); },
                    true).interactable = !targetLift.Dismantling;
            }
            // FloatRow arguments after the setter are minimum, maximum, the value the rewind
            // button restores, and the snap step.
            FloatRow("Backplate width (m)", () => controlDraft.Width, v =>
            { controlDraft.Width = v; pendingControl = true; }, 0.4f, 3f, 0.72f, 0.02f, editable);
            FloatRow("Backplate height (m)", () => controlDraft.Height, v =>
            { controlDraft.Height = v; pendingControl = true; }, 0.3f, 3f, 0.82f, 0.02f, editable);
            FloatRow(controlDraft.Display ? "Arrow diameter (m)" : "Button diameter (m)", () => controlDraft.ButtonSize, v =>
            { controlDraft.ButtonSize = v; pendingControl = true; }, 0.12f, 0.4f, 0.24f, 0.01f, editable);
            // Title and activity lines do not apply to the overhead display or to the Basic
            // layout, so their toggles are disabled in both cases.
            AppearanceToggle("Show lift title", () => controlDraft.ShowName,
                v => controlDraft.ShowName = v, AppearanceEditable && !controlDraft.Display && controlDraft.Layout != LiftControlLayout.Basic);
            AppearanceToggle("Show activity / destination", () => controlDraft.ShowStatus,
                v => controlDraft.ShowStatus = v, AppearanceEditable && !controlDraft.Display && controlDraft.Layout != LiftControlLayout.Basic);
            Help("Backplate sizes change only the board and trim. Lettering and round buttons keep their own proportions. Layout presets choose a suitable starting board size. Attached geometry edits need stopped build mode and must retain cabin support.", 72f);
            Help("Basic uses stacked Up/Down controls and a current-floor readout. Bottom landings have Up, middle landings both, and top landings Down. Accepted destination buttons stay lit until arrival; travel arrows show the cabin's actual approach direction.", 72f);
        }

        /// <summary>
        /// Uses AppearanceEditable, not GeometryEditable, so lettering stays editable while the
        /// lift is moving or out of build mode.
        /// </summary>
        private void BuildLabelsPage()
        {
            // Without a control target the page stays empty. Update switches away only through the
            // close checks, not here.
            if (!controlTarget) return;
            controlDraft = controlTarget.Profile;
            bool editable = AppearanceEditable;
            Heading("Label appearance");
            string[] fonts = { "Serif", "Norse", "Sans" }, align = { "Left", "Centre", "Right" };
            // The getter indexes the array directly, so Font must hold 0–2. The setter stores the
            // clicked name's position.
            ButtonRow("Font", fonts, () => fonts[controlDraft.Font], v =>
            { controlDraft.Font = Array.IndexOf(fonts, v); pendingControl = true; }, editable);
            ButtonRow("Alignment", align, () => align[controlDraft.Alignment], v =>
            { controlDraft.Alignment = Array.IndexOf(align, v); pendingControl = true; }, editable);
            FloatRow("Letter height (m)", () => controlDraft.TextSize, v =>
            { controlDraft.TextSize = v; pendingControl = true; }, 0.05f, 0.25f, 0.1f, 0.005f, editable);
            // The check trims the input, strips any leading '#', parses it as hex and rejects
            // values above 0xFFFFFF. "#edd9ad" becomes 0xEDD9AD; "1000000" parses to 16777216 and
            // is refused. A returned string is shown as an error, and null means the draft was
            // updated.
            AppearanceText("Text colour (hex)", controlDraft.TextColour.ToString("X6"), s =>
            {
                if (!uint.TryParse(s.Trim().TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value) || value > 0xFFFFFF)
                    return "Use six hexadecimal digits, e.g. EDD9AD.";
                controlDraft.TextColour = value; return null;
            }, editable, 7);
            AppearanceText("Active ring (hex)", controlDraft.ActiveColour.ToString("X6"), s =>
            {
                if (!uint.TryParse(s.Trim().TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value) || value > 0xFFFFFF)
                    return "Use six hexadecimal digits, e.g. FFD17A.";
                controlDraft.ActiveColour = value; return null;
            }, editable, 7);
            // Title and alias are stored as typed. The only bound on them is the 48-character
            // field limit.
            AppearanceText("Lift title", controlDraft.Title, s => { controlDraft.Title = s; return null; }, editable, 48);
            AppearanceText("Display alias (optional)", controlDraft.Alias, s => { controlDraft.Alias = s; return null; }, editable, 48);
            AppearanceToggle("Readable at night", () => controlDraft.Readable, v => controlDraft.Readable = v, editable);
            AppearanceToggle("Soft text and button glow", () => controlDraft.Halo, v => controlDraft.Halo = v, editable);
            AppearanceToggle("Dark text outline", () => controlDraft.Outline, v => controlDraft.Outline = v, editable);
            // The range is 0 to 1 in 0.05 steps, and rewind restores 0.3.
            FloatRow("Glow strength", () => controlDraft.HaloStrength, v =>
            { controlDraft.HaloStrength = v; pendingControl = true; }, 0f, 1f, 0.3f, 0.05f, editable);
            Help("Self-lit text stays readable without a torch. Soft glow is optional and creates no real light or shadow. Glyph sizes stay uniform; long names wrap at that size. An alias changes only this label, never the linked floor's identity. Clear it for live floor names.", 72f);
        }

        /// <summary>
        /// Every appearance toggle marks the whole profile for sending, because FlushPending always
        /// sends the full draft.
        /// </summary>
        private void AppearanceToggle(string label, Func<bool> get, Action<bool> set, bool editable)
        {
            UiFactory.CleanToggle(label, Row(42f).transform, Vector2.zero, 790f, get(), v => { set(v); pendingControl = true; })
                .interactable = editable;
        }

        /// <summary>
        /// The set callback returns an error message or null. On an error the draft is unchanged
        /// and the message goes to the status line; the field keeps the typed text until the next
        /// rebuild.
        /// </summary>
        private void AppearanceText(string name, string value, Func<string, string> set, bool editable, int limit)
        {
            GameObject row = Row(42f);
            UiFactory.Label(name, row.transform, new Vector2(-270f, 0f), 300f, 34f, 16,
                TextAnchor.MiddleLeft, Color.white, true);
            InputField input = UiFactory.InputField(row.transform, new Vector2(120f, 0f), 430f, value, InputField.ContentType.Standard);
            // The value is assigned again after creation, together with the character limit, so
            // the field shows exactly the current draft text.
            input.text = value; input.characterLimit = limit; input.interactable = editable;
            // onEndEdit fires when focus leaves the field or Enter is pressed, so a value is
            // applied once per edit rather than on every keystroke.
            input.onEndEdit.AddListener(s =>
            {
                string problem = set(s);
                if (problem != null) { if (status) status.text = problem; }
                else pendingControl = true;
            });
        }

        /// <summary>
        /// Set in Awake. If several editors exist, the last one to wake becomes the instance.
        /// </summary>
        internal static LiftEditor Instance { get; private set; }
        internal static bool IsOpen => Instance && Instance.panel;

        /// <summary>
        /// Must run before the first build for the opacity setting to persist. Until then
        /// windowOpacity is null and opacity stays at 1.
        /// </summary>
        internal static void BindSettings(ConfigFile config)
        {
            // A checkbox that Update consumes once per check, opening the Your Lifts list without
            // aiming at a lift.
            managementAction = new EditorMenuAction(config.Bind("Lift Editor", "Open Your Lifts", false,
                new ConfigDescription("Client-local action. Check to open your lift list without targeting a lift; resets after use. P only opens an editor on a targeted lift, attached floor/wall or call button.",
                    null, new ConfigurationManagerAttributes { Order = 95 })));
            // Bounded to 0.25–1. ApplyOpacity and the slider clamp to the same range.
            windowOpacity = config.Bind("Lift Editor", "Window Opacity", 1f,
                new ConfigDescription("Client-local window background opacity. Moon is more transparent; sun is opaque. Minimum 25%.",
                    new AcceptableValueRange<float>(0.25f, 1f), new ConfigurationManagerAttributes { Order = 90 }));
        }

        /// <summary>
        /// Hooks the static message events that route lift and presentation replies to this window.
        /// OnDestroy removes the same handlers.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            LiftPlatform.OnMessage += ShowMessage;
            LiftControlPresentation.OnMessage += ShowControlMessage;
        }

        private void OnDestroy()
        {
            LiftPlatform.OnMessage -= ShowMessage;
            LiftControlPresentation.OnMessage -= ShowControlMessage;
            // Closing on destroy flushes pending edits and gives the cursor and input back to the
            // game.
            Close();
        }

        /// <summary>
        /// Replies about the lift being edited go to the status line. Anything else, or any reply
        /// while the window is closed, becomes a centre-screen HUD message.
        /// </summary>
        private void ShowMessage(LiftPlatform from, string text)
        {
            if (panel && status && from == lift) status.text = text;
            else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// The rebuild itself is deferred to Update through refreshControlResult. The text is also
        /// saved in lastControlMessage so the rebuilt status line keeps it.
        /// </summary>
        private void ShowControlMessage(LiftControlPresentation from, string text)
        {
            // Let any slider drag finish before rebuilding the page. Rebuilding mid-drag destroyed the slider
            // and made controls appear to stop working.
            if (panel && from == controlTarget)
            {
                lastControlMessage = text;
                if (status) status.text = text;
                refreshControlResult = true;
            }
            else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// The config action is handled first. While open, each frame checks close conditions,
        /// flushes debounced edits, rebuilds on stale data and runs the refreshers. When closed,
        /// the editor key opens a window for whatever the player is looking at.
        /// </summary>
        private void Update()
        {
            if (GUIManager.IsHeadless()) return;
            // Consume is checked even when the window is already open, so the checkbox never stays
            // ticked.
            if (managementAction?.Consume() == true)
            {
                MotionEditorInput.CloseConfigurationManager();
                // Never make one action drag the player into another full custom window: only one platform
                // editor's fullscreen window can be open at a time. If nothing else owns the screen, open the
                // mod's real Lift management page (which contains the authoritative list and row actions).
                if (!MotionEditorInput.PlatformWindowBusy && Player.m_localPlayer && Time.timeScale > 0f
                    && !InventoryGui.IsVisible() && !Menu.IsVisible() && !global::TextInput.IsVisible() && !Console.IsVisible()
                    && GUIManager.CustomGUIFront)
                    Open(Mode.Registry, null, null, PageYourLifts);
                else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Close the current window, then check Open Your Lifts again.");
                // Returning here keeps the same frame from also handling the editor key.
                return;
            }

            if (panel)
            {
                // A focused input field means the player is typing. That stops the editor key from
                // closing the window mid-text and holds back rebuilds that would destroy the
                // field.
                bool typing = panel.GetComponentsInChildren<InputField>().Any(f => f.isFocused);
                // Settings and Information are documentation/account pages, not an attached target.
                bool noTargetNeeded = page == PageYourLifts || page == PageSettings || page == PageInfo;
                // Escape first closes the dismantle dialog. Returning keeps the same key press
                // from also closing the editor.
                if (confirmation && Input.GetKeyDown(KeyCode.Escape))
                {
                    Destroy(confirmation);
                    confirmation = null;
                    return;
                }
                // Close on a lost target (pages that need one), a missing player, Escape, or the
                // editor key while not typing. The inner conditional tests the lift in Lift mode
                // and the button in Button mode.
                if (!noTargetNeeded && (mode == Mode.Lift ? lift == null || !lift.Valid : mode == Mode.Button && (!button || !button.Valid))
                    || Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)
                    || !typing && Input.GetKeyDown(DynamicPlatformsPlugin.EditorKey)) { Close(); return; }
                // Each rebuild below forces the flush first, so a rebuild never throws away a
                // value still in the debounce; the rebuild then reads the drafts back from the lift.
                FlushPending(false);
                // The one-second window after a profile send has passed with nothing new queued,
                // so the page rebuilds to show the stored result.
                if (controlSyncAt > 0f && Time.unscaledTime >= controlSyncAt && !pendingControl)
                    refreshControlResult = true;
                // Rebuilding is held back while a field has focus, the left mouse button is down
                // or the dismantle dialog is up. Destroying the focused field, the slider being
                // dragged or the dialog would lose the edit.
                if (refreshControlResult && !confirmation && !typing && !Input.GetMouseButton(0))
                {
                    refreshControlResult = false;
                    controlSyncAt = 0f;
                    // Forced so the rebuild, which reloads drafts from the target, cannot discard
                    // a queued value.
                    FlushPending(true);
                    Build(preserveScroll: true);
                    return;
                }
                // On target-free pages a vanished lift or button drops the editor into Registry
                // mode. That changes PageSignature's format, so the check below rebuilds with the
                // registry tab set.
                if (noTargetNeeded && (mode == Mode.Lift && (lift == null || !lift.Valid)
                         || mode == Mode.Button && (!button || !button.Valid)))
                    mode = Mode.Registry;
                // No refreshers or signature rebuilds run under the dialog, so its backdrop and
                // buttons are not replaced while shown.
                if (confirmation) return;
                // Values arriving from the server must be redrawn even if this page was untouched while
                // it stayed open — otherwise the window shows the old value until the user clicks elsewhere.
                if (!typing && !Input.GetMouseButton(0) && PageSignature() != pageSignature)
                {
                    FlushPending(true);
                    Build(preserveScroll: true);
                    return;
                }
                // Cheap per-frame updates for values that change without needing a new layout,
                // such as counts, status text and interactability.
                foreach (Action refresh in refreshers) refresh();
                RefreshSummary();
            }
            else if (Input.GetKeyDown(DynamicPlatformsPlugin.EditorKey) && !MotionEditorInput.PlatformWindowBusy
                     && Player.m_localPlayer && Time.timeScale > 0f && !InventoryGui.IsVisible() && !Menu.IsVisible()
                     && !global::TextInput.IsVisible() && !Console.IsVisible() && GUIManager.CustomGUIFront)
            {
                GameObject hovered = Player.m_localPlayer.GetHoverObject();
                // Pieces that count as storage targets are left to the other editor, and the key
                // does nothing here.
                if (!hovered || MotionEditorInput.StorageTarget(hovered)) return;
                LiftCallButton callButton = hovered ? hovered.GetComponentInParent<LiftCallButton>() : null;
                // Call buttons are checked before the lift lookup. A valid button that the player
                // cannot configure consumes the key press without opening anything.
                if (callButton && callButton.Valid)
                {
                    if (callButton.CanConfigure) Open(Mode.Button, null, callButton, PageDisplay, callButton.GetComponent<LiftControlPresentation>());
                    return;
                }
                LiftPlatform target = LiftPlatform.FindFrom(hovered);
                if (target && target.Valid)
                {
                    LiftControlPresentation presentation = hovered.GetComponentInParent<LiftControlPresentation>();
                    // Aiming at a control panel on a lift opens its Display page. Aiming at any
                    // other lift piece opens This Lift.
                    Open(Mode.Lift, target, null, presentation ? PageDisplay : PageThisLift, presentation);
                }
            }
        }

        /// <summary>
        /// Sets the whole target state before building, because Build and PageSignature read these
        /// fields. Switches made from inside the window (tabs, Your Lifts "Open editor") change the
        /// fields and call Build directly, not Open.
        /// </summary>
        private void Open(Mode openMode, LiftPlatform targetLift, LiftCallButton targetButton, int startPage,
            LiftControlPresentation targetControl = null)
        {
            mode = openMode;
            lift = targetLift;
            button = targetButton;
            page = startPage;
            // Clears leftovers from any previous target, so an old presentation reply or sync
            // deadline cannot trigger a rebuild of the new one.
            controlTarget = targetControl; lastControlMessage = ""; refreshControlResult = false; controlSyncAt = 0f;
            // Starts a registry search so the list page has entries, or shows its search message.
            if (page == PageYourLifts) LiftRegistry.Refresh();
            // The cursor state is saved only here, before it is overridden, and not again while the
            // editor is already open; Close restores it only if inputBlocked is set, so a second
            // Close does not restore it twice.
            if (!inputBlocked) { cursorWasVisible = Cursor.visible; cursorWasLocked = Cursor.lockState; }
            // Game input stays blocked and the cursor free until Close reverses all four settings.
            GUIManager.BlockInput(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            inputBlocked = true;
            // A missing/failed Jotunn theme, font or asset must not turn an editor click into a Unity error.
            try { Build(); }
            catch (Exception exception)
            {
                Jotunn.Logger.LogError("Lift Editor failed to open: " + exception);
                // Close undoes the input block that was already applied above, so a failed open
                // does not leave the player stuck with a free cursor.
                Close();
            }
        }

        // Frame on which the editor last closed its panel.
        internal static int ClosedFrame = -1;

        /// <summary>
        /// Recording the frame and flushing happen before the targets are cleared, since
        /// FlushPending needs lift and controlTarget to send anything.
        /// </summary>
        private void Close()
        {
            if (panel) ClosedFrame = Time.frameCount;
            FlushPending(true);
            // SetActive(false) hides the panel immediately, because Destroy only takes effect at
            // the end of the frame.
            if (panel) { panel.SetActive(false); Destroy(panel); }
            // Restores the cursor saved in Open only once. The flag stops a second Close from
            // overwriting the player's cursor again.
            if (inputBlocked) { GUIManager.BlockInput(false); Cursor.visible = cursorWasVisible; Cursor.lockState = cursorWasLocked; inputBlocked = false; }
            panel = null; confirmation = null; lift = null; button = null;
            controlTarget = null;
            // Leaves no closures or image references pointing at the destroyed panel.
            refreshers.Clear(); imageAlpha.Clear();
        }

        // Signature of the open page's content; used to apply values that changed elsewhere.
        private string PageSignature()
        {
            if (page == PageYourLifts || mode == Mode.Registry)
                return mode + "|" + page + "|" + LiftRegistry.Revision + "|" + PlatformLimits.CanEdit;
            if (mode == Mode.Button)
            {
                LiftPlatform linked = button ? button.Lift : null;
                // Covers the button's link and floor, the linked lift's floors and state, and the
                // count of loaded lifts, since that count changes the nearby-lift dropdown.
                return page + "|" + (button ? button.LiftKey + button.FloorName : "") + "|"
                    + (linked ? LiftFloors.Serialize(linked.Floors) + linked.Locked + linked.BuildMode + linked.Moving + linked.Dismantling : "")
                    + "|" + (button && button.CanConfigure) + "|" + LiftPlatform.Loaded.Count + "|" + PlatformLimits.CanEdit;
            }
            // An empty string for a missing lift. Update closes or switches mode in that case
            // before a rebuild matters.
            if (!lift) return "";
            return page + "|" + lift.SimplifiedCollision + "|" + lift.CollisionReady + "|" + lift.BuildMode + "|" + lift.Locked + "|" + (int)lift.Footprint.Shape
                + "|" + LiftFloors.Serialize(lift.Floors) + "|" + (lift.Members.Count > 0) + "|"
                + (page == PageThisLift ? lift.FrameFitSignature + PlatformLimits.MaxWidth.Value : "")
                + "|" + lift.Moving + "|" + lift.Dismantling + "|" + lift.LocalCanEdit + "|" + PlatformLimits.CanEdit;
        }

        /// <summary>
        /// Rebuilds the whole window from scratch. preserveScroll is used for automatic refreshes
        /// so the player's reading position survives; tab switches start at the top.
        /// </summary>
        private void Build(bool preserveScroll = false)
        {
            // A positive anchored y means the content is scrolled down. Negative overscroll is
            // treated as the top.
            float scrollY = preserveScroll && content ? Mathf.Max(0f, content.anchoredPosition.y) : 0f;
            // Jotunn's CreateWoodpanel is called with draggable set, so the player may have moved
            // the window. The position is carried into the new panel.
            Vector2 panelPosition = panel ? panel.GetComponent<RectTransform>().anchoredPosition : Vector2.zero;
            if (panel) { panel.SetActive(false); Destroy(panel); }
            refreshers.Clear();
            // Taken before any page builder reads the lift, so the stored signature matches the
            // values shown.
            pageSignature = PageSignature();
            panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 1000f, 710f, true);
            panel.name = "DynamicPlatformsLiftEditor";
            panel.GetComponent<RectTransform>().anchoredPosition = panelPosition;
            panel.transform.localScale = Vector3.one;
            GameObject icon = UiFactory.OutlineBox("DynamicPlatformsIconFrame", panel.transform,
                new Vector2(-430f, 269f), 92f, 92f, Gold);
            UiFactory.Block("DynamicPlatformsIconBack", icon.transform, Vector2.zero,
                88f, 88f, new Color(0.06f, 0.065f, 0.075f, 0.95f)).GetComponent<Image>().raycastTarget = false;
            Image art = UiFactory.Block("DynamicPlatformsEditorIcon", icon.transform, Vector2.zero, 84f, 84f,
                Color.white).GetComponent<Image>();
            // If branding cannot be applied, the empty art image is removed and a glyph is drawn
            // instead: a dot for buttons, up and down arrows otherwise.
            if (!EditorBranding.Apply(art))
            {
                UnityEngine.Object.Destroy(art.gameObject);
                UiFactory.Label(mode == Mode.Button ? "●" : "▲\n▼", icon.transform, Vector2.zero,
                    88f, 88f, 30, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimOrange).raycastTarget = false;
            }
            string heading = mode == Mode.Button ? "Call Button" : mode == Mode.Registry ? "Your Lifts" : "Lift Editor";
            UiFactory.Label("DYNAMICPLATFORMS ELEVATORS", panel.transform, new Vector2(-95f, 301f),
                540f, 32f, 20, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange);
            UiFactory.Label(heading, panel.transform, new Vector2(-155f, 267f),
                440f, 46f, 32, TextAnchor.MiddleLeft, Color.white);
            UiFactory.Label(mode == Mode.Registry ? "Find and manage your lifts in this world."
                : "Changes apply and save automatically on this " + (mode == Mode.Button ? "call button." : "lift."),
                panel.transform, new Vector2(-105f, 237f), 540f, 28f, 16, TextAnchor.MiddleLeft,
                new Color(0.82f, 0.83f, 0.84f), false);
            UiFactory.Button("×", panel.transform, new Vector2(455f, 302f), 46f, 42f, Close);

            // Tab labels and tabPages are parallel arrays, so index i of one always matches index
            // i of the other.
            string[] tabs = mode == Mode.Registry ? new[] { "YOUR LIFTS", "MOD SETTINGS", "INFORMATION" }
                : mode == Mode.Button ? new[] { "CALL BUTTON", "YOUR LIFTS", "MOD SETTINGS", "INFORMATION" }
                : new[] { "THIS LIFT", "FLOORS", "COLLISION", "YOUR LIFTS", "MOD SETTINGS", "INFORMATION" };
            int[] tabPages = mode == Mode.Registry ? new[] { PageYourLifts, PageSettings, PageInfo }
                : mode == Mode.Button ? new[] { PageButton, PageYourLifts, PageSettings, PageInfo }
                : new[] { PageThisLift, PageFloors, PageCollision, PageYourLifts, PageSettings, PageInfo };
            // DISPLAY and LABELS are inserted after the first tab in both arrays, keeping them
            // aligned.
            if (controlTarget && mode != Mode.Registry)
            {
                tabs = tabs.Take(1).Concat(new[] { "DISPLAY", "LABELS" }).Concat(tabs.Skip(1)).ToArray();
                tabPages = tabPages.Take(1).Concat(new[] { PageDisplay, PageLabels }).Concat(tabPages.Skip(1)).ToArray();
            }
            // Width shrinks with the tab count: more than 6 tabs get 120, 5–6 get 172, otherwise
            // 198. A lift with a control target has 8 tabs, so each is 120 wide, the step is 130
            // and the row spans 1040.
            float tabWidth = tabs.Length > 6 ? 120f : tabs.Length > 4 ? 172f : 198f;
            float tabStep = tabWidth + 10f;
            GameObject tabRow = UiFactory.Empty("DynamicPlatformsTabs", panel.transform, new Vector2(0f, 372f), tabStep * tabs.Length, 44f);
            for (int i = 0; i < tabs.Length; i++)
            {
                int target = tabPages[i];
                // Tabs are centred on the row. With 8 tabs and a 130 step, tab 0 sits at (0 − 3.5)
                // × 130 = −455 and tab 7 at +455.
                SetTabState(UiFactory.CleanTab(tabs[i], tabRow.transform, new Vector2((i - (tabs.Length - 1) * 0.5f) * tabStep, 0f), tabWidth, 42f, () =>
                {
                    // The flush runs before the page changes, so queued slider values still reach
                    // the target the page was editing.
                    FlushPending(true);
                    page = target;
                    if (target == PageYourLifts) LiftRegistry.Refresh();
                    Build();
                }), page == target);
            }

            summary = UiFactory.Label("", panel.transform, new Vector2(-230f, 195f), 440f, 48f, 15, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimBeige, false);
            GameObject scrollObject = UiFactory.CleanScrollView(UiFactory.Block("DynamicPlatformsPage",
                panel.transform, new Vector2(0f, -75f), 920f, 486f,
                new Color(0.045f, 0.05f, 0.06f, 0.65f)).transform, Vector2.zero, 908f, 470f, 500f);
            pageScroll = scrollObject.GetComponent<ScrollRect>();
            content = (RectTransform)scrollObject.transform.Find("Viewport/Content");
            // Top padding, which the Row layout then advances from.
            rowY = 12f;
            switch (page)
            {
                case PageDisplay: BuildDisplayPage(); break;
                case PageLabels: BuildLabelsPage(); break;
                case PageFloors: BuildFloors(); break;
                case PageSettings: BuildSettings(); break;
                case PageInfo: BuildInformation(); break;
                case PageButton: BuildButton(); break;
                case PageYourLifts: BuildYourLifts(); break;
                case PageCollision: BuildCollisionPage(); break;
                default: BuildThisLift(); break;
            }
            // The page is scrollable only when rows run past the minimum height of 454.
            content.sizeDelta = new Vector2(0f, Mathf.Max(454f, rowY + 16f));
            // Canvases are forced to update so the new rect heights are valid, inertia is stopped,
            // and the old offset is clamped to the new range. With content 900 high and a viewport
            // of 470, the maximum is 430, so a saved 600 becomes 430.
            if (preserveScroll && pageScroll)
            {
                Canvas.ForceUpdateCanvases();
                pageScroll.StopMovement();
                float maximum = Mathf.Max(0f, content.rect.height - pageScroll.viewport.rect.height);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Min(scrollY, maximum));
            }

            // Created after the page body, so page builders that write status directly during
            // construction would find the previous label.
            status = UiFactory.Label(lastControlMessage, panel.transform, new Vector2(0f, -335f),
                900f, 36f, 15, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false);
            // Built last so its image scan captures every image on the finished page.
            BuildOpacityChrome();
            RefreshSummary();
        }

        /// <summary>
        /// Refreshed every frame, so counts and the current floor stay live without a rebuild.
        /// </summary>
        private void RefreshSummary()
        {
            if (!summary) return;
            if (page == PageYourLifts || mode == Mode.Registry)
            {
                summary.text = "Your placed lifts in this world | " + LiftRegistry.Entries.Count + " found";
                return;
            }
            if (mode == Mode.Button)
            {
                LiftPlatform l = button ? button.Lift : null;
                // Distance is shown to whole metres, for example "floor Top | 12 m from lift". A
                // button without a linked lift shows "not linked".
                summary.text = "Call button | " + (l ? "floor " + button.FloorName + " | " + button.Distance(l).ToString("0") + " m from lift" : "not linked");
                return;
            }
            if (!lift) return;
            // In build mode the current floor is replaced by BUILD MODE. "read only" is appended
            // when the local player cannot edit.
            summary.text = "Lift | " + (lift.BuildMode ? "BUILD MODE" : lift.CurrentFloorName) + " | " +
                lift.Members.Count + "/" + PlatformLimits.Int(PlatformLimits.MaxPieces) + " pieces | " +
                (lift.Locked ? "locked" : "unlocked") + (lift.LocalCanEdit ? "" : " | read only");
        }

        /// <summary>
        /// Build mode, frame, snap grid, position, speed and lock for the lift being edited. Grid,
        /// position and speed are debounced through FlushPending; build mode and lock are sent on
        /// click.
        /// </summary>
        private void BuildThisLift()
        {
            Heading("Build mode");
            bool building = lift.BuildMode;
            GameObject row = Row(64f);
            // The click sends the inverse of the lift's build mode at click time, not the value
            // captured when the page was built.
            Button toggle = TuningButton(building ? "Finish building" : "Enter build mode",
                building ? "Hide the frame and let the lift move" : "Show the frame and attach new pieces",
                row.transform, Vector2.zero, 560f, () => lift.Send("build", p => p.Write(!lift.BuildMode)));
            toggle.interactable = lift.LocalCanEdit;
            refreshers.Add(() =>
            {
                // Finishing needs at least one piece on the lift, and entering build mode needs
                // the lift stopped. Both need edit rights.
                if (toggle) toggle.interactable = lift.LocalCanEdit && (lift.BuildMode ? lift.Members.Count > 0 : !lift.Moving);
            });
            if (building && lift.Members.Count == 0)
                Help("Build at least one piece on the frame before finishing. The frame hides when you finish, so an empty lift would be invisible and impossible to find.", 48f);
            Help(building
                ? "Build mode is on. Build on the base or a piece attached to it. You have 2 m of extra building room beyond each base edge, up to the cabin height. The outer guides show the limit; nearby pieces that do not touch the lift remain world pieces."
                : "Build mode is off. The lift can move, and anything you build is a normal world piece. You can build walls tightly around the lift; it passes through everything.",
                66f);
            Text pieceStatus = UiFactory.Label("", Row(30f).transform, Vector2.zero, 790f, 28f, 14,
                TextAnchor.MiddleLeft, new Color(1f, 0.83f, 0.49f), false);
            refreshers.Add(() =>
            {
                if (pieceStatus) pieceStatus.text = lift.Members.Count + " / " + PlatformLimits.Int(PlatformLimits.MaxPieces)
                    + " pieces on this lift | cabin height " + lift.CabinHeight.ToString("0.#") + " m";
            });

            // Extra spacing before each section heading.
            rowY += 12f;
            BuildFrameControls(building);
            if (controlTarget) Help("Display and Labels tabs edit this physical panel independently of the lift frame.", 38f);

            rowY += 12f;
            Heading("Snap grid");
            // The draft is seeded from the lift's stored grid on each build. Slider and toggle
            // edits change it and queue one "grid" message.
            gridDraft = lift.Grid;
            bool canGrid = building && lift.LocalCanEdit;
            FloatRow("Grid spacing (m)", () => gridDraft.Spacing, v => { gridDraft.Spacing = v; QueueGrid(); },
                0.25f, 2f, 1f, 0.25f, canGrid);
            FloatRow("Grid offset X (m)", () => gridDraft.OffsetX, v => { gridDraft.OffsetX = v; QueueGrid(); },
                -1f, 1f, 0f, 0.05f, canGrid);
            FloatRow("Grid offset Z (m)", () => gridDraft.OffsetZ, v => { gridDraft.OffsetZ = v; QueueGrid(); },
                -1f, 1f, 0f, 0.05f, canGrid);
            // The label lookup clamps the step to 0–2, so an out-of-range stored value still
            // highlights a valid choice. The setter stores the clicked name's position.
            ButtonRow("Grid rotation", PlatformGrid.RotationNames,
                () => PlatformGrid.RotationNames[Mathf.Clamp(gridDraft.RotationStep, 0, 2)],
                v => { gridDraft.RotationStep = Array.IndexOf(PlatformGrid.RotationNames, v); QueueGrid(); }, canGrid);
            Toggle innerBox = UiFactory.CleanToggle("Inner snap points", Row(42f).transform, Vector2.zero,
                790f, gridDraft.Inner, v => { gridDraft.Inner = v; QueueGrid(); });
            Toggle edges = UiFactory.CleanToggle("Edge and corner snap points", Row(42f).transform, Vector2.zero,
                790f, gridDraft.Edges, v => { gridDraft.Edges = v; QueueGrid(); });
            // The snap toggles, like the grid sliders, need build mode and edit rights.
            innerBox.interactable = edges.interactable = canGrid;
            Toggle overlay = UiFactory.CleanToggle("Show grid overlay (this client)", Row(42f).transform, Vector2.zero,
                790f, DynamicPlatformsPlugin.ShowGridOverlay, v => DynamicPlatformsPlugin.ShowGridOverlay = v);
            refreshers.Add(() => { if (overlay) overlay.SetIsOnWithoutNotify(DynamicPlatformsPlugin.ShowGridOverlay); });
            Text snapCount = UiFactory.Label("", Row(26f).transform, Vector2.zero, 790f, 24f, 14,
                TextAnchor.MiddleLeft, new Color(1f, 0.83f, 0.49f), false);
            // The cap text appears only when the lift reports that snap points were capped at
            // PlatformGrid.MaxSnapPoints.
            refreshers.Add(() => { if (snapCount) snapCount.text = lift.SnapCount + " snap points" + (lift.SnapCapped ? " | limit of " + PlatformGrid.MaxSnapPoints + " reached: use a larger spacing" : ""); });
            Help("White diamonds are edge and corner snaps; small blue squares are the inner grid. Offsets shift the grid within one cell, and rotation follows Valheim's 22.5° build steps. Shared by everyone building on this lift.", 66f);

            rowY += 12f;
            Heading("Position");
            // Position drafts are reloaded from the lift on each build. The four sliders share one
            // pending flag, so each flush sends offset and yaw together.
            moveOffset = lift.PositionOffset; moveYaw = lift.YawOffset;
            bool canMove = building && lift.LocalCanEdit;
            // The floor heights and offset are relative to the lift, so its whole build area can travel together.
            float range = LiftPlatform.MaxMoveOffset;
            FloatRow("Move left / right (m)", () => moveOffset.x, v => { moveOffset.x = v; pendingMove = true; }, -range, range, 0f, 0.05f, canMove);
            FloatRow("Move forward / back (m)", () => moveOffset.z, v => { moveOffset.z = v; pendingMove = true; }, -range, range, 0f, 0.05f, canMove);
            FloatRow("Height (m)", () => moveOffset.y, v => { moveOffset.y = v; pendingMove = true; }, -range, range, 0f, 0.05f, canMove);
            FloatRow("Rotation (°)", () => moveYaw, v => { moveYaw = v; pendingMove = true; }, -180f, 180f, 0f, 1f, canMove);
            Help(canMove ? "Moves the lift from where it was placed, up to " + range.ToString("0") + " m each way. Pieces already on the lift move with it. Floor heights stay relative to the platform."
                : "Turn on build mode to move or rotate the lift.", 48f);

            rowY += 12f;
            Heading("Movement");
            speedValue = lift.Speed;
            // The upper bound follows the server's current maximum speed, and rewind restores the
            // default speed.
            FloatRow("Lift speed (m/s)", () => speedValue, v => { speedValue = v; pendingSpeed = true; },
                0.5f, PlatformLimits.MaxSpeed.Value, LiftPlatform.DefaultSpeed, 0.1f, lift.LocalCanEdit);
            Help("Applies from the next trip. The server max speed is " + PlatformLimits.MaxSpeed.Value.ToString("0.#") +
                " m/s. The lift eases in and out at each end.", 40f);

            rowY += 12f;
            Heading("Lock");
            // The lock state is sent on each click, with no debounce.
            Toggle locked = UiFactory.CleanToggle("Lock lift changes", Row(42f).transform, Vector2.zero,
                790f, lift.Locked, v => lift.Send("lock", p => p.Write(v)));
            // Only the creator may toggle the lock, whatever the lock state is.
            locked.interactable = lift.LocalIsCreator;
            // Keeps the toggle in step with lock changes from the server without sending again.
            refreshers.Add(() => { if (locked) locked.SetIsOnWithoutNotify(lift.Locked); });
            Help(lift.LocalIsCreator
                ? "You built this lift. When it's locked, only you can toggle build mode or change its frame, floors or speed. Everyone can still ride and call it."
                : "Only the lift's builder can lock or unlock it. When it's locked, everyone can still ride and call it.", 48f);
        }

        /// <summary>
        /// Marks the frame draft for the next flush. The caller sets frameShape, frameWidth and
        /// frameDepth first.
        /// </summary>
        private void QueueFrame() { pendingFrame = true; }
        private void QueueGrid() { pendingGrid = true; }

        /// <summary>
        /// Lists floors with editable names and heights, Go and delete buttons, nudge controls and
        /// two ways to add a floor. Floor edits are sent on each Enter, not debounced.
        /// </summary>
        private void BuildFloors()
        {
            Heading("Floors");
            Help("Heights are measured from the ground floor. Edit a name or height and press Enter to save. Max " +
                PlatformLimits.Int(PlatformLimits.MaxFloors) + " floors, up to " + PlatformLimits.MaxHeight.Value.ToString("0") + " m.", 40f);
            // The floor list read at build time serves as the expected baseline for every edit on
            // this page until the next rebuild.
            List<LiftFloor> floors = lift.Floors;
            bool canEdit = lift.LocalCanEdit;
            // Shared by every row's callbacks, so editing any single field submits the whole
            // table.
            List<InputField> names = new List<InputField>(), heights = new List<InputField>();
            GameObject header = Row(24f);
            UiFactory.Label("Name", header.transform, new Vector2(-250f, 0f), 200f, 22f, 13, TextAnchor.MiddleLeft, Beige, false);
            UiFactory.Label("Height (m)", header.transform, new Vector2(40f, 0f), 140f, 22f, 13, TextAnchor.MiddleLeft, Beige, false);
            for (int i = 0; i < floors.Count; i++)
            {
                // Copied for the closures, because the loop variable i keeps changing after they
                // are created.
                int index = i;
                GameObject row = Row(40f);
                InputField name = UiFactory.InputField(row.transform, new Vector2(-200f, 0f), 300f, "Floor name");
                name.characterLimit = 24;
                name.SetTextWithoutNotify(floors[i].Name); name.interactable = canEdit;
                InputField height = UiFactory.InputField(row.transform, new Vector2(60f, 0f), 140f, "0", InputField.ContentType.DecimalNumber);
                height.SetTextWithoutNotify(floors[i].Height.ToString("0.##", CultureInfo.InvariantCulture));
                height.interactable = canEdit && i > 0; // the ground floor is always at 0 m
                names.Add(name); heights.Add(height);
                // Any edit saves the whole table; −1 means no row is removed.
                name.onEndEdit.AddListener(_ => SaveFloors(names, heights, floors, -1));
                height.onEndEdit.AddListener(_ => SaveFloors(names, heights, floors, -1));
                // Sends the floor's Id, not its index or name, so the button keeps its target
                // after a rename.
                Button go = UiFactory.CleanButton("Go", row.transform, new Vector2(215f, 0f), 110f, 34f,
                    () => lift.SendGotoId(floors[index].Id), true);
                refreshers.Add(() => { if (go) go.interactable = !lift.BuildMode; });
                // Only non-ground floors get a delete button, which saves the table without that
                // row.
                if (i > 0) UiFactory.CleanButton("×", row.transform, new Vector2(330f, 0f), 42f, 34f, () =>
                    SaveFloors(names, heights, floors, index), true).interactable = canEdit;
            }
            Text liftState = UiFactory.Label("", Row(30f).transform, Vector2.zero, 790f, 28f, 14,
                TextAnchor.MiddleLeft, new Color(1f, 0.83f, 0.49f), false);
            refreshers.Add(() => { if (liftState) liftState.text = lift.BuildMode
                ? "The lift is in build mode. Finish building on the THIS LIFT tab to move it."
                : "Now: " + lift.CurrentFloorName + " | height " + lift.CurrentOffset.ToString("0.00") + " m"; });
            GameObject nudge = Row(40f);
            // Each click sends a one-metre move. The refresher below disables both buttons in
            // build mode or without edit rights.
            Button up = UiFactory.CleanButton("▲ Up 1 m", nudge.transform, new Vector2(-135f, 0f), 256f, 36f, () => lift.Send("nudge", p => p.Write(1f)), true);
            Button down = UiFactory.CleanButton("▼ Down 1 m", nudge.transform, new Vector2(135f, 0f), 256f, 36f, () => lift.Send("nudge", p => p.Write(-1f)), true);
            refreshers.Add(() => { if (up) up.interactable = down.interactable = !lift.BuildMode && lift.LocalCanEdit; });

            rowY += 12f;
            Heading("Add a floor");
            GameObject add = Row(40f);
            InputField newName = UiFactory.InputField(add.transform, new Vector2(-200f, 0f), 300f, "New floor name");
            newName.characterLimit = 24; newName.interactable = canEdit;
            InputField newHeight = UiFactory.InputField(add.transform, new Vector2(60f, 0f), 140f, "height", InputField.ContentType.DecimalNumber);
            newHeight.interactable = canEdit;
            // The name and height fields are checked, then the new floor is appended to a fresh
            // copy of the lift's floors and the whole list is sent.
            UiFactory.CleanButton("Add", add.transform, new Vector2(215f, 0f), 110f, 34f, () =>
            {
                // Heights must parse with invariant culture and lie between 0.25 m and the
                // server's maximum, so "0.2" or "2,5" is refused.
                if (!float.TryParse(newHeight.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float h) || h < 0.25f ||
                    h > PlatformLimits.MaxHeight.Value)
                {
                    status.text = "Enter a height between 0.25 and " + PlatformLimits.MaxHeight.Value.ToString("0") + " m.";
                    return;
                }
                // Read at click time, not from the build-time list, so the request is based on the
                // lift's current floors.
                List<LiftFloor> edited = lift.Floors;
                // Preserve the Add request's exact expected baseline even if the local page has a stale item.
                string expectedFloors = LiftFloors.Serialize(edited);
                if (edited.Count >= PlatformLimits.Int(PlatformLimits.MaxFloors))
                {
                    status.text = "This lift already has the maximum number of floors.";
                    return;
                }
                // Floors closer than 0.25 m to each other are refused. With a floor at 4.0, 4.2 is
                // rejected, while 4.25 passes because |4.0 − 4.25| is not below 0.25.
                if (edited.Any(f => Mathf.Abs(f.Height - h) < 0.25f))
                {
                    status.text = "There is already a floor at that height.";
                    return;
                }
                // An empty or cleaned-away name becomes "Floor N", where N is the count before
                // adding. Adding to three floors gives "Floor 3".
                edited.Add(new LiftFloor(LiftFloors.Clean(newName.text).Length > 0
                    ? LiftFloors.Clean(newName.text) : "Floor " + edited.Count, h));
                // The message carries both the baseline serialization and the edited list.
                lift.Send("floors", p =>
                {
                    p.Write(expectedFloors);
                    p.Write(LiftFloors.Serialize(edited));
                });
            }, true).interactable = canEdit;
            GameObject here = Row(40f);
            // Leaves the height to the lift's current position and sends only the typed name, or
            // an empty string.
            Button addHere = UiFactory.CleanButton("Add floor at current height", here.transform, Vector2.zero, 560f, 36f, () =>
                lift.Send("addhere", p => p.Write(newName.text ?? "")), true);
            BorderButton(addHere, Gold);
            refreshers.Add(() => { if (addHere) addHere.interactable = canEdit && !lift.Moving; });
            Help("Nudge the lift with Up/Down 1 m above, then add a floor where it stops. Call buttons keep their floor link when you rename or reorder floors. Deleting a floor requires its buttons to be relinked.", 48f);
        }

        /// <summary>
        /// Rebuilds the floor list from the fields, optionally dropping removeIndex, validates it,
        /// and sends it with the build-time list as the baseline. Nothing is sent on any failure.
        /// </summary>
        private void SaveFloors(List<InputField> names, List<InputField> heights, List<LiftFloor> original, int removeIndex)
        {
            // The edit right is re-checked at save time, since the fields were made interactable
            // when the page was built.
            if (!lift || !lift.LocalCanEdit) return;
            List<LiftFloor> draft = new List<LiftFloor>();
            for (int i = 0; i < names.Count; i++)
            {
                if (i == removeIndex) continue;
                // One missing field or one unparsable height aborts the whole save, so a partial
                // table is never sent.
                if (!names[i] || !heights[i] || !float.TryParse(heights[i].text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float height))
                {
                    status.text = "Enter a valid height. No changes were saved.";
                    return;
                }
                // Whatever the ground row contains, it is saved at 0 m.
                if (i == 0) height = 0f; // the ground floor is always at 0 m
                // Rows are built from original in the same order, so index i still points at the
                // same floor's Id even after names and heights change.
                draft.Add(new LiftFloor(LiftFloors.Clean(names[i].text), height, original[i].Id));
            }
            // Checks the serialized draft against the original and the server's floor and height
            // limits. Any problem text goes to the status line.
            if (!LiftFloors.TryEdit(LiftFloors.Serialize(draft), original, PlatformLimits.MaxHeight.Value,
                PlatformLimits.Int(PlatformLimits.MaxFloors), out List<LiftFloor> valid, out string problem))
            {
                status.text = problem;
                return;
            }
            // The baseline is the list this page was built from, not the lift's current list.
            string expected = LiftFloors.Serialize(original);
            lift.Send("floors", p => { p.Write(expected); p.Write(LiftFloors.Serialize(valid)); });
        }

        /// <summary>
        /// Server limits are editable by hosts and admins. Everyone else sees read-only fields with
        /// disabled Apply buttons.
        /// </summary>
        private void BuildSettings()
        {
            UiFactory.CleanButton("Manage your lifts", Row(44f).transform, Vector2.zero, 300f, 36f, () =>
            { FlushPending(true); page = PageYourLifts; LiftRegistry.Refresh(); Build(); }, true);
            bool canChange = PlatformLimits.CanEdit;
            Heading("Server limits");
            Help(canChange
                ? "Host/admin: enter a value and press Apply. Limits are server synced and apply to every lift."
                : "Read only. Only the host or a server admin can change these limits.", 40f);
            foreach (PlatformLimits.Limit limit in PlatformLimits.All)
            {
                // Copied so each Apply closure uses its own limit rather than the loop variable.
                PlatformLimits.Limit current = limit;
                GameObject row = Row(40f);
                UiFactory.Label(limit.Title + (limit.Unit.Length > 0 ? " (" + limit.Unit + ")" : ""),
                    row.transform, new Vector2(-250f, 0f), 330f, 34f, 16, TextAnchor.MiddleLeft, Color.white, true);
                // The placeholder shows the allowed range, and whole-number limits get an
                // integer-only field.
                InputField field = UiFactory.InputField(row.transform, new Vector2(60f, 0f), 140f,
                    limit.Min + "-" + limit.Max, limit.Whole ? InputField.ContentType.IntegerNumber : InputField.ContentType.DecimalNumber);
                field.SetTextWithoutNotify(Format(limit));
                field.interactable = canChange;
                UiFactory.CleanButton("Apply", row.transform, new Vector2(230f, 0f), 150f, 34f, () =>
                {
                    // A non-number is rejected before PlatformLimits.Set is asked. Set's boolean
                    // result chooses between the confirmation and the permission message.
                    if (!float.TryParse(field.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    { status.text = "Enter a number between " + current.Min + " and " + current.Max + "."; return; }
                    status.text = PlatformLimits.Set(current, value) ? current.Title + " set to " + Format(current) + "."
                        : "Only the host or an admin can change server limits.";
                    // Rewrites the field from the stored limit after the attempt, so it shows the
                    // value actually in effect.
                    field.SetTextWithoutNotify(Format(current));
                }, true).interactable = canChange;
                UiFactory.Label(limit.Help + " Default " + limit.Default + ".", Row(22f).transform, new Vector2(10f, 0f),
                    770f, 20f, 12, TextAnchor.MiddleLeft, new Color(0.76f, 0.78f, 0.8f), false).raycastTarget = false;
            }
            rowY += 12f;
            Heading("This client");
            Help("Lift Editor key: " + DynamicPlatformsPlugin.EditorKey + ". Change it and the window opacity in the BepInEx configuration (Lift Editor section).", 40f);
        }

        /// <summary>
        /// Whole limits are shown as integers and others with up to two decimals in invariant
        /// culture. 3 shows as "3", and 2.5 as "2.5".
        /// </summary>
        private static string Format(PlatformLimits.Limit limit)
            => limit.Whole ? PlatformLimits.Int(limit).ToString()
                : limit.Value.ToString("0.##", CultureInfo.InvariantCulture);

        // Lists every placed lift from the world registry, nearest first; only loaded lifts can be opened.
        private void BuildYourLifts()
        {
            // Entries come from LiftRegistry, so the list reflects the last refresh rather than
            // live scene objects.
            Heading("Your lifts");
            Help("Every lift you placed in this world, including saved lifts outside the loaded area. Mark a lift on the map to find it. Visit unloaded lifts before dismantling so every block and container can drop its contents normally.", 66f);
            Button refresh = UiFactory.CleanButton("Refresh list", Row(42f).transform, Vector2.zero, 260f, 34f,
                LiftRegistry.Refresh, true);
            // The refresh button is disabled during a search, and the status line mirrors the
            // registry's message each frame.
            refreshers.Add(() =>
            {
                if (refresh) refresh.interactable = !LiftRegistry.Searching;
                if (status) status.text = LiftRegistry.Message;
            });

            // Without a player, distances are measured from the world origin.
            Vector3 playerPosition = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
            List<LiftRegistry.Entry> entries = LiftRegistry.Entries
                .OrderBy(entry => Vector3.Distance(entry.Position, playerPosition)).ToList();
            foreach (LiftRegistry.Entry entry in entries)
            {
                // Copied for the row's button closures.
                LiftRegistry.Entry selected = entry;
                GameObject row = Row(110f);
                UiFactory.Label(entry.Title, row.transform, new Vector2(-110f, 34f), 550f, 30f,
                    18, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange).raycastTarget = false;
                UiFactory.Label(entry.Floors + " floors | " + entry.Pieces + " blocks | " + (entry.Building ? "build mode" : "operating"),
                    row.transform, new Vector2(-110f, 5f), 550f, 26f, 15, TextAnchor.MiddleLeft, Beige, false).raycastTarget = false;
                UiFactory.Label(Vector3.Distance(entry.Position, playerPosition).ToString("0")
                        + " m away | X " + entry.Position.x.ToString("0") + ", Z " + entry.Position.z.ToString("0")
                        + (entry.Loaded ? " | loaded" : " | visit to load"),
                    row.transform, new Vector2(-110f, -24f), 550f, 26f, 13, TextAnchor.MiddleLeft,
                    GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
                // Marks the lift, closes the editor, which restores the cursor, and opens the
                // large map.
                UiFactory.CleanButton("Show on map", row.transform, new Vector2(290f, 32f), 170f, 28f, () =>
                {
                    LiftRegistry.Mark(selected); Close();
                    Minimap.instance?.SetMapMode(Minimap.MapMode.Large);
                }, true);
                // Switches this window to the chosen lift in place, without calling Open. The lift
                // is looked up again at click time because it may have unloaded since the list was
                // built.
                UiFactory.CleanButton("Open editor", row.transform, Vector2.right * 290f, 170f, 28f, () =>
                {
                    LiftPlatform targetLift = LiftPlatform.Find(selected.Key);
                    if (!targetLift || !targetLift.Valid) { status.text = "That lift isn't loaded. Go closer, then refresh."; return; }
                    FlushPending(true);
                    mode = Mode.Lift;
                    lift = targetLift;
                    button = null;
                    page = PageThisLift;
                    Build();
                }, true).interactable = LiftPlatform.Find(entry.Key);
                UiFactory.CleanButton("Delete lift…", row.transform, new Vector2(290f, -32f), 170f, 28f,
                    () => ConfirmDismantle(selected), true).interactable = entry.Ready;
            }
            // An empty list shows either the searching message or a prompt to refresh.
            if (LiftRegistry.Entries.Count == 0)
                Help(LiftRegistry.Searching ? "Searching this world's placed lifts…" : "No lifts listed. Press Refresh to check the world.", 42f);
        }

        /// <summary>
        /// Only one dialog exists at a time. The dark backdrop is larger than the panel and covers
        /// the page beneath it.
        /// </summary>
        private void ConfirmDismantle(LiftRegistry.Entry entry)
        {
            if (confirmation) Destroy(confirmation);
            confirmation = UiFactory.Block("ConfirmDismantleBackdrop", panel.transform, Vector2.zero,
                1080f, 850f, new Color(0f, 0f, 0f, 0.9f));
            GameObject dialog = UiFactory.OutlineBox("ConfirmDismantle", confirmation.transform, Vector2.zero,
                670f, 310f, Gold);
            UiFactory.Label("Delete " + entry.Title + "?", dialog.transform, new Vector2(0f, 103f),
                610f, 36f, 24, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimOrange).raycastTarget = false;
            UiFactory.Label(entry.Pieces > 0
                ? "This will dismantle the lift base and all " + entry.Pieces + " attached blocks. Building resources and container contents will drop at the lift. This cannot be undone."
                : "This will dismantle the empty lift base and drop its building resources at the lift. This cannot be undone.",
                dialog.transform, new Vector2(0f, 12f), 600f, 132f, 17, TextAnchor.MiddleCenter, Beige,
                false).raycastTarget = false;
            UiFactory.CleanButton("Cancel", dialog.transform, new Vector2(-145f, -103f), 230f, 42f,
                () => { Destroy(confirmation); confirmation = null; }, true);
            // The dialog is removed before the dismantle call, so the window is not left behind an
            // open dialog if the registry reports back.
            UiFactory.CleanButton("Dismantle lift", dialog.transform, new Vector2(145f, -103f), 230f, 42f,
                () => { Destroy(confirmation); confirmation = null; LiftRegistry.Dismantle(entry); }, true);
        }

        private void BuildInformation()
        {
            Heading("DynamicPlatforms Elevators 0.2.0 | Beta 4");
            Help("Build a Lift Platform from the Dynamic Storage hammer section. It starts in build mode: build your lift's floor, walls and Lift Controls on the frame. Every piece must touch the lift and stay within the outer guides, 2 m beyond each base edge.", 66f);
            Help("Finish building on the THIS LIFT tab (at least one piece must be on the lift). The frame hides and becomes non-solid, so you stand on what you built. Lift pieces can't be removed or damaged until you turn build mode back on.", 66f);
            Help("Lift pieces pass through terrain and other buildings, so you can build a tight shaft around the lift. Riders still collide with the world: if the lift passes through a rock, you will hit it.", 66f);
            Help("Lift Controls open the floor panel. Call Buttons can sit at landings or travel inside the cabin as direct floor buttons. An attached button controls its own lift. Look at a control and press " + DynamicPlatformsPlugin.EditorKey + " for Display and Labels settings; call button settings also select its floor.", 66f);
            Help("Not allowed on a lift: portals, beds, crafting stations and other platform frameworks.", 30f);

            Heading("Testing");
            Help("Test build. Every server and client needs the same DynamicPlatforms Elevators version. Test on a copy of your world. In-game behaviour, multiplayer and save/reload checks are NOT RUN yet.", 48f);
        }

        /// <summary>
        /// Requires a button target. It offers a lift choice among nearby loaded lifts, a floor
        /// choice for the linked lift, and an automatic link.
        /// </summary>
        private void BuildButton()
        {
            LiftPlatform linked = button.Lift;
            bool canEdit = button.CanConfigure;
            Heading("Linked lift");
            // Only valid, keyed lifts within call range qualify. A button fixed inside a cabin may
            // only pick its own cabin's lift. The list is ordered nearest first.
            List<LiftPlatform> nearby = LiftPlatform.Loaded
                .Where(l => l && l.Valid && l.Key.Length > 0 && (button.CabinKey.Length == 0 || l.Key == button.CabinKey)
                    && button.Distance(l) <= PlatformLimits.CallRange.Value)
                .OrderBy(l => button.Distance(l)).ToList();
            if (nearby.Count == 0)
                Help("No lift within " + PlatformLimits.CallRange.Value.ToString("0") + " m. Build a Lift Platform nearby, then link this button.", 40f);
            else
            {
                // Lifts are labelled by rank in the distance order, not by name, for example "Lift
                // 1 | 6 m | 3 floors".
                string[] labels = nearby.Select((l, i) => "Lift " + (i + 1) + " | " + button.Distance(l).ToString("0") +
                    " m | " + l.Floors.Count + " floors").ToArray();
                // An unlinked button, or one linked to a lift that is out of the list, shows the
                // nearest lift as selected.
                int current = Mathf.Max(0, nearby.IndexOf(linked));
                GameObject liftRow = Row();
                UiFactory.Label("Lift", liftRow.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, Color.white, true);
                UiFactory.Dropdown(liftRow.transform, new Vector2(55f, 0f), 440f, labels, current, i =>
                {
                    LiftPlatform chosen = nearby[i];
                    List<LiftFloor> floors = chosen.Floors;
                    // The new link takes the floor nearest the button's height, measured 1.2 m
                    // below the button and relative to the lift's base. A button at y 31.2 on a
                    // lift based at y 20 links to the floor nearest 10 m.
                    status.text = button.Link(chosen, floors[LiftFloors.Nearest(floors,
                        button.transform.position.y - 1.2f - chosen.BasePosition.y)].Id);
                }).interactable = canEdit;
            }
            if (linked)
            {
                List<LiftFloor> floors = linked.Floors;
                string[] floorLabels = floors.Select(f => f.Name + "  (" + f.Height.ToString("0.#") + " m)").ToArray();
                // A negative index means the stored floor no longer exists. The dropdown then
                // falls back to the first floor.
                int floorIndex = button.FloorIndex(floors);
                if (floorIndex < 0) Help("This button's floor \"" + button.FloorName + "\" no longer exists. Choose a floor below.", 30f);
                GameObject floorRow = Row();
                UiFactory.Label("Floor", floorRow.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, Color.white, true);
                UiFactory.Dropdown(floorRow.transform, new Vector2(55f, 0f), 440f, floorLabels,
                    Mathf.Max(0, floorIndex), i => status.text = button.Link(linked, floors[i].Id)).interactable = canEdit;
            }
            GameObject nearest = Row(40f);
            Button link = UiFactory.CleanButton("Link to nearest lift", nearest.transform, Vector2.zero, 560f, 36f,
                () => status.text = button.AutoLink(), true);
            BorderButton(link, Gold);
            link.interactable = canEdit;
            Help(canEdit
                ? "Use the button to call the lift to its floor. Range " + PlatformLimits.CallRange.Value.ToString("0") +
                  " m; max " + PlatformLimits.Int(PlatformLimits.MaxButtons) + " buttons per lift."
                : "The linked lift is locked, so only its builder can relink this button.", 40f);
            if (controlTarget) Help("Use Display to choose a layout or turn this item into an overhead indicator. Labels adjusts text and night readability.", 48f);
        }

        /// <summary>Sends any not-yet-sent slider/colour change. Always runs before the window goes away.</summary>
        private void FlushPending(bool force = false)
        {
            // Returns at once when nothing is queued, leaving nextSend unchanged.
            if (!pendingFrame && !pendingSpeed && !pendingMove && !pendingGrid && !pendingControl) return;
            if (!force && Time.unscaledTime < nextSend) return; // debounce slider drags, save once when done
            // The send time is pushed back even when forced, so a drag right after a forced flush
            // still waits 0.2 s.
            nextSend = Time.unscaledTime + 0.2f;
            // The control profile is sent whole, and the one-second sync deadline is armed for the
            // rebuild that shows the stored result.
            if (pendingControl && controlTarget)
            {
                if (controlDraft != null) controlTarget.SendProfile(controlDraft);
                controlSyncAt = Time.unscaledTime + 1f;
            }
            // Cleared even when no control target exists, so a flag left from an earlier target
            // cannot send later.
            pendingControl = false;
            if (lift && lift.Valid)
            {
                // The values are copied into locals before the Send lambdas capture them, fixing
                // what is written to the moment of the flush.
                if (pendingFrame) { int shape = frameShape; float width = frameWidth, depth = frameDepth; lift.Send("frame", p => { p.Write(shape); p.Write(width); p.Write(depth); }); }
                if (pendingSpeed) { float s = speedValue; lift.Send("speed", p => p.Write(s)); }
                if (pendingMove) { Vector3 o = moveOffset; float yaw = moveYaw; lift.Send("offset", p => { p.Write(o); p.Write(yaw); }); }
                // The grid draft is clamped before it is written, so sliders and toggles never
                // send values outside PlatformGrid's bounds.
                if (pendingGrid) { PlatformGrid grid = gridDraft.Clamped(); lift.Send("grid", p => { p.Write(grid.Spacing); p.Write(grid.OffsetX); p.Write(grid.OffsetZ); p.Write(grid.RotationStep); p.Write(grid.Inner); p.Write(grid.Edges); }); }
            }
            // All lift flags clear whether or not a valid lift was there to receive them.
            pendingFrame = pendingSpeed = pendingMove = pendingGrid = false;
        }

        /// <summary>
        /// Each row is anchored at the top centre of the content, with its centre half its height
        /// below rowY. With rowY 12 and height 42, the centre is at −33 and the next row starts at
        /// 62.
        /// </summary>
        private GameObject Row(float height = 42f)
        {
            float centre = rowY + height * 0.5f;
            GameObject row = UiFactory.Empty("Row", content, new Vector2(0f, -centre), 820f, height);
            RectTransform rect = row.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -centre);
            rowY += height + 8f;
            return row;
        }

        /// <summary>
        /// A white title with a thin divider under it. It takes a 40-pixel row.
        /// </summary>
        private void Heading(string text)
        {
            GameObject row = Row(40f);
            UiFactory.Label(text, row.transform, new Vector2(-210f, 6f), 400f, 32f, 16, TextAnchor.MiddleLeft, Color.white);
            UiFactory.Block("SectionDivider", row.transform, new Vector2(0f, -18f),
                800f, 2f, new Color(0.59f, 0.43f, 0.23f, 0.72f)).GetComponent<Image>().raycastTarget = false;
        }
        private static readonly Color Gold = new Color(0.72f, 0.52f, 0.24f, 0.96f);
        private static readonly Color Beige = new Color(0.9f, 0.88f, 0.84f, 1f);

        /// <summary>
        /// Help text is not a raycast target, so clicks pass through to the scroll view.
        /// </summary>
        private void Help(string text, float height = 58f)
        {
            UiFactory.Label(text, Row(height).transform, Vector2.zero, 790f, height, 14, TextAnchor.MiddleLeft, Beige, false)
                .raycastTarget = false;
        }

        /// <summary>
        /// A label, slider, value readout and rewind button. Slider output snaps to step and is
        /// clamped to min–max before set runs: with step 0.25, 1.37 becomes round(5.48) × 0.25 =
        /// 1.25.
        /// </summary>
        private void FloatRow(string label, Func<float> get, Action<float> set, float min, float max,
            float rewind, float step, bool editable)
        {
            GameObject row = Row();
            UiFactory.Label(label, row.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, Color.white, true);
            Text value = UiFactory.Label(get().ToString("0.00"), row.transform, new Vector2(285f, 0f), 70f, 30f, 16, TextAnchor.MiddleCenter, null, false);
            Slider slider = UiFactory.CleanSlider(row.transform, new Vector2(38f, 0f), 365f, min, max,
                Mathf.Clamp(get(), min, max), false, v =>
                {
                    v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
                    set(v); value.text = v.ToString("0.00");
                });
            slider.interactable = editable;
            UiFactory.CleanButton("↶", row.transform, new Vector2(365f, 0f), 42f, 30f, () =>
            {
                // Rewind moves the slider itself, so the value reaches set through the slider's
                // snapping callback.
                slider.value = Mathf.Clamp(rewind, min, max);
            }, true).interactable = editable;
        }

        /// <summary>
        /// Lays out options as equal buttons across 480 pixels. Three options are each 160 wide,
        /// centred at −5, 155 and 315, which is the same grid as the frame shape row.
        /// </summary>
        private void ButtonRow(string label, string[] options, Func<string> get, Action<string> set, bool editable)
        {
            GameObject row = Row();
            UiFactory.Label(label, row.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, Color.white, true);
            float width = 480f / options.Length;
            for (int i = 0; i < options.Length; i++)
            {
                string option = options[i];
                Button choice = UiFactory.CleanButton(option, row.transform, new Vector2(-145f + width * 0.5f + i * width + 60f, 0f),
                    width - 8f, 34f, () => set(option), true);
                choice.interactable = editable;
                // Highlighting is done each frame by comparing the getter with each option, so
                // external changes show without a rebuild.
                refreshers.Add(() => SetChoiceState(choice, get() == option));
            }
        }

        /// <summary>
        /// A larger two-line button with a coloured fill, border, raised caption, subtitle and left
        /// accent bar.
        /// </summary>
        private Button TuningButton(string title, string subtitle, Transform parent, Vector2 position, float width, Action action)
        {
            Button button = UiFactory.CleanButton(title, parent, position, width, 60f, () => action(), true);
            button.GetComponent<Image>().color = new Color(0.23f, 0.16f, 0.085f, 0.98f);
            BorderButton(button, new Color(0.92f, 0.66f, 0.29f, 1f));
            // Assumes the first Text in the button is the caption created by CleanButton.
            Text caption = button.GetComponentInChildren<Text>();
            caption.color = new Color(1f, 0.83f, 0.49f, 1f); caption.fontSize = 17;
            caption.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 9f);
            caption.GetComponent<RectTransform>().sizeDelta = new Vector2(width - 24f, 28f);
            UiFactory.Label(subtitle, button.transform, new Vector2(0f, -15f), width - 24f, 22f, 13,
                TextAnchor.MiddleCenter, new Color(0.88f, 0.82f, 0.7f), false).raycastTarget = false;
            UiFactory.Block("TuningAccent", button.transform, new Vector2(-width * 0.5f + 5f, 0f),
                4f, 44f, new Color(0.94f, 0.67f, 0.27f)).GetComponent<Image>().raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Draws a one-pixel outline the size of the button. Its images ignore raycasts so the
        /// button still receives clicks.
        /// </summary>
        private static void BorderButton(Button target, Color colour)
        {
            RectTransform rect = target.GetComponent<RectTransform>();
            foreach (Image image in UiFactory.OutlineBox("NavigationBorder", target.transform, Vector2.zero,
                rect.sizeDelta.x, rect.sizeDelta.y, colour, 1f).GetComponentsInChildren<Image>())
                image.raycastTarget = false;
        }

        /// <summary>
        /// A null check lets refreshers call it after the button is gone.
        /// </summary>
        private static void SetChoiceState(Button target, bool selected)
        {
            if (!target) return;
            target.GetComponent<Image>().color = selected
                ? new Color(0.43f, 0.24f, 0.08f, 0.98f) : new Color(0.08f, 0.085f, 0.095f, 0.96f);
            Text text = target.GetComponentInChildren<Text>();
            if (text) text.color = selected ? new Color(1f, 0.78f, 0.4f, 1f) : Color.white;
        }

        /// <summary>
        /// Relies on the border, accent and title child names that CleanTab creates.
        /// </summary>
        private static void SetTabState(Button tab, bool selected)
        {
            tab.GetComponent<Image>().color = selected
                ? new Color(0.055f, 0.06f, 0.07f, 1f) : new Color(0.028f, 0.032f, 0.04f, 0.98f);
            Color border = selected
                ? new Color(0.96f, 0.67f, 0.25f, 1f) : new Color(0.54f, 0.43f, 0.28f, 1f);
            foreach (string name in new[] { "BorderTop", "BorderBottom", "BorderLeft", "BorderRight" })
                tab.transform.Find(name).GetComponent<Image>().color = border;
            tab.transform.Find("Accent").gameObject.SetActive(selected);
            tab.transform.Find("Title").GetComponent<Text>().color = selected
                ? GUIManager.Instance.ValheimOrange : new Color(0.86f, 0.87f, 0.89f);
        }

        /// <summary>
        /// Builds the opacity slider and icons, then records the alpha of every other image on the
        /// panel. It must run after the page content exists.
        /// </summary>
        private void BuildOpacityChrome()
        {
            opacityChrome = UiFactory.Empty("WindowOpacity", panel.transform, new Vector2(220f, 195f), 440f, 42f);
            UiFactory.Label("Window opacity", opacityChrome.transform, new Vector2(0f, 20f), 360f, 18f,
                12, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
            OpacityIcon(false, new Vector2(-204f, 0f));
            OpacityIcon(true, new Vector2(204f, 0f));
            UiFactory.CleanSlider(opacityChrome.transform, Vector2.zero, 350f, 0.25f, 1f,
                Mathf.Clamp(windowOpacity?.Value ?? 1f, 0.25f, 1f), false, value =>
            {
                // Writing the config entry persists the choice for later sessions.
                if (windowOpacity != null) windowOpacity.Value = value;
                ApplyOpacity();
            });
            imageAlpha.Clear();
            // The scan includes inactive images but skips scrollbars and the opacity controls, so
            // these stay fully visible.
            foreach (Image image in panel.GetComponentsInChildren<Image>(true))
                if (!image.GetComponentInParent<Scrollbar>(true) && !image.transform.IsChildOf(opacityChrome.transform))
                    imageAlpha[image] = image.color.a;
            ApplyOpacity();
            FitToScreen();
        }

        private void ApplyOpacity()
        {
            // Reapplies the saved alphas times the clamped opacity. Images destroyed since the
            // scan are skipped.
            float opacity = Mathf.Clamp(windowOpacity?.Value ?? 1f, 0.25f, 1f);
            foreach (KeyValuePair<Image, float> item in imageAlpha)
                if (item.Key) { Color colour = item.Key.color; colour.a = item.Value * opacity; item.Key.color = colour; }
        }

        /// <summary>
        /// Runs after other updates each frame, reapplying opacity in case images were recoloured,
        /// and refitting the window after resolution changes.
        /// </summary>
        private void LateUpdate()
        {
            if (!panel) return;
            ApplyOpacity();
            FitToScreen();
        }

        /// <summary>
        /// Measures how many screen pixels one host unit covers along x and y, then scales the
        /// panel so a 1040 × 815 area fits within 90% of the screen, never larger than 1. On a 1280
        /// × 720 screen at one pixel per unit, 1152/1040 gives 1.11 and 648/815 gives 0.80, so the
        /// scale is 0.80.
        /// </summary>
        private void FitToScreen()
        {
            if (!panel || Screen.width <= 0 || Screen.height <= 0) return;
            RectTransform host = panel.transform.parent as RectTransform;
            if (!host) return;
            Canvas canvas = GUIManager.CustomGUIFront.GetComponentInParent<Canvas>();
            Canvas root = canvas ? canvas.rootCanvas : null;
            // Screen-space overlay canvases map without a camera. Other render modes use the root
            // canvas's world camera.
            Camera worldCamera = root && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            Vector3 local = host.TransformPoint(Vector3.zero);
            Vector2 centre = RectTransformUtility.WorldToScreenPoint(worldCamera, local);
            float unitsX = Vector2.Distance(centre, RectTransformUtility.WorldToScreenPoint(worldCamera, host.TransformPoint(Vector3.right)));
            float unitsY = Vector2.Distance(centre, RectTransformUtility.WorldToScreenPoint(worldCamera, host.TransformPoint(Vector3.up)));
            float fit = Mathf.Min(1f, Screen.width * 0.9f / (1040f * Mathf.Max(0.001f, unitsX)),
                Screen.height * 0.9f / (815f * Mathf.Max(0.001f, unitsY)));
            // A minimum scale of 0.01 keeps the panel from collapsing to zero.
            panel.transform.localScale = Vector3.one * Mathf.Max(0.01f, fit);
        }

        /// <summary>
        /// Draws the icon once into a 32 × 32 texture and caches it in the static field, so later
        /// builds reuse the sprite.
        /// </summary>
        private void OpacityIcon(bool sun, Vector2 position)
        {
            Sprite sprite = sun ? sunIcon : moonIcon;
            if (!sprite)
            {
                Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
                Color[] pixels = new Color[1024];
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    // r is the squared distance from the pixel grid's centre at 15.5, 15.5.
                    float dx = x - 15.5f, dy = y - 15.5f, r = dx * dx + dy * dy;
                    bool on;
                    if (sun)
                    {
                        // A sun: solid central disc with eight short rays around it.
                        float angle = Mathf.Abs(Mathf.Sin(Mathf.Atan2(dy, dx) * 4f));
                        // A disc of radius 7 (r ≤ 49), plus ray pixels in the ring from radius 10
                        // to 14, where |sin 4θ| < 0.25 keeps pixels near multiples of 45°.
                        on = r <= 49f || r is >= 100f and <= 196f && angle < 0.25f;
                    }
                    else on = r <= 121f && (dx - 5f) * (dx - 5f) + (dy - 3f) * (dy - 3f) > 100f;
                    pixels[y * 32 + x] = on ? Color.white : Color.clear;
                }
                texture.SetPixels(pixels); texture.Apply();
                sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                if (sun) sunIcon = sprite; else moonIcon = sprite;
            }
            Image image = UiFactory.Block(sun ? "OpacitySun" : "OpacityMoon", opacityChrome.transform, position,
                24f, 24f, GUIManager.Instance.ValheimBeige).GetComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Shows shape buttons and size sliders for the lift frame. Both are bounded by the lift's
        /// contact fit and the server's maximum width, and changes are queued as a single "frame"
        /// message.
        /// </summary>
        private void BuildFrameControls(bool building)
        {
            Heading("Platform frame");
            PlatformFootprint area = lift.Footprint;
            LiftFrameFit contacts = lift.FrameFit;
            // Drafts start from the stored footprint. Shape indices 0, 1 and 2 match the Square,
            // Rectangle and Octagon buttons.
            frameShape = (int)area.Shape; frameWidth = area.Width; frameDepth = area.Depth;
            // Frame edits need build mode, a stopped lift that is not being dismantled, edit
            // rights and a valid contact fit.
            bool canFrame = building && !lift.Moving && !lift.Dismantling && lift.LocalCanEdit && contacts.Valid;
            float maximumServerWidth = PlatformLimits.MaxWidth.Value;
            GameObject shapeRow = Row();
            UiFactory.Label("Shape", shapeRow.transform, new Vector2(-290f, 0f), 250f, 34f, 16,
                TextAnchor.MiddleLeft, Color.white, true);
            string[] shapes = { "Square", "Rectangle", "Octagon" };
            for (int i = 0; i < shapes.Length; i++)
            {
                int shape = i;
                // Each shape button is enabled only if the contact fit can choose a size for that
                // shape from the current footprint.
                bool available = contacts.Choose(shape, area.Width, area.Depth, maximumServerWidth, out float _, out float _);
                Button choice = UiFactory.CleanButton(shapes[i], shapeRow.transform, new Vector2(-5f + i * 160f, 0f), 152f, 34f, () =>
                {
                    // Use the contact rule for the building that still exists. After a platform extension,
                    // the captured render may not be the latest contact state when a button is pressed.
                    if (lift && lift.FrameFit.Choose(shape, lift.Footprint.Width, lift.Footprint.Depth,
                        PlatformLimits.MaxWidth.Value, out float width, out float depth))
                    { frameShape = shape; frameWidth = width; frameDepth = depth; QueueFrame(); }
                }, true);
                choice.interactable = canFrame && available;
                refreshers.Add(() => SetChoiceState(choice, frameShape == shape));
            }

            // Square keeps width and depth equal because it supports the base from every side. Rectangle has
            // independent width and depth. Octagon width is the distance between two opposite flats; its depth
            // is stored for save compatibility but generated collision/visuals use the regular octagon span.
            contacts.Range(frameShape, area.Width, area.Depth, maximumServerWidth, out float minWidth, out float maxWidth,
                out float minDepth, out float maxDepth);
            // An empty range (minimum above maximum) disables the slider. Passing Min(minWidth,
            // maxWidth) as the lower bound keeps the slider's range valid even then.
            bool widthEditable = canFrame && minWidth <= maxWidth;
            FloatRow(frameShape == 2 ? "Width, flat to flat (m)" : "Width (m)", () => frameWidth,
                v => { frameWidth = v; QueueFrame(); }, Mathf.Min(minWidth, maxWidth), maxWidth,
                Mathf.Max(minWidth, Mathf.Min(3f, maxWidth)), 0.25f, widthEditable);
            // Only rectangles get a separate depth slider. Square and octagon sizes come from
            // width alone.
            if (frameShape == 1)
                FloatRow("Depth (m)", () => frameDepth, v => { frameDepth = v; QueueFrame(); }, Mathf.Min(minDepth, maxDepth), maxDepth,
                    Mathf.Max(minDepth, Mathf.Min(3f, maxDepth)), 0.25f, canFrame && minDepth <= maxDepth);
            if (frameShape == 2)
            {
                Text side = UiFactory.Label("", Row(26f).transform, Vector2.zero, 790f, 24f, 14,
                    TextAnchor.MiddleLeft, new Color(1f, 0.83f, 0.49f), false);
                // For a regular octagon the side is the flat-to-flat width times √2 − 1, so 4.83 m
                // gives about 2.0 m and 2.41 m about 1.0 m, matching the text.
                refreshers.Add(() => { if (side) side.text = "Each side is " +
                    new PlatformFootprint(PlatformShapeKind.Octagon, frameWidth, frameWidth).OctagonSide.ToString("0.00")
                    + " m. A 2 m wall fits each side at 4.83 m wide; a 1 m wall at 2.41 m."; });
            }
            // Shows one of three messages in priority order: not in build mode, an invalid contact
            // fit, or the size limits that currently apply.
            Help(!building ? "Turn on build mode and stop the lift to change its frame, including after building."
                : !contacts.Valid ? "Load the complete cabin and add missing support. Unsupported contact shapes cannot be resized safely."
                : "The grid is the base; the outer box adds 2 m per edge. Blocks stay in place. Sliders preserve a connection from every attached section to the base and keep the whole build inside the box. Minimum width: "
                + minWidth.ToString("0.##") + " m" + (frameShape == 1 ? ", depth: " + minDepth.ToString("0.##") + " m" : "")
                + ". Server max width: " + maximumServerWidth.ToString("0.#") + " m.", 96f);
        }
    }
}
