using System;
using System.Collections.Generic;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// The kill-cam's rules — whether a runner records at all, and which kill a replay
    /// shows — kept pure so they can be tested on their own.
    /// </summary>
    public static class KillcamRules
    {
        /// <summary>
        /// Whether this runner records for the kill-cam, outside a live range round.
        /// </summary>
        public static bool ShouldRecord(
            bool networked,
            bool isRange,
            bool unattended,
            bool scripted,
            bool forced)
            => ShouldRecord(networked, isRange, false, unattended, scripted, forced);

        /// <summary>
        /// Whether this runner records for the kill-cam: never when networked, never on a
        /// range that is not in a round, always when <paramref name="forced"/>, and
        /// otherwise only when the runner is neither unattended nor scripted.
        /// </summary>
        /// <param name="rangeRoundLive">
        /// True only for the range's round machinery (arm phase or round active).
        /// </param>
        public static bool ShouldRecord(
            bool networked,
            bool isRange,
            bool rangeRoundLive,
            bool unattended,
            bool scripted,
            bool forced)
        {
            if (networked)
                return false;
            if (isRange && !rangeRoundLive)
                return false;
            if (forced)
                return true;
            return !unattended && !scripted;
        }

        /// <summary>
        /// The can-record predicate (<see cref="ShouldRecord"/>) without the range's round
        /// gate: a range keeps its recorder whether or not a round is live. Networked stays
        /// absolute.
        /// </summary>
        public static bool ShouldKeepRecorder(
            bool networked,
            bool isRange,
            bool unattended,
            bool scripted,
            bool forced)
            => ShouldRecord(networked, isRange, true, unattended, scripted, forced);

        /// <summary>
        /// Whether a range round's result screen gets the killcam: only a WIN whose last kill
        /// was the player's, on someone other than the player.
        /// </summary>
        public static bool ShowsRangeKillcam(RangeRoundEnd end, int playerId)
            => end.Result == RangeRoundResult.Won
               && end.HasLastKill
               && end.LastKill.Killer == playerId
               && end.LastKill.Victim != playerId
               && !(end.LastKill.Victim < 0);

        /// <summary>Find the range round's own kill.
        /// <para>
        /// The round's recorded kill supplies killer, victim, weapon and slot. When the
        /// events are from that same tick, the last attack by that killer on that victim
        /// supplies the weapon, slot and headshot instead.
        /// </para>
        /// </summary>
        public static bool TryFindRangeKill(
            RangeRoundEnd end,
            IReadOnlyList<SimEvent> events,
            int count,
            int eventsTick,
            out FinalKill kill)
        {
            kill = default;
            kill.Killer = -1;
            kill.Victim = -1;
            if (!end.HasLastKill || end.LastKill.Killer < 0 || end.LastKill.Victim < 0)
            {
                return false;
            }

            var lastKill = end.LastKill;
            kill.Tick = lastKill.Tick;
            kill.Killer = lastKill.Killer;
            kill.Victim = lastKill.Victim;
            kill.Weapon = WeaponDefs.IndexOf(lastKill.Weapon);
            kill.Slot = lastKill.Slot;

            if (events == null || eventsTick != lastKill.Tick)
            {
                return true;
            }

            count = Math.Min(count, events.Count);
            for (var i = 0; i < count; i++)
            {
                SimEvent e = events[i];
                if (e.Kind != SimEventKind.Death
                    || e.Actor != lastKill.Killer
                    || e.Target != lastKill.Victim)
                {
                    continue;
                }
                kill.Weapon = e.Weapon;
                kill.Slot = e.Slot;
                kill.Headshot = e.Headshot;
            }
            return true;
        }

        /// <summary>Find the match's final kill.
        /// <para>
        /// Only when the match ended in these events: the last attack by the winner (or by
        /// a member of the winning team) on someone else. Kill Confirmed modes use the
        /// winning team's last tag confirm instead.
        /// </para>
        /// </summary>
        public static bool TryFindFinalKill(
            IReadOnlyList<SimEvent> events,
            int count,
            int tick,
            MatchState match,
            IReadOnlyList<CombatantState> roster,
            out FinalKill kill)
        {
            kill = default;
            kill.Killer = -1;
            kill.Victim = -1;

            if (events == null || match == null || roster == null || !match.Ended)
                return false;

            count = Math.Min(count, events.Count);
            bool endedInEvents = false;
            for (var i = 0; i < count; i++)
            {
                if (events[i].Kind == SimEventKind.MatchEnded)
                {
                    endedInEvents = true;
                    break;
                }
            }
            if (!endedInEvents)
                return false;

            var ruleset = ModeRules.For(match.Mode);

            // Kill Confirmed ends on a tag confirm, not on an attack.
            if (ruleset.UsesTags)
            {
                return TryFindFinalConfirm(events, count, tick, match, roster, out kill);
            }

            bool teammates = ruleset.HasTeams;
            int attackIndex = -1;
            for (var i = 0; i < count; i++)
            {
                var e = events[i];
                if (e.Kind != SimEventKind.Death || e.Actor < 0 || e.Actor == e.Target)
                    continue;
                if (e.Actor >= roster.Count || roster[e.Actor] == null)
                    continue;
                bool owner = teammates
                    ? match.WinnerTeam >= 0 && roster[e.Actor].Team == match.WinnerTeam
                    : e.Actor == match.WinnerId;
                if (owner)
                    attackIndex = i;
            }
            if (attackIndex < 0)
                return false;

            // An attack in a killstreak's slot is not replayed.
            if (Killstreaks.IsStreakTag(events[attackIndex].Slot))
                return false;

            var endingAttack = events[attackIndex];
            kill.Tick = tick;
            kill.Killer = endingAttack.Actor;
            kill.Victim = endingAttack.Target;
            kill.Weapon = endingAttack.Weapon;
            kill.Slot = endingAttack.Slot;
            kill.Headshot = endingAttack.Headshot;
            return true;
        }

        static bool TryFindFinalConfirm(
            IReadOnlyList<SimEvent> events,
            int count,
            int tick,
            MatchState match,
            IReadOnlyList<CombatantState> roster,
            out FinalKill kill)
        {
            kill = default;
            kill.Killer = -1;
            kill.Victim = -1;
            if (match.WinnerTeam < 0)
                return false;

            // The last tag pickup in slot 1 by a member of the winning team: its actor is
            // the collector, its target the tag's victim.
            int confirmIndex = -1;
            for (var i = 0; i < count; i++)
            {
                var e = events[i];
                if (e.Kind != SimEventKind.TagCollected || e.Slot != 1)
                    continue;
                if (e.Actor < 0 || e.Actor >= roster.Count || roster[e.Actor] == null)
                    continue;
                if (roster[e.Actor].Team == match.WinnerTeam)
                    confirmIndex = i;
            }
            if (confirmIndex < 0)
                return false;

            var confirm = events[confirmIndex];
            kill.Tick = tick;
            kill.Killer = confirm.Actor;
            kill.Victim = confirm.Target;
            kill.Weapon = -1;
            kill.Confirm = true;
            return true;
        }
    }
}
