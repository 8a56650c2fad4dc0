// Stand-in for Unity's Canvas, CanvasGroup and their enums (UnityEngine): a screen-space root
// canvas covers the screen (its rect is the screen over the scale factor, its scale the scale
// factor, as in Unity); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        None = 0,
        TexCoord1 = 1,
        TexCoord2 = 2,
        TexCoord3 = 4,
        Normal = 8,
        Tangent = 16,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> s_canvases = new List<Canvas>();

        private RenderMode _renderMode;
        private float _scaleFactor = 1f;

        private static bool s_hooked;

        public Canvas()
        {
            s_canvases.Add(this);
            if (s_hooked) return;
            s_hooked = true;
            PlayerLoopHost.PostLateUpdate += ForceUpdateCanvases;
        }

        public RenderMode renderMode
        {
            get { return _renderMode; }
            set { _renderMode = value; FitScreen(); }
        }

        public float scaleFactor
        {
            get { return _scaleFactor; }
            set { _scaleFactor = Mathf.Max(0.0001f, value); FitScreen(); }
        }

        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
        public int targetDisplay { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public Vector2 renderingDisplaySize => new Vector2(Screen.width, Screen.height);

        // A canvas with no enabled canvas above it.
        public bool isRootCanvas => ParentCanvas() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas c = ParentCanvas(); c != null; c = c.ParentCanvas()) root = c;
                return root;
            }
        }

        private Canvas ParentCanvas()
        {
            Transform t = transform.parent;
            while (t != null)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled) return c;
                t = t.parent;
            }
            return null;
        }

        internal bool CoversScreen => _renderMode != RenderMode.WorldSpace && isRootCanvas;

        // A screen-space root canvas: the screen's size over the scale factor, centred on the
        // screen, scaled by the scale factor in the world, so its world units are screen pixels
        // whatever its parent.
        internal void FitScreen()
        {
            RectTransform rt = transform as RectTransform;
            if (rt == null || !CoversScreen) return;
            Vector2 screen = renderingDisplaySize;
            Vector2 size = screen / _scaleFactor;
            Vector3 centre = new Vector3(screen.x * 0.5f, screen.y * 0.5f, 0f);
            Vector3 parentScale = rt.parent != null ? rt.parent.lossyScale : Vector3.one;
            Vector3 scale = new Vector3(Div(_scaleFactor, parentScale.x), Div(_scaleFactor, parentScale.y), Div(_scaleFactor, parentScale.z));
            if (rt.sizeDelta == size && rt.localScale == scale && rt.anchorMin == Vector2.zero
                && rt.anchorMax == Vector2.zero && rt.position == centre && rt.rotation == Quaternion.identity) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.localScale = scale;
            rt.rotation = Quaternion.identity;
            rt.position = centre;
        }

        private static float Div(float a, float b) { return b == 0f ? a : a / b; }

        // The canvases' update before the frame renders: screen-space roots follow the screen,
        // dirty graphics rebuild their meshes. It runs after LateUpdate in each frame.
        public static void ForceUpdateCanvases()
        {
            s_canvases.RemoveAll(c => c == null);
            Canvas[] canvases = s_canvases.ToArray();
            for (int i = 0; i < canvases.Length; i++)
            {
                if (canvases[i].isActiveAndEnabled) canvases[i].FitScreen();
            }
            UI.Graphic.RebuildDirty();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        public float alpha
        {
            get { return _alpha; }
            set { _alpha = Mathf.Clamp01(value); }
        }

        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
