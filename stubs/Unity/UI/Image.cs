// Stand-in for Unity's uGUI Image and RawImage (UnityEngine.UI): they keep their sprite or
// texture and settings; their mesh is the plain quad of Graphic.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private Sprite _sprite;
        private Type _type;
        private float _fillAmount = 1f;

        public Sprite sprite
        {
            get { return _sprite; }
            set
            {
                if (_sprite == value) return;
                _sprite = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get { return _type; }
            set { _type = value; SetVerticesDirty(); }
        }

        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public float fillAmount
        {
            get { return _fillAmount; }
            set { _fillAmount = Mathf.Clamp01(value); SetVerticesDirty(); }
        }

        // Sprite pixels per UI unit: the sprite's density over the canvas's reference density.
        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = _sprite != null ? _sprite.pixelsPerUnit : 100f;
                Canvas c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePpu / reference;
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        private Texture _texture;
        private Rect _uvRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get { return _texture; }
            set { if (_texture == value) return; _texture = value; SetAllDirty(); }
        }

        public Rect uvRect
        {
            get { return _uvRect; }
            set { if (_uvRect == value) return; _uvRect = value; SetVerticesDirty(); }
        }
    }
}
