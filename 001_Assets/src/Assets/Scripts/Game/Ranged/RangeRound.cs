using System;
using System.Collections.Generic;
using System.Numerics;
using Solrivio.Sim;

namespace Solrivio.Game
{
    public struct RangeRoundKill
    {
        public int Tick;
        public int Killer;
        public int Victim;
        public WeaponId Weapon;

        /// <summary>The weapon slot that scored it; 0 when not given. The grenade
        /// slots are the negative ones.</summary>
        public int Slot;

        /// <summary>True when this kill came through one of the grenade slots.</summary>
        public bool ByGrenade => Slot == -2 || Slot == -3;

        public RangeRoundKill(int tick, int killer, int victim, WeaponId weapon) : this(tick, killer, victim, weapon, 0) { }

        public RangeRoundKill(int tick, int killer, int victim, WeaponId weapon, int slot)
        {
            Tick = tick;
            Killer = killer;
            Victim = victim;
            Weapon = weapon;
            Slot = slot;
        }
    }

    /// <summary>
    /// A committed out-of-band body move — a snap, launch or respawn that moved a body
    /// outside normal movement. Reported through <see cref="RangeRound.ReportMove"/>.
    /// </summary>
    public struct RangeOutOfBandMove
    {
        public int Tick;
        public int BodyId;
        public Vector3 Position;
        public float Yaw;

        public RangeOutOfBandMove(int tick, int bodyId, Vector3 position, float yaw)
        {
            Tick = tick;
            BodyId = bodyId;
            Position = position;
            Yaw = yaw;
        }
    }

    /// <summary>
    /// The range round — first to 10 kills. If the player reaches 10 first the round
    /// is won; if the bots reach 10 first it is lost; a round that runs past the time
    /// limit times out.
    ///
    /// Kills are counted only from the kills reported to the round, not read off the
    /// match ledger.
    /// </summary>
    public sealed class RangeRound
    {
        public const int KillTarget = 10;

        /// <summary>The round's time limit, five minutes. A timed-out round is told as
        /// a timeout, never as a win or a loss.</summary>
        public const float TimeLimitSeconds = 5f * 60f;

        public RangeRoundState State { get; private set; }
        public RangeRoundResult Result { get; private set; }
        public int PlayerId { get; private set; }
        public int PlayerKills { get; private set; }
        public int BotKills { get; private set; }
        public int StartTick { get; private set; }
        public int EndTick { get; private set; }

        /// <summary>The last kill counted by the round, for the brief.</summary>
        public RangeRoundKill LastKill { get; private set; }
        public bool HasLastKill { get; private set; }

        /// <summary>Fires once the round ends.</summary>
        public event Action<RangeRoundEnd> Ended;

        // the one round currently set up; other systems only read it
        public static RangeRound Current { get; private set; }
        public static void SetCurrent(RangeRound round) => Current = round;

        /// <summary>Is a range round actually being played right now — the state, not the
        /// object (an ended round still sits in <see cref="Current"/>). Idle and Ended
        /// both answer false.</summary>
        public static bool AnyLive => Current != null && Current.State == RangeRoundState.Live;

        /// <summary>Become a live round. Counters zero, clock starts, and thereafter
        /// only <c>NoteKill</c> and <c>Tick</c> need be called.</summary>
        public void Begin(int tick, int playerId)
        {
            State = RangeRoundState.Live;
            Result = RangeRoundResult.None;
            PlayerId = playerId;
            PlayerKills = 0;
            BotKills = 0;
            StartTick = tick;
            EndTick = tick;
            HasLastKill = false;
            LastKill = default;
            // a re-begin may book its win once again
            WinBooked = false;
        }

        /// <summary>Whether the ended win of this round has already been claimed.
        /// Reset by every <see cref="Begin"/>.</summary>
        public bool WinBooked { get; private set; }

        /// <summary>Claim the ended win: TRUE once for a won round, FALSE for every
        /// later call until <see cref="Begin"/>. Losses are never entitled.</summary>
        public bool TryBookWin()
        {
            if (State != RangeRoundState.Ended || Result != RangeRoundResult.Won || WinBooked)
                return false;
            WinBooked = true;
            return true;
        }

        /// <summary>Seconds left on the clock, floored at zero. Only meaningful while
        /// live; a round that is not live answers 0.</summary>
        public float SecondsLeft(int tick, float tickRate)
        {
            if (State != RangeRoundState.Live) return 0f;
            float left = TimeLimitSeconds - Seconds(tick, tickRate);
            return left > 0f ? left : 0f;
        }

        /// <summary>Index of the respawn whose nearest live bot is farthest away in the
        /// ground plane; -1 when there are no respawns, 0 when there are no live bots.
        /// Pure function.</summary>
        public static int ChooseRespawn(IList<Vector3> respawns, IList<Vector3> liveBots)
        {
            if (respawns == null || respawns.Count == 0)
                return -1;

            if (liveBots == null || liveBots.Count == 0)
                return 0;

            int best = 0;
            float bestNearest = -1f;
            for (int i = 0; i < respawns.Count; i++)
            {
                float nearest = float.MaxValue;
                for (int b = 0; b < liveBots.Count; b++)
                {
                    float dx = respawns[i].X - liveBots[b].X;
                    float dz = respawns[i].Z - liveBots[b].Z;
                    float d = dx * dx + dz * dz;
                    if (d < nearest) nearest = d;
                }

                if (nearest > bestNearest)
                {
                    bestNearest = nearest;
                    best = i;
                }
            }
            return best;
        }

        // the respawn marker for a live round; -1 when there is no live round,
        // otherwise the answer of ChooseRespawn
        public static int RespawnMarkerFor(RangeRound round, IList<Vector3> respawns, IList<Vector3> liveBots)
        {
            if (round == null || round.State != RangeRoundState.Live)
                return -1;

            return ChooseRespawn(respawns, liveBots);
        }

        /// <summary>False while a round is live; otherwise whether the feet lie in the
        /// arena fire mask. Pure function.</summary>
        public static bool RespawnAtHub(RangeRound round, Vector3 feet)
        {
            if (round != null && round.State == RangeRoundState.Live)
                return false;

            return RangeLayout.InArenaFireMask(feet);
        }

        public void NoteKill(RangeRoundKill kill)
        {
            if (State != RangeRoundState.Live) return;

            LastKill = kill;
            HasLastKill = true;

            if (kill.Killer == PlayerId && kill.Victim != PlayerId)
                PlayerKills++;
            else if (kill.Victim == PlayerId && kill.Killer != PlayerId && kill.Killer >= 0)
                BotKills++;

            if (PlayerKills >= KillTarget)
            {
                Finish(kill.Tick, RangeRoundResult.Won);
            }
            else if (BotKills >= KillTarget)
            {
                // the race out the other way: 10 bot kills first is a lost round
                Finish(kill.Tick, RangeRoundResult.Lost);
            }
        }

        public void Tick(int tick, float tickRate)
        {
            if (State != RangeRoundState.Live) return;

            // TimeLimitSeconds over — the round ends, told as a timeout rather than a
            // win or a loss.
            if ((tick - StartTick) / tickRate >= TimeLimitSeconds)
                Finish(tick, RangeRoundResult.TimedOut);
        }

        /// <summary>Seconds elapsed — frozen at the end of the round so the brief
        /// shows its own time.</summary>
        public float Seconds(int tick, float tickRate)
        {
            int end = State == RangeRoundState.Live ? tick : EndTick;
            return (end - StartTick) / tickRate;
        }

        /// <summary>Stand-down with no completed round: the round goes back to idle
        /// with no result. The counters are zeroed by the next <see cref="Begin"/>.</summary>
        public void Cancel()
        {
            State = RangeRoundState.Idle;
            Result = RangeRoundResult.None;
        }

        void Finish(int tick, RangeRoundResult result)
        {
            State = RangeRoundState.Ended;
            Result = result;
            EndTick = tick;

            var brief = new RangeRoundEnd
            {
                Result = result,
                PlayerKills = PlayerKills,
                BotKills = BotKills,
                StartTick = StartTick,
                EndTick = tick,
                LastKill = LastKill,
                HasLastKill = HasLastKill
            };
            Ended?.Invoke(brief);
        }

        /// <summary>Fires for every out-of-band move reported through
        /// <see cref="ReportMove"/>.</summary>
        public static event Action<RangeOutOfBandMove> MoveReported;

        /// <summary>Report a committed out-of-band move. <paramref name="tick"/> is the
        /// sim tick the move was committed in.</summary>
        public static void ReportMove(int tick, int bodyId, Vector3 position, float yaw)
        {
            MoveReported?.Invoke(new RangeOutOfBandMove(tick, bodyId, position, yaw));
        }

        /// <summary>Forget everything — the current round and every move listener.</summary>
        public static void ResetStatics()
        {
            Current = null;
            MoveReported = null;
        }
    }
}
