using UnityEngine;

namespace Solrivio.Game
{
    public sealed partial class MenuBackdrop
    {
        /// <summary>
        /// One card joins the slideshow: its texture, the part of it the sprite covers, and the map it shows.
        /// </summary>
        void AddFrame(Sprite card, string map)
        {
            if (card == null || card.texture == null) return;
            Texture2D texture = card.texture;
            Rect r = card.textureRect;
            float w = texture.width > 0 ? texture.width : 1f;
            float h = texture.height > 0 ? texture.height : 1f;
            _frames.Add(texture);
            _uvs.Add(new Rect(r.x / w, r.y / h, r.width / w, r.height / h));
            _frameMaps.Add(map);
        }
    }
}
