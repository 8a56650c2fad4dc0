using System;
using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Which combatant the present-side views are acting on. Normally that is the local player;
    /// an override can select another combatant of the current match.
    ///
    /// Whoever it selects must be a present combatant of the current match, and a selection that
    /// stops qualifying falls back to the local player.
    /// </summary>
    public static class ViewTarget
    {
        static int _overrideId = -1;

        /// <summary>The forced viewing target's combatant id, or -1 when unforced. Not validated
        /// against any sim — pair it with <see cref="ResolveId(GameRunner)"/>.</summary>
        public static int OverrideId => _overrideId;

        public static bool HasOverride => _overrideId >= 0;

        /// <summary>Bumps on every change, so consumers bind once per change instead of testing
        /// every frame.</summary>
        public static int Version { get; private set; }

        static void Bump()
        {
            Version++;
            var changed = Changed;
            if (changed != null) changed();
        }

        /// <summary>Fires on every change, not just transitions in or out of an override.</summary>
        public static event Action Changed;

        public static void Set(int combatantId)
        {
            if (combatantId < 0) { Clear(); return; }
            // Idempotent for the same target: an unchanged target must not bump Version.
            if (combatantId == _overrideId) return;
            _overrideId = combatantId;
            Bump();
        }

        public static void Clear()
        {
            if (_overrideId < 0) return;
            _overrideId = -1;
            Bump();
        }

        /// <summary>
        /// Whether <paramref name="id"/> names a present combatant of <paramref name="sim"/>.
        /// </summary>
        public static bool Exists(Sim.Sim sim, int id)
        {
            if (sim == null || id < 0 || id >= sim.Combatants.Count) return false;
            var state = sim.Combatants[id];
            return state != null && state.Present;
        }

        /// <summary>The acting viewer's combatant id on <paramref name="sim"/>: the forced
        /// target when it names a present combatant of that match, else <paramref name="localId"/>.</summary>
        public static int ResolveId(Sim.Sim sim, int localId)
        {
            return _overrideId >= 0 && Exists(sim, _overrideId) ? _overrideId : localId;
        }

        /// <summary>Whether <paramref name="localId"/> is still who the views act for.</summary>
        public static bool IsLocal(Sim.Sim sim, int localId)
            => ResolveId(sim, localId) == localId;

        /// <summary>The target id on <paramref name="runner"/>: the forced target when it names a
        /// present combatant of the runner's match, else the local player's id — or -1 with no
        /// runner or no local player.</summary>
        public static int ResolveId(GameRunner runner)
        {
            if (runner == null) return -1;
            int id = runner.LocalPlayer != null ? runner.LocalPlayer.Id : -1;
            return ResolveId(runner.Sim, id);
        }

        /// <summary>The combatant the views on <paramref name="runner"/> act for: the forced target
        /// when it names a present combatant of the runner's match, else
        /// <see cref="GameRunner.LocalPlayer"/>. Null with no runner.</summary>
        public static CombatantState Resolve(GameRunner runner)
        {
            if (runner == null) return null;

            var local = runner.LocalPlayer;
            if (_overrideId < 0) return local;

            var sim = runner.Sim;
            return Exists(sim, _overrideId) ? sim.Combatants[_overrideId] : local;
        }

        /// <summary>Whether the target is the runner's local player. A null runner counts as local.</summary>
        public static bool IsLocal(GameRunner runner)
        {
            if (runner == null) return true;
            return Resolve(runner) == runner.LocalPlayer;
        }

        // Static state survives scene loads and, without a domain reload, play sessions, so it is
        // reset here and the runner-created hook is installed exactly once.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _overrideId = -1;
            Version = 0;
            Changed = null;
            GameRunner.OnRunnerCreated -= OnRunnerCreated;
            GameRunner.OnRunnerCreated += OnRunnerCreated;
        }

        /// <summary>A new runner means a new match, so any selection made against the old one is
        /// cleared.</summary>
        static void OnRunnerCreated(GameRunner runner) => Clear();
    }
}
