/*
 * Draws a lift's floor-selection panel on the front GUI canvas, keeps it in step with the lift
 * each frame, and sends floor requests when a button is clicked. Open saves the cursor state,
 * blocks game input and calls Build, which makes the whole panel and one round button per floor.
 * Update closes the panel on its keys or when the lift or player is lost; otherwise it rebuilds
 * when the serialized floors differ from the drawn ones, or calls Refresh to recolour the display
 * and buttons. LateUpdate scales the panel to its parent's height, and Close destroys it and gives
 * back input and the cursor.
 */
using System;
using System.Collections.Generic;
using DynamicMotionShared;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DynamicPlatforms
{
    public sealed class LiftPanel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at the most recently awakened component.
        /// </summary>
        internal static LiftPanel Instance { get; private set; }

        /// <summary>
        /// True only while the instance holds a live panel; Close nulls the panel, so this turns
        /// false once the panel is closed.
        /// </summary>
        internal static bool IsOpen => Instance && Instance.panel;

        /// <summary>
        /// Cache for the generated disc sprite, shared by every instance and filled on first use of
        /// Circle.
        /// </summary>
        private static Sprite circle;
        private GameObject panel;
        private LiftPlatform lift;
        private Text display;
        private Text direction;
        private Text detail;
        /// <summary>
        /// Each face is paired with its floor's height; Refresh lights a pair when that height is
        /// within 0.05 of the lift's offset.
        /// </summary>
        private readonly List<KeyValuePair<float, Image>> faces = new List<KeyValuePair<float, Image>>();
        private readonly List<KeyValuePair<float, Text>> labels = new List<KeyValuePair<float, Text>>();
        /// <summary>
        /// Close keys are ignored in the frame the panel opened and the frame after, so a key press
        /// in those frames does not close it at once.
        /// </summary>
        private int openedFrame;
        /// <summary>
        /// Tells Close whether it must release the input block and restore the saved cursor, so the
        /// restore runs once per Open.
        /// </summary>
        private bool inputBlocked;
        private bool cursorWasVisible;
        private CursorLockMode cursorWasLocked;
        /// <summary>
        /// Serialized floor list from the last Build; Update compares it with the lift's current
        /// floors to decide whether to rebuild.
        /// </summary>
        private string floorsSignature = "";
        // Set whenever an open panel closes.
        internal static int ClosedFrame = -1;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            // Closing here releases the input block and restores the cursor if the component is
            // destroyed while the panel is open.
            Close();
        }

        internal void Open(LiftPlatform target)
        {
            // Returns without doing anything for a missing or invalid lift, a missing front
            // canvas, or while the platform window is busy.
            if (!target || !target.Valid || !GUIManager.CustomGUIFront || MotionEditorInput.PlatformWindowBusy) return;
            // Closing an open panel first restores the cursor, so the state saved next is the one
            // from before any panel and not the panel's forced cursor.
            if (panel) Close();
            lift = target;
            openedFrame = Time.frameCount;
            // Hold the game's input and show the cursor while the panel is open;
            // the previous cursor state comes back on close.
            cursorWasVisible = Cursor.visible;
            cursorWasLocked = Cursor.lockState;
            GUIManager.BlockInput(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            inputBlocked = true;
            // If Build throws, the error is logged and Close destroys any partly built panel and
            // undoes the input block.
            try
            {
                Build();
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogError("Lift panel failed to open: " + error);
                Close();
            }
        }

        internal void Close()
        {
            // Only a close that removes a panel updates ClosedFrame; calling Close again on a
            // closed panel leaves it unchanged.
            if (panel) ClosedFrame = Time.frameCount;
            if (panel)
            {
                // Destroy takes effect later in the frame, so the panel is deactivated first to
                // hide it right away.
                panel.SetActive(false);
                Destroy(panel);
            }
            if (inputBlocked)
            {
                GUIManager.BlockInput(false);
                Cursor.visible = cursorWasVisible;
                Cursor.lockState = cursorWasLocked;
                inputBlocked = false;
            }
            // Clearing lift makes Refresh and the button handlers return early until the next
            // Open.
            panel = null;
            lift = null;
            faces.Clear();
            labels.Clear();
        }

        private void Update()
        {
            // The panel closes on its keys, or when its lift or the local player is gone.
            if (!panel) return;
            bool closeKey = Time.frameCount > openedFrame + 1
                && (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Use")
                    || Input.GetKeyDown(DynamicPlatformsPlugin.EditorKey));
            if ((!lift || !lift.Valid || !Player.m_localPlayer) || closeKey)
            {
                Close();
                return;
            }
            // When the lift carries a different set of floors than the one drawn,
            // the panel is rebuilt rather than showing floors that no longer exist.
            if (LiftFloors.Serialize(lift.Floors) != floorsSignature) Build();
            else Refresh();
        }

        private void LateUpdate()
        {
            // Shrink the panel to fit a short screen; it never grows past full size.
            if (!panel || Screen.height <= 0) return;
            RectTransform parent = panel.transform.parent as RectTransform;
            if (!parent) return;
            // Example: a parent 500 high gives 500 × 0.92 / 700 ≈ 0.66; a parent 1080 high gives
            // about 1.42, which is clamped to 1.
            float fit = parent.rect.height > 0f
                ? Mathf.Min(1f, parent.rect.height * 0.92f / 700f)
                : 1f;

            panel.transform.localScale = Vector3.one * fit;
        }

        /// <summary>
        /// Called from Open and from Update when the floors change; it throws away the old panel,
        /// records the new signature and ends with Refresh so the display is filled in the same
        /// frame.
        /// </summary>
        private void Build()
        {
            if (panel)
            {
                panel.SetActive(false);
                Destroy(panel);
            }
            faces.Clear();
            labels.Clear();
            List<LiftFloor> floors = lift.Floors;
            floorsSignature = LiftFloors.Serialize(floors);
            // More than six floors go in three columns, otherwise two. Past four
            // rows the buttons go into a scroll view showing four rows at a time.
            const float floorSpacing = 104f;
            const int scrollRows = 4;
            // Example: 7 floors give 3 columns and 3 rows, a list height of 312, width 420 and
            // height 250 + 312 + 40 = 602; 13 floors give 5 rows, so the list is clipped to 4 rows
            // (416) inside a scroll view with 520 of content.
            int columns = floors.Count > 6 ? 3 : 2;
            int rows = Mathf.CeilToInt(floors.Count / (float)columns);
            float listHeight = Mathf.Min(scrollRows, rows) * floorSpacing;
            float width = columns == 3 ? 420f : 340f;
            float height = 250f + listHeight + 40f;

            panel = UiFactory.Block("DynamicPlatformsLiftPanel", GUIManager.CustomGUIFront.transform,
                Vector2.zero, width, height, Iron);
            UiFactory.OutlineBox("BrassFrame", panel.transform, Vector2.zero, width, height, Brass, 4f);
            UiFactory.OutlineBox("BrassInner", panel.transform, Vector2.zero, width - 14f, height - 14f, BrassDark, 2f);

            // Each rivet sits 18 units in from one of the four corners.
            foreach (Vector2 corner in new[] { new Vector2(-1f, 1f), new Vector2(1f, 1f),
                new Vector2(-1f, -1f), new Vector2(1f, -1f) })
            {
                Round("Rivet", panel.transform,
                    new Vector2(corner.x * (width * 0.5f - 18f), corner.y * (height * 0.5f - 18f)),
                    12f, Brass);
            }

            float top = height * 0.5f;
            UiFactory.Label("DYNAMICPLATFORMS", panel.transform, new Vector2(0f, top - 34f),
                width - 60f, 20f, 12, TextAnchor.MiddleCenter, BrassDark, true).raycastTarget = false;
            // The × button calls Close directly, just like the close keys.
            UiFactory.CleanButton("×", panel.transform, new Vector2(width * 0.5f - 34f, top - 34f), 30f, 26f,
                Close, true).GetComponent<Image>().color = IronDark;

            // The display sits in a brass bezel.
            float displayY = top - 110f;
            UiFactory.Block("DisplayBezel", panel.transform, new Vector2(0f, displayY),
                width - 60f, 104f, BrassDark).GetComponent<Image>().raycastTarget = false;
            UiFactory.Block("Display", panel.transform, new Vector2(0f, displayY), width - 70f, 94f,
                new Color(0.020f, 0.015f, 0.010f, 1f)).GetComponent<Image>().raycastTarget = false;
            direction = UiFactory.Label("", panel.transform,
                new Vector2(-(width - 70f) * 0.5f + 34f, displayY + 8f), 44f, 60f,
                34, TextAnchor.MiddleCenter, Amber, true);
            display = UiFactory.Label("", panel.transform, new Vector2(18f, displayY + 12f),
                width - 140f, 48f, 30, TextAnchor.MiddleCenter, Amber, true);
            detail = UiFactory.Label("", panel.transform, new Vector2(18f, displayY - 26f),
                width - 140f, 22f, 13, TextAnchor.MiddleCenter, AmberDim, false);
            // The display texts take no raycasts, so they never block clicks.
            display.raycastTarget = direction.raycastTarget = detail.raycastTarget = false;

            float listTop = displayY - 70f;
            Transform container = panel.transform;
            // The list starts below the display; a long list scrolls inside the same top edge.
            float rowY = listTop - floorSpacing * 0.5f;
            // In the scroll view, positions are relative to the content's top edge, so the first
            // row centre starts half a spacing below zero.
            if (rows > scrollRows)
            {
                GameObject scroll = UiFactory.CleanScrollView(panel.transform,
                    new Vector2(0f, listTop - listHeight * 0.5f),
                    width - 30f, listHeight, rows * floorSpacing);
                container = scroll.transform.Find("Viewport/Content");
                rowY = -floorSpacing * 0.5f;
            }
            for (int slot = 0; slot < floors.Count; slot++)
            {
                // Top of the list is the top floor: the way a lift's panel reads.
                int i = floors.Count - 1 - slot;
                // Slots run top-left to bottom-right while i counts down, so the highest floor
                // index is drawn first.
                int row = slot / columns;
                int column = slot % columns;
                // A short last row is centred on its own count. Example with 5 floors in 2
                // columns: full rows place buttons at x = −52 and +52, and the lone last button at
                // x = 0.
                float inRow = Mathf.Min(columns, floors.Count - row * columns);
                float x = (column - (inRow - 1f) * 0.5f) * floorSpacing;
                float y = rowY - row * floorSpacing;
                FloorButton(container, new Vector2(x, y), i, floors[i], rows > scrollRows);
            }
            UiFactory.Label(DynamicPlatformsPlugin.UseKeyLabel + ", Esc or × to close",
                panel.transform, new Vector2(0f, -height * 0.5f + 26f), width - 60f, 20f, 12,
                TextAnchor.MiddleCenter, new Color(0.55f, 0.56f, 0.58f), false).raycastTarget = false;

            // Layer 5 is Unity's built-in UI layer; every child created above is moved onto it.
            UiFactory.SetLayerRecursive(panel, 5);
            Refresh();
        }

        /// <summary>
        /// Builds one floor: a brass ring that acts as the button, a face, the floor number and its
        /// name. The face and number are recorded with the floor height so Refresh can light them.
        /// </summary>
        private void FloorButton(Transform parent, Vector2 position, int index, LiftFloor floor,
            bool scrolled)
        {
            float size = 96f;
            GameObject node = UiFactory.Empty("Floor_" + index, parent, position, size, size);
            // Rows in the scroll view are anchored to the content's top centre.
            if (scrolled)
            {
                // The anchored position is then measured from the content's top centre, so
                // negative y moves down the list.
                RectTransform rt = node.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.anchoredPosition = position;
            }
            // Ring and face are raised by 10 so the name label fits below them at −36.
            Image ring = Round("Ring", node.transform, new Vector2(0f, 10f), 66f, Brass);
            Image face = Round("Face", node.transform, new Vector2(0f, 10f), 54f, FaceIdle);
            // Round turns raycasts off, so the ring switches them back on to receive clicks.
            Button button = ring.gameObject.AddComponent<Button>();
            button.targetGraphic = ring;
            ring.raycastTarget = true;
            ColorBlock colors = button.colors;
            // The colour tint multiplies the ring's colour, so 1.15 brightens it on hover and 0.8
            // darkens it while pressed.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            colors.pressedColor = new Color(0.80f, 0.80f, 0.80f, 1f);
            button.colors = colors;
            // Copied into locals so each click handler keeps its own floor's ID.
            string name = floor.Name, floorId = floor.Id;
            button.onClick.AddListener(() =>
            {
                // Floors are requested by ID.
                if (!lift) return;
                // A lift in build mode doesn't move; say so instead of sending the request.
                if (lift.BuildMode)
                {
                    // The lift is read when clicked, so the request goes to the panel's current
                    // lift.
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        "The lift is in build mode.");
                    return;
                }
                lift.SendGotoId(floorId);
            });

            // Floor index 0 is labelled "G"; every other floor shows its index.
            Text number = UiFactory.Label(index == 0 ? "G" : index.ToString(), face.transform,
                Vector2.zero, 54f, 54f, 24, TextAnchor.MiddleCenter, Color.white, true);
            number.raycastTarget = false;
            UiFactory.Label(name, node.transform, new Vector2(0f, -36f), 100f, 22f, 13,
                TextAnchor.MiddleCenter, new Color(0.85f, 0.83f, 0.78f), false).raycastTarget = false;

            faces.Add(new KeyValuePair<float, Image>(floor.Height, face));
            labels.Add(new KeyValuePair<float, Text>(floor.Height, number));
        }

        /// <summary>
        /// Runs every frame while the floors are unchanged, and once at the end of each Build.
        /// </summary>
        private void Refresh()
        {
            // The display is null until Build has made it, so nothing is written before then.
            if (!lift || !display) return;
            bool moving = lift.Moving;
            float current = lift.CurrentOffset;
            float target = lift.TargetOffset;
            List<LiftFloor> floors = lift.Floors;

            // A lift in build mode can't be used.
            if (lift.BuildMode)
            {
                display.text = "BUILD MODE";
                direction.text = "";
                detail.text = "finish building to use the lift";
            }
            else
            {
                // While moving, the display names the floor nearest the target; when stopped, it
                // shows the lift's own current floor name.
                int shown = LiftFloors.Nearest(floors, moving ? target : current);
                display.text = moving ? floors[shown].Name : lift.CurrentFloorName;
                // The arrow points up when the target is above the current offset and is blank
                // when the lift is still.
                direction.text = moving ? (target > current ? "▲" : "▼") : "";
                // Example: a current offset of 12.34 while moving shows "travelling | height 12.3
                // m".
                detail.text = (moving ? "travelling | " : "") + "height " + current.ToString("0.0") + " m";
            }
            // Moving, light the destination rather than where the lift has been.
            foreach (KeyValuePair<float, Image> face in faces)
            {
                // In build mode no face is lit; two floors within 0.05 of each other can light
                // together.
                bool lit = !lift.BuildMode && (moving
                    ? Mathf.Abs(face.Key - target) < 0.05f
                    : Mathf.Abs(face.Key - current) < 0.05f);
                if (face.Value) face.Value.color = lit ? FaceLit : FaceIdle;
            }
            foreach (KeyValuePair<float, Text> text in labels)
            {
                bool lit = !lift.BuildMode && (moving
                    ? Mathf.Abs(text.Key - target) < 0.05f
                    : Mathf.Abs(text.Key - current) < 0.05f);
                // A lit number turns dark so it stands out on the lit face.
                if (text.Value) text.Value.color = lit ? IronDark : Color.white;
            }
        }

        /// <summary>
        /// Makes a square block, gives it the shared disc sprite and turns off raycasts; callers
        /// that need clicks turn them back on.
        /// </summary>
        private static Image Round(string name, Transform parent, Vector2 position,
            float size, Color colour)
        {
            Image image = UiFactory.Block(name, parent, position, size, size, colour).GetComponent<Image>();
            image.sprite = Circle;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds a 128 × 128 white disc once. Alpha is half − distance + 0.5 clamped to 0–1,
        /// measured from pixel centres, which gives a one-pixel soft edge: with half at 63, a
        /// distance of 62.5 is fully opaque, 63 gives 0.5 and 63.5 gives 0.
        /// </summary>
        private static Sprite Circle
        {
            get
            {
                if (circle) return circle;
                const int size = 128;

                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                Color[] pixels = new Color[size * size];
                float half = size / 2f - 1f;
                float centre = size / 2f;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        float distance = Mathf.Sqrt((x - centre + 0.5f) * (x - centre + 0.5f)
                            + (y - centre + 0.5f) * (y - centre + 0.5f));
                        pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(half - distance + 0.5f));
                    }
                }
                texture.SetPixels(pixels);
                texture.Apply();
                // The centre pivot keeps the disc centred on the block's position.
                circle = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
                return circle;
            }
        }

        /// <summary>
        /// Shared palette: brass trim on iron, amber display text, and faces that switch between
        /// idle and lit.
        /// </summary>
        private static readonly Color Iron = new Color(0.115f, 0.125f, 0.135f, 0.98f);
        private static readonly Color IronDark = new Color(0.060f, 0.065f, 0.070f, 1f);
        private static readonly Color Brass = new Color(0.78f, 0.58f, 0.27f, 1f);
        private static readonly Color BrassDark = new Color(0.45f, 0.32f, 0.15f, 1f);
        private static readonly Color Amber = new Color(1.00f, 0.62f, 0.16f, 1f);
        private static readonly Color AmberDim = new Color(0.45f, 0.28f, 0.08f, 1f);
        private static readonly Color FaceIdle = new Color(0.16f, 0.17f, 0.18f, 1f);
        private static readonly Color FaceLit = new Color(1.00f, 0.66f, 0.22f, 1f);
    }
}
