// Stand-in for TextMesh Pro (TMPro): the laid-out text's characters, lines and links.
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Only some of TMP's per-character fields are kept; the real struct also holds font, material,
    /// vertex and colour data.
    /// </summary>
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public float scale;
        public float origin;
        public float xAdvance;
        public float baseLine;
        public float ascender;
        public float descender;
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
    }

    public struct TMP_LinkInfo
    {
        internal string linkId;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() { return linkId ?? ""; }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public int linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }
}
