using System;
using System.IO;
using System.Text;

namespace Solrivio.Game
{
    // The files a photo run leaves beside its pictures.
    public static class PhotoRunFiles
    {
        // A marker saying which run owns the folder's pictures matching `pattern`:
        // <dir>/<harness>.run, rewritten at each run's start.
        public static void WriteMarker(string dir, string harness, string pattern, string detail, StringBuilder log)
        {
            string path = Path.Combine(dir, harness + ".run");
            string text = harness + " " + DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
                + " files " + pattern + " " + detail + "\n";
            try
            {
                File.WriteAllText(path, text);
                if (log != null) log.AppendLine("marker " + path);
            }
            catch (Exception e)
            {
                if (log != null) log.AppendLine("warning could not write the marker " + path + ": " + e.Message);
            }
        }
    }
}
