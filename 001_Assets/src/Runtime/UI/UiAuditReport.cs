/*
 * Gathers the results of a UI audit: entries in Problems are failures and decide Ok, while
 * OffScale entries are printed but never fail. The counters record how many selectables and texts
 * were inspected. Has looks in both lists for a rule name followed by a colon.
 */
using System.Collections.Generic;

namespace Solrivio.Game
{
    // `Ok` is the top-level assertion; `Has` targets one rule by its message
    // prefix.
    public sealed class UiAuditReport
    {
        public readonly List<string> Problems = new List<string>();

        // Advisory: printed, never counted toward Ok.
        public readonly List<string> OffScale = new List<string>();

        public int SelectablesChecked;
        public int TextsChecked;
        public int CubeTextsChecked;

        public bool Ok => Problems.Count == 0;

        /// <summary>
        /// Example: rule "X" matches "X: ..." but not "XY: ...", because the colon is part of the
        /// prefix; an OffScale match counts too, even though it never affects Ok.
        /// </summary>
        public bool Has(string rule)
        {
            var prefix = rule + ":";
            for (var i = 0; i < Problems.Count; i++)
            {
                if (Problems[i].StartsWith(prefix))
                {
                    return true;
                }
            }
            for (var i = 0; i < OffScale.Count; i++)
            {
                if (OffScale[i].StartsWith(prefix))
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            // CubeTextsChecked is not included in this summary.
            var counts = "(" + SelectablesChecked + " selectables, " + TextsChecked + " texts)";
            var report = Ok ? "ok " + counts : counts + "\n" + string.Join("\n", Problems.ToArray());
            for (var i = 0; i < OffScale.Count; i++)
            {
                // OffScale entries that also appear in Problems are skipped, so nothing is printed
                // twice.
                if (!Problems.Contains(OffScale[i]))
                {
                    report += "\n(not failing yet) " + OffScale[i];
                }
            }
            return report;
        }
    }
}
