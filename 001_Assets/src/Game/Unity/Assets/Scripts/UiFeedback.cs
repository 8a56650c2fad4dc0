using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// One static seam for UI feedback cues: sources call <see cref="Emit"/>, and listeners such as
    /// sound subscribe to <see cref="Cue"/>.
    /// </summary>
    public static class UiFeedback
    {
        /// <summary>
        /// How many subscriber failures to log before going quiet. Every later one is still counted.
        /// </summary>
        public const int MaxLoggedFailures = 5;

        private static Action<UiCue, float> _cue;
        private static int _failures;

        public static event Action<UiCue, float> Cue
        {
            add { _cue += value; Rebuild(); }
            remove { _cue -= value; Rebuild(); }
        }

        /// <summary>Subscribers that will be invoked by the next <see cref="Emit"/>.</summary>
        public static int SubscriberCount => _list.Length;

        /// <summary>Exceptions thrown back into the seam by subscribers, since the last isolation.</summary>
        public static int FailureCount => _failures;

        /// <summary>
        /// Invoke each subscriber in turn, guarded one by one. The list is rebuilt on every subscribe and
        /// unsubscribe, so a handler that unsubscribes during the call does not disturb this pass, and a
        /// throw does not skip the remaining subscribers.
        /// </summary>
        public static void Emit(UiCue cue, float value = 0f)
        {
            var list = _list;
            for (int i = 0; i < list.Length; i++)
            {
                try { list[i](cue, value); }
                catch (Exception e)
                {
                    _failures++;
                    if (_failures <= MaxLoggedFailures)
                    {
                        Debug.LogError("[Solrivio] UiFeedback: a subscriber threw on " + cue + " ("
                                       + value + "): " + e);
                    }
                }
            }
        }

        private static void Rebuild()
        {
            if (_cue == null) { _list = new Action<UiCue, float>[0]; return; }
            var invocation = _cue.GetInvocationList();
            var list = new Action<UiCue, float>[invocation.Length];
            for (int i = 0; i < invocation.Length; i++) list[i] = (Action<UiCue, float>)invocation[i];
            _list = list;
        }

        private static Action<UiCue, float>[] _list = new Action<UiCue, float>[0];

        /// <summary>
        /// Detach every subscriber and reset the failure count for the duration of the returned scope;
        /// disposing restores both. Meant for tests, so that one test's subscriptions and failures are
        /// not inherited by the next.
        /// </summary>
        public static IDisposable IsolateForTests()
        {
            var scope = new Scope(_cue, _failures);
            _cue = null;
            _failures = 0;
            Rebuild();
            return scope;
        }

        private sealed class Scope : IDisposable
        {
            private readonly Action<UiCue, float> _saved;
            private readonly int _savedFailures;
            private bool _done;

            public Scope(Action<UiCue, float> saved, int failures)
            {
                _saved = saved;
                _savedFailures = failures;
            }

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                _cue = _saved;
                _failures = _savedFailures;
                Rebuild();
            }
        }
    }
}
