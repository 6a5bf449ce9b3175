// Stand-in for Jotunn's GUIManager: the custom GUI layers on a screen canvas, wood panels, the game's UI
// colours and fonts, and the input hold windows take while open.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        static GUIManager instance;
        static GameObject front, back;
        static int inputBlocks;
        Font averiaSerif, averiaSerifBold;

        static GUIManager()
        {
            EngineLoop.Resetting += () => { instance = null; front = back = null; inputBlocks = 0; };
        }

        GUIManager() { }
        public static GUIManager Instance => instance ?? (instance = new GUIManager());

        /// <summary>Layer drawn above the game's GUI; made with the screen canvas on first use.</summary>
        public static GameObject CustomGUIFront { get { Boot(); return front; } }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(1f, 0.888f, 0.678f, 1f);
        public Font AveriaSerif => averiaSerif ? averiaSerif : averiaSerif = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold => averiaSerifBold ? averiaSerifBold : averiaSerifBold = new Font("AveriaSerifLibre-Bold");

        /// <summary>The stand-in always has a GUI.</summary>
        public static bool IsHeadless() => false;

        public static void BlockInput(bool state) => inputBlocks = Mathf.Max(0, inputBlocks + (state ? 1 : -1));
        /// <summary>Stand-in only: holds taken by BlockInput(true) and not yet given back; the game's input is blocked while above 0.</summary>
        public static int InputBlockCount => inputBlocks;

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform));
            panel.transform.SetParent(parent, false);
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            var image = panel.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            return panel;
        }

        // The game's GUI: an overlay canvas as large as the screen with the two custom layers
        // stretched over it, and the event system that UI events go through.
        static void Boot()
        {
            if (front && back) return;
            var root = new GameObject("GUI", typeof(RectTransform)) { layer = 5 };
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            if (!EventSystem.current) new GameObject("EventSystem").AddComponent<EventSystem>();
            back = Layer("CustomGUIBack", root.transform, 0);
            front = Layer("CustomGUIFront", root.transform, 1);
        }

        static GameObject Layer(string name, Transform root, int order)
        {
            var layer = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            layer.transform.SetParent(root, false);
            var rect = (RectTransform)layer.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            var canvas = layer.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = order;
            return layer;
        }
    }
}
