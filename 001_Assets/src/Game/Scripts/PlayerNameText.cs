using System;
using System.Text;

namespace Solrivio.Game
{
    /// <summary>
    /// A player's name as any label may draw it: printable ASCII only (the fonts carry nothing
    /// else) and no angle brackets, so a name can never open a rich-text tag in the label it sits
    /// in. Names come from other machines and from the command line, so every label that shows one
    /// goes through here.
    /// </summary>
    public static class PlayerNameText
    {
        static bool Keeps(char c) => c >= ' ' && c <= '~' && c != '<' && c != '>';

        public static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            if (IsClean(name)) return name;
            var sb = new StringBuilder(name.Length);
            AppendClean(sb, name);
            return sb.ToString();
        }

        public static void AppendClean(StringBuilder sb, string name)
        {
            if (sb == null || name == null) return;
            for (int i = 0; i < name.Length; i++)
                if (Keeps(name[i])) sb.Append(name[i]);
        }

        public static bool IsClean(string name)
        {
            if (name == null) return false;
            for (int i = 0; i < name.Length; i++)
                if (!Keeps(name[i])) return false;
            return true;
        }
    }
}
