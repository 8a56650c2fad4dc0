using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Range-bowl prompt ownership, separated from the stations that want it.
    ///
    /// A station does not write <see cref="HudPickupPrompt.ExternalPrompt"/>
    /// directly — it OFFERS its wording with the square distance of its own trigger
    /// test, and the nearest offer wins the frame. Each station re-offers every
    /// tick, so an offer carries no "live this frame" stamp.
    /// </summary>
    public static class RangePrompt
    {
        static string _bestText;
        static float _bestFlat = float.MaxValue;
        static string _ours = "";

        /// <summary>What this owner currently holds out.</summary>
        public static string Current => _ours;

        /// <summary>
        /// Offer the wording, carrying the square distance the station measured: the
        /// NEAREST offer wins the frame. Equal distances keep the first offer. An
        /// empty/null text is ignored.
        /// </summary>
        public static void Offer(string text, float flatDistanceSq)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (_bestText != null && flatDistanceSq >= _bestFlat) return;
            _bestText = text;
            _bestFlat = flatDistanceSq;
        }

        /// <summary>
        /// Apply the frame's offers after every station has had its say. It writes the
        /// external slot only while the slot still holds what this owner last wrote —
        /// otherwise it stays out of the way of whoever else owns it.
        /// </summary>
        public static void Resolve()
        {
            string text = _bestText ?? "";
            _bestText = null;
            _bestFlat = float.MaxValue;

            if (!string.Equals(HudPickupPrompt.ExternalPrompt, _ours)) return;
            if (string.Equals(text, _ours)) return;
            HudPickupPrompt.ExternalPrompt = text;
            _ours = text;
        }

        /// <summary>
        /// Tear-down. Clears the prompt only if we still own it, since another owner
        /// may already hold the slot again.
        /// </summary>
        public static void Release()
        {
            if (string.Equals(HudPickupPrompt.ExternalPrompt, _ours))
                HudPickupPrompt.ExternalPrompt = "";
            _ours = "";
            _bestText = null;
            _bestFlat = float.MaxValue;
        }
    }
}
