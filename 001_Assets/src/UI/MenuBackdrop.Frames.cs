using UnityEngine;

namespace Solrivio.Game
{
    public sealed partial class MenuBackdrop
    {
        /// <summary>
        /// One card joins the slideshow: the part of its texture the sprite covers, and the map it shows.
        /// Where the device draws, the card is first scaled down into a small render texture the backdrop
        /// owns, so its bilinear stretch to the screen reads as a blur behind the pages.
        /// </summary>
        void AddFrame(Sprite card, string map)
        {
            if (card == null || card.texture == null) return;
            Texture2D texture = card.texture;
            Rect r = card.textureRect;
            float w = texture.width > 0 ? texture.width : 1f;
            float h = texture.height > 0 ? texture.height : 1f;
            var uv = new Rect(r.x / w, r.y / h, r.width / w, r.height / h);
            if (Blurred)
            {
                var small = new RenderTexture(BlurSize.x, BlurSize.y, 0);
                small.name = "Backdrop " + map + " " + _frames.Count;
                small.filterMode = FilterMode.Bilinear;
                Graphics.Blit(texture, small, new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
                _owned.Add(small);
                _frames.Add(small);
                _uvs.Add(new Rect(0f, 0f, 1f, 1f));
            }
            else
            {
                _frames.Add(texture);
                _uvs.Add(uv);
            }
            _frameMaps.Add(map);
        }
    }
}
