using System.Collections.Generic;

namespace Solrivio.Game.Net
{
    /// <summary>
    /// Holds timed server removals, one per peer and each with its reason, for LeadSeconds
    /// before they are due to be sent.
    ///
    /// Pure bookkeeping, so the rule is testable without a network manager.
    /// </summary>
    public sealed class ReasonFirstRemovals
    {
        /// <summary>How long a removal is held before it is due.</summary>
        public const float LeadSeconds = 0.3f;

        readonly List<Entry> _entries = new List<Entry>();

        public int Count { get { return _entries.Count; } }

        public bool Contains(int peer)
        {
            for (int i = 0; i < _entries.Count; i++)
                if (_entries[i].Peer == peer)
                    return true;
            return false;
        }

        public bool Add(int peer, string reason, float now)
        {
            if (Contains(peer))
                return false;

            _entries.Add(new Entry { Peer = peer, Reason = reason ?? "", DueAt = now + LeadSeconds });
            return true;
        }

        /// <summary>
        /// Moves every removal whose time has come into 'due', as peer and reason.
        /// </summary>
        public void TakeDue(float now, List<KeyValuePair<int, string>> due)
        {
            for (var i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].DueAt > now)
                    continue;

                due.Add(new KeyValuePair<int, string>(_entries[i].Peer, _entries[i].Reason));
                _entries.RemoveAt(i);
                i--;
            }
        }

        /// <summary>
        /// The peer left while its removal was still held. Nothing to send.
        /// </summary>
        public void Forget(int peer)
        {
            for (var i = _entries.Count - 1; i >= 0; i--)
                if (_entries[i].Peer == peer)
                    _entries.RemoveAt(i);
        }

        public void Clear()
        {
            _entries.Clear();
        }

        struct Entry
        {
            public int Peer;
            public string Reason;
            public float DueAt;
        }
    }
}
