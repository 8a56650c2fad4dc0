// Stand-in for Unity: UnityEngine.Resources, TextAsset and ScriptableObject. Resources.Load reads
// files under any "Resources" folder below Application.dataPath; text comes back as a TextAsset,
// and art the project does not ship comes back null.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly string m_Text;

        internal TextAsset(byte[] bytes)
        {
            m_Text = System.Text.Encoding.UTF8.GetString(bytes);
            if (m_Text.Length > 0 && m_Text[0] == '\uFEFF') m_Text = m_Text.Substring(1);
        }

        public string text { get { return m_Text; } }
        public override string ToString() { return m_Text; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            MethodInfoCache.Call(so, "Awake");
            MethodInfoCache.Call(so, "OnEnable");
            return so;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            MethodInfoCache.Call(this, "OnDisable");
            MethodInfoCache.Call(this, "OnDestroy");
            base.DestroyNow();
        }

        static class MethodInfoCache
        {
            public static void Call(ScriptableObject so, string message)
            {
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                System.Reflection.MethodInfo m = so.GetType().GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (m == null) return;
                try { m.Invoke(so, null); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }

    public static class Resources
    {
        static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".yml", ".md", ".fnt" };

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // Only a TextAsset, or a type it derives from, can come back here. Asking for any
            // other type, such as a texture, prefab or audio clip, gives null at once, whereas
            // Unity loads an asset of that type from a Resources folder.
            if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) return null;
            string file = FindFile(path);
            if (file == null) return null;
            var asset = new TextAsset(File.ReadAllBytes(file));
            asset.name = Path.GetFileNameWithoutExtension(file);
            return asset;
        }

        // A resource path names a file below a Resources folder, without its extension.
        static string FindFile(string path)
        {
            string rel = path.Replace('\\', '/');
            foreach (string folder in ResourceFolders())
            {
                string full = Path.Combine(folder, rel);
                string dir = Path.GetDirectoryName(full);
                if (dir == null || !Directory.Exists(dir)) continue;
                string stem = Path.GetFileName(full);
                foreach (string file in Directory.GetFiles(dir))
                {
                    if (!string.Equals(Path.GetFileNameWithoutExtension(file), stem, StringComparison.Ordinal)) continue;
                    if (Array.IndexOf(s_TextExtensions, Path.GetExtension(file).ToLowerInvariant()) >= 0) return file;
                }
            }
            return null;
        }

        static List<string> s_Folders;

        static List<string> ResourceFolders()
        {
            if (s_Folders != null) return s_Folders;
            var folders = new List<string>();
            string root = Application.dataPath;
            if (Directory.Exists(root))
            {
                foreach (string dir in Directory.EnumerateDirectories(root, "Resources", SearchOption.AllDirectories))
                    folders.Add(dir);
                folders.Sort(StringComparer.Ordinal);
            }
            s_Folders = folders;
            return folders;
        }
    }
}
