using System.Text;
using Solrivio.Game.Net;
using Solrivio.Sim;

namespace Solrivio.Game
{
    /// <summary>
    /// Immutable readout of the local combatant — every quantity the HUD draws — plus the
    /// sim time it was taken at, so a frame can be redrawn between sim ticks by extrapolation.
    /// </summary>
    public struct HudReadout
    {
        /// <summary>No streak in this slot.</summary>
        public const float Off = -1f;

        /// <summary>Attachment label separator.</summary>
        public const string LabelSeparator = " · ";

        /// <summary>A combatant or session is present.</summary>
        public bool Valid;

        /// <summary>Local combatant id, or -1.</summary>
        public int BodyId;

        /// <summary>Local combatant is alive.</summary>
        public bool Alive;

        /// <summary>Local combatant is present in the map.</summary>
        public bool Present;

        /// <summary>Sim time the pose was taken at.</summary>
        public float SimTime;

        /// <summary>Wall time the pose was taken at.</summary>
        public float Now;

        /// <summary>Current health.</summary>
        public float Health;

        /// <summary>Health rounded up for display, or 0.</summary>
        public int HealthShown;

        /// <summary>Maximum health.</summary>
        public float MaxHealth;

        /// <summary>Whether regeneration is enabled.</summary>
        public bool RegenOn;

        /// <summary>Regeneration delay.</summary>
        public float RegenDelay;

        /// <summary>Regeneration rate.</summary>
        public float RegenRate;

        /// <summary>The watch currently sees regeneration.</summary>
        public bool Regenerating;

        /// <summary>Last damage-drop wall time, or -1e6.</summary>
        public float LastDropTime;

        /// <summary>Spawn protection remaining as 0..1.</summary>
        public float ProtectedLeft;

        /// <summary>Full spawn-protection duration.</summary>
        public float ProtectedFor;

        /// <summary>Spawn protection expiry in sim time, or -1.</summary>
        public float ProtectedUntil;

        /// <summary>Hardcore HUD mode.</summary>
        public bool Hardcore;

        /// <summary>Current loadout slot.</summary>
        public int Slot;

        /// <summary>Equipped weapon index, or -1 for none.</summary>
        public int WeaponIndex;

        /// <summary>Equipped weapon id.</summary>
        public WeaponId Weapon;

        /// <summary>Attachment mask for this slot, or no explicit mask.</summary>
        public int Kit;

        /// <summary>Equipped weapon is the knife or unknown.</summary>
        public bool IsKnife;

        /// <summary>Rounds in the magazine.</summary>
        public int Mag;

        /// <summary>The magazine's room.</summary>
        public int MagSize;

        /// <summary>Rounds in reserve.</summary>
        public int Reserve;

        /// <summary>Gun chambers a round outside its magazine.</summary>
        public bool ChambersRound;

        /// <summary>The sight fitted to the equipped weapon.</summary>
        public SightKind Sight;

        /// <summary>Sight badge text, or "".</summary>
        public string SightLabel;

        /// <summary>Seconds between rounds.</summary>
        public float FireInterval;

        /// <summary>Wall time of the last shot, or -1e6.</summary>
        public float LastShotTime;

        /// <summary>Ammunition warning level.</summary>
        public LowAmmoLevel LowAmmo;

        /// <summary>Body phase: ready, reload, fire delay, or swap.</summary>
        public WeaponPhase Phase;

        /// <summary>Sim time the current phase ends, or -1.</summary>
        public float PhaseEnd;

        /// <summary>The body is reloading.</summary>
        public bool Reloading;

        /// <summary>Current reload stage.</summary>
        public ReloadStage ReloadStage;

        /// <summary>Sim time the reload ends, or -1.</summary>
        public float ReloadEnd;

        /// <summary>Reload stage duration in seconds.</summary>
        public float ReloadStageSeconds;

        /// <summary>Reload bar fill as 0..1, or -1.</summary>
        public float ReloadFrac;

        /// <summary>The body is swapping weapons.</summary>
        public bool Swapping;

        /// <summary>Sim time the swap ends, or -1.</summary>
        public float SwapEnd;

        /// <summary>Outgoing-weapon swap fill as 0..1, or -1.</summary>
        public float SwapOutFrac;

        /// <summary>Incoming-weapon swap fill as 0..1, or -1.</summary>
        public float SwapFrac;

        /// <summary>Fragment grenades carried.</summary>
        public int Frags;

        /// <summary>Flash grenades carried.</summary>
        public int Flashes;

        /// <summary>The body has a primed, undetonated fragment in hand.</summary>
        public bool Cooking;

        /// <summary>Fraction of the fuse elapsed, 0..1, or 0.</summary>
        public float CookFrac;

        /// <summary>Seconds until detonation, or 0.</summary>
        public float CookLeft;

        /// <summary>The streak tray is shown.</summary>
        public bool StreaksOn;

        /// <summary>Kills since the last death.</summary>
        public int LifeKills;

        /// <summary>Total pips across all streaks.</summary>
        public int StreakPipsTotal;

        /// <summary>UAV widget state.</summary>
        public StreakTileState Uav;

        /// <summary>Counter UAV widget state.</summary>
        public StreakTileState Mortar;

        /// <summary>Airstrike widget state.</summary>
        public StreakTileState Airstrike;

        /// <summary>UAV progress fraction, or -1.</summary>
        public float UavFrac;

        /// <summary>Counter UAV progress fraction, or -1.</summary>
        public float MortarFrac;

        /// <summary>Airstrike progress fraction, or -1.</summary>
        public float AirstrikeFrac;

        /// <summary>Match mode.</summary>
        public MatchMode Mode;

        /// <summary>Mode rules copied for display.</summary>
        public ModeRules Rules;

        /// <summary>The mode has teams.</summary>
        public bool HasTeams;

        /// <summary>The mode has tags.</summary>
        public bool UsesTags;

        /// <summary>Local combatant team, or -1 if none.</summary>
        public int LocalTeam;

        /// <summary>Local team score in team modes, or local kills otherwise.</summary>
        public int Score;

        /// <summary>Score cap.</summary>
        public int Limit;

        /// <summary>Rival team score.</summary>
        public int RivalScore;

        /// <summary>Opponent count used by Placement rules.</summary>
        public int Opponents;

        /// <summary>Team 0 score.</summary>
        public int TeamScore0;

        /// <summary>Team 1 score.</summary>
        public int TeamScore1;

        /// <summary>Local placement.</summary>
        public HudCoreMotion.Place Placement;

        /// <summary>Rival placement.</summary>
        public HudCoreMotion.Place RivalPlacement;

        /// <summary>Remaining match clock seconds.</summary>
        public float ClockSeconds;

        /// <summary>Clock display seconds.</summary>
        public int ClockShown;

        /// <summary>Clock phase decision.</summary>
        public HudCoreMotion.ClockState Clock;

        /// <summary>The active match config is shooting range.</summary>
        public bool IsRange;

        /// <summary>The active mode uses a round clock or score limit.</summary>
        public bool MatchEnabled;

        /// <summary>The sim match result has ended.</summary>
        public bool MatchOver;

        // =====================================================================
        //        Convenience surface the Hud.* wrappers draw from
        // =====================================================================

        private static WeaponDef[] _catalogue;

        /// <summary>There is nothing to show yet.</summary>
        public static HudReadout Empty
        {
            get
            {
                HudReadout r = new HudReadout();
                r.BodyId = -1;
                r.WeaponIndex = -1;
                r.Weapon = WeaponId.Knife;
                r.IsKnife = true;
                r.SightLabel = string.Empty;
                r.MaxHealth = 100f;
                r.LastDropTime = -1e6f;
                r.ProtectedUntil = -1f;
                r.ReloadEnd = r.SwapEnd = r.ReloadFrac = r.SwapOutFrac = r.SwapFrac = -1f;
                r.CookFrac = -1f;
                r.UavFrac = r.MortarFrac = r.AirstrikeFrac = -1f;
                r.LocalTeam = -1;
                r.Rules = ModeRules.Default;
                r.Placement = new HudCoreMotion.Place(1, false);
                r.RivalPlacement = new HudCoreMotion.Place(1, false);
                return r;
            }
        }

        /// <summary>State of a streak tile by kind.</summary>
        public StreakTileState Streak(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar:  return Mortar;
                case StreakKind.Airstrike:   return Airstrike;
                default:                     return Uav;
            }
        }

        /// <summary>Progress fraction by streak kind, or -1.</summary>
        public float StreakFrac(StreakKind kind)
        {
            switch (kind)
            {
                case StreakKind.Mortar:  return MortarFrac;
                case StreakKind.Airstrike:   return AirstrikeFrac;
                default:                     return UavFrac;
            }
        }

        /// <summary>The magazine-tick layout to draw right now.</summary>
        public HudCoreMotion.MagStripLayout MagStrip
        {
            get
            {
                if (IsKnife || MagSize <= 0)
                    return HudCoreMotion.MagStrip.Layout(0);
                int chamber = ChambersRound ? 1 : 0;
                return HudCoreMotion.MagStrip.Layout(MagSize, MagSize + chamber);
            }
        }

        /// <summary>Badge text for a weapon carrying a kit and a sight.</summary>
        public static string LabelFor(WeaponId id, int mask, SightKind sight)
        {
            string name = WeaponStats.DisplayName(id).ToUpperInvariant();
            if (id == WeaponId.Knife)
                return name;

            int allow = AttachmentDefs.AllowMask(id);
            int fitted = mask < 0 ? AttachmentDefs.DefaultMask(id) : mask & allow;

            StringBuilder sb = new StringBuilder(40);
            sb.Append(name);
            if ((fitted & 1) != 0)
            {
                string tag = SightDefs.Tag(sight == SightKind.Irons ? SightKind.RedDot : sight);
                if (!string.IsNullOrEmpty(tag)) sb.Append(LabelSeparator).Append(tag);
            }
            if ((fitted & 2) != 0) sb.Append(LabelSeparator).Append("SUPP");
            if ((fitted & 4) != 0) sb.Append(LabelSeparator).Append("GRIP");
            return sb.ToString();
        }

        // =====================================================================
        //                            Producer support
        // =====================================================================

        /// <summary>The catalogue read once per process.</summary>
        private static WeaponDef CatalogueDef(WeaponId id)
        {
            if (_catalogue == null)
                _catalogue = WeaponDefs.Catalogue();
            int i = (int)id;
            return i >= 0 && i < _catalogue.Length ? _catalogue[i] : null;
        }

        /// <summary>
        /// Assemble a readout from one pose — the settled sim frame plus the few wall-clock
        /// values the sim does not keep.  Everything in it is then a pure arithmetic
        /// function of the pose, so the motion model can re-derive each between ticks.
        /// </summary>
        public static HudReadout FromPose(in HudPose pose, float simTime, float now)
        {
            HudReadout r = Empty;
            r.Valid = true;
            r.BodyId = 0;
            r.Alive = !pose.DeathCard.Shown;
            r.Present = true;
            r.SimTime = simTime;
            r.Now = now;

            r.MaxHealth = pose.MaxHealth > 0f ? pose.MaxHealth : 100f;
            r.Health = pose.Health;
            r.HealthShown = pose.Health > 0f ? UnityEngine.Mathf.CeilToInt(pose.Health) : 0;
            r.RegenOn = !pose.RegenOff;
            r.RegenDelay = 0f;
            r.RegenRate = 0f;
            r.Regenerating = pose.RegenActive && !pose.RegenOff;
            r.ProtectedFor = pose.ProtectedFor > 0f ? pose.ProtectedFor : 0f;
            r.ProtectedLeft = r.ProtectedFor > 0f ? 1f : 0f;
            r.ProtectedUntil = r.ProtectedFor > 0f ? simTime + r.ProtectedFor : -1f;
            r.Hardcore = pose.Hardcore;

            WeaponDef def = CatalogueDef(pose.Weapon);
            r.Slot = 0;
            r.WeaponIndex = (int)pose.Weapon;
            r.Weapon = pose.Weapon;
            r.Kit = AttachmentDefs.DefaultMask(pose.Weapon);
            r.IsKnife = pose.Weapon == WeaponId.Knife
                        || (def != null && def.Mode == FireMode.Melee);

            r.Mag = pose.Mag;
            r.MagSize = r.IsKnife ? 0 : pose.MagSize;
            r.Reserve = pose.Reserve;
            r.ChambersRound = def != null && def.ChambersRound;
            r.Sight = SightKind.Irons;
            r.SightLabel = string.IsNullOrEmpty(pose.SightLabel)
                ? WeaponStats.DisplayName(pose.Weapon).ToUpperInvariant()
                : pose.SightLabel;
            r.FireInterval = HudCoreMotion.FireInterval(def);
            r.LastShotTime = -1f;

            r.Reloading = pose.ReloadFrac >= 0f;
            r.Swapping = pose.SwapFrac >= 0f;
            r.Phase = r.Reloading ? WeaponPhase.Reloading
                     : r.Swapping ? WeaponPhase.SwappingIn : WeaponPhase.Ready;
            if (r.Reloading)
            {
                float total = def != null
                    ? (r.Mag <= 0 ? def.ReloadEmpty : def.ReloadTactical)
                    : 2f;
                float done = UnityEngine.Mathf.Clamp01(pose.ReloadFrac);
                r.ReloadStage = def != null && def.ShellReload
                    ? ReloadStage.Insert : ReloadStage.None;
                r.ReloadStageSeconds = total;
                r.ReloadEnd = simTime + (1f - done) * total;
                r.ReloadFrac = done;
                r.PhaseEnd = r.ReloadEnd;
            }
            if (r.Swapping)
            {
                float total = def != null ? def.SwapIn : 0.45f;
                float done = UnityEngine.Mathf.Clamp01(pose.SwapFrac);
                r.SwapFrac = done;
                r.SwapEnd = simTime + (1f - done) * total;
                r.PhaseEnd = r.SwapEnd;
            }
            r.LowAmmo = LowAmmoRules.LevelFor(r.Mag, r.MagSize, r.Reserve,
                                              r.IsKnife, r.Reloading, r.Alive);

            r.Frags = pose.Frags;
            r.Flashes = pose.Flashes;
            r.Cooking = pose.CookFrac >= 0f;
            if (r.Cooking)
            {
                float fuse = 2.5f;    // fallback fuse on a cook estimate
                float cook = UnityEngine.Mathf.Clamp01(pose.CookFrac);
                r.CookFrac = cook;
                r.CookLeft = (1f - cook) * fuse;
            }

            r.StreaksOn = !pose.IsRange;
            r.LifeKills = pose.StreakPips;
            r.StreakPipsTotal = pose.StreakPipsTotal;
            r.Uav = pose.Uav.State;
            r.Mortar = pose.Mortar.State;
            r.Airstrike = pose.Airstrike.State;
            r.UavFrac = pose.Uav.State == StreakTileState.Active ? pose.Uav.Fraction : -1f;
            r.MortarFrac = pose.Mortar.State == StreakTileState.Active ? pose.Mortar.Fraction : -1f;
            r.AirstrikeFrac = pose.Airstrike.State == StreakTileState.Active ? pose.Airstrike.Fraction : -1f;

            r.Mode = pose.Mode;
            r.Rules = ModeRules.For(pose.Mode);
            r.HasTeams = r.Rules.HasTeams;
            r.UsesTags = r.Rules.UsesTags;
            r.LocalTeam = r.HasTeams ? (pose.LocalTeam == 1 ? 1 : 0) : -1;
            r.Limit = pose.Limit;
            r.TeamScore0 = pose.TeamScore0;
            r.TeamScore1 = pose.TeamScore1;
            if (r.HasTeams)
            {
                r.Score = r.LocalTeam == 1 ? pose.TeamScore1 : pose.TeamScore0;
                r.RivalScore = r.LocalTeam == 1 ? pose.TeamScore0 : pose.TeamScore1;
            }
            else
            {
                r.Score = pose.Score;
                r.RivalScore = pose.LeaderScore;
            }
            r.Opponents = 1;
            r.Placement = new HudCoreMotion.Place(pose.Placement > 0 ? pose.Placement : 1,
                pose.PlacementTied || r.Score == r.RivalScore);
            r.RivalPlacement = RivalPlaceFor(r.Score, r.RivalScore, r.Placement, 1);

            r.IsRange = pose.IsRange;
            r.MatchEnabled = !pose.IsRange;
            r.MatchOver = (byte)pose.Result != (byte)HudPoseResult.None;
            r.ClockSeconds = pose.ClockSeconds;
            r.ClockShown = HudCoreMotion.ClockShown(pose.ClockSeconds);
            r.Clock = HudCoreMotion.Clock(pose.ClockSeconds, pose.IsRange);
            return r;
        }

        /// <summary>Rival placement derived from local placement and the two scores.</summary>
        public static HudCoreMotion.Place RivalPlaceFor(int mine, int rival,
                                                        HudCoreMotion.Place yours,
                                                        int othersAtRival = 1)
        {
            if (rival > mine) return new HudCoreMotion.Place(1, othersAtRival > 1);
            if (rival == mine) return new HudCoreMotion.Place(yours.Rank, true);
            return new HudCoreMotion.Place(yours.Rank + 1, othersAtRival > 1);
        }
    }

    /// <summary>
    /// Produces a <see cref="HudReadout"/> from the running sim, assembled from the sim
    /// and the wall clock, once per frame for every presenter.
    /// </summary>
    public sealed class HudReader
    {
        /// <summary>Per-frame memo — the runner and the frame it was built on.</summary>
        private static GameRunner _frameRunner;

        /// <summary>The sim and body the watch and label memo belong to.</summary>
        private Solrivio.Sim.Sim _sim;
        private int _bodyId = int.MinValue;
        private HudCoreMotion.RegenWatch _regen;
        private int _sightGun = int.MinValue;
        private int _sightKit = int.MinValue;
        private int _sightEpoch = int.MinValue;
        private GameConfig _sightCfg;
        private bool _sightOwn;
        private bool _sightLocked;
        private SightKind _sight;

        /// <summary>Label memo — a handful of (weapon, kit, sight) per match.</summary>
        private const int LabelSlots = 4;
        private readonly WeaponId[] _labelId = new WeaponId[LabelSlots];
        private readonly int[] _labelMask = new int[LabelSlots];
        private readonly SightKind[] _labelSight = new SightKind[LabelSlots];
        private readonly string[] _label = new string[LabelSlots];
        private int _labelNext;

        /// <summary>
        /// The settled local readout for this frame, produced once no matter how many
        /// presenters ask.
        /// </summary>
        public static bool Frame(out HudReadout r)
        {
            GameRunner runner = GameRunner.Instance;
            int frame = UnityEngine.Application.isPlaying ? UnityEngine.Time.frameCount : int.MinValue;
            if (frame != int.MinValue && frame == _frame && ReferenceEquals(runner, _frameRunner))
            {
                r = _frameReadout;
                return r.Valid;
            }
            Shared.Fill(runner, ref _frameReadout);
            _frame = frame;
            _frameRunner = runner;
            r = _frameReadout;
            return r.Valid;
        }

        /// <summary>
        /// Fill <paramref name="r"/> from the running match.  False (readout empty) when
        /// there is no local player to read.
        /// </summary>
        public bool Fill(GameRunner runner, ref HudReadout r)
        {
            if (runner == null || runner.Sim == null || runner.LocalPlayer == null
                || runner.Config == null)
            {
                r = HudReadout.Empty;
                return false;
            }
            Solrivio.Sim.Sim sim = runner.Sim;
            bool matchOver = (sim.MatchEnabled && sim.Match.Ended)
                             || NetSession.MatchOverReason.Length > 0;
            Fill(sim, runner.Config, runner.LocalPlayer, true, runner.IsRange, matchOver,
                FrameClock.Now, ref r);
            return true;
        }

        /// <summary>
        /// The test seam: fill from a bare sim and combatant.  <paramref name="own"/> is
        /// false for a rival body.
        /// </summary>
        public void Fill(Solrivio.Sim.Sim sim, GameConfig cfg, CombatantState body, bool own,
                         bool isRange, bool matchOver, float now, ref HudReadout r)
        {
            if (sim == null || cfg == null || body == null)
            {
                r = HudReadout.Empty;
                return;
            }
            if (!ReferenceEquals(sim, _sim) || body.Id != _bodyId)
            {
                _sim = sim;
                _bodyId = body.Id;
                _regen.Reset();
            }

            float t = sim.Time;
            r.Valid = true;
            r.BodyId = body.Id;
            r.Alive = body.Alive;
            r.Present = body.Present;
            r.SimTime = t;
            r.Now = now;

            ReadVitals(cfg, body, t, now, ref r);
            ReadGun(sim, cfg, body, own, t, ref r);
            ReadEquipment(sim, cfg, body, t, ref r);
            ReadScore(sim, cfg, body, isRange, matchOver, ref r);
        }

        // =====================================================================
        //                        health, spawn protection
        // =====================================================================

        private void ReadVitals(GameConfig cfg, CombatantState body, float t, float now,
                                ref HudReadout r)
        {
            r.Health = body.Health;
            r.HealthShown = body.Health > 0f ? UnityEngine.Mathf.CeilToInt(body.Health) : 0;
            r.MaxHealth = cfg.MaxHealth > 0f ? cfg.MaxHealth : 100f;
            r.RegenOn = cfg.RegenEnabled;
            r.RegenDelay = cfg.RegenDelay;
            r.RegenRate = HudCoreMotion.RegenRate(r.MaxHealth, cfg.RegenTime);
            r.Regenerating = _regen.Observe(body.Health, body.Alive, r.MaxHealth, now)
                             && cfg.RegenEnabled;
            r.LastDropTime = _regen.LastDropTime;

            float protectLeft = Damage.SpawnProtectionLeft(cfg, body, t);
            r.ProtectedLeft = protectLeft;
            r.ProtectedFor = protectLeft > 0f ? protectLeft * cfg.SpawnProtection : 0f;
            r.ProtectedUntil = protectLeft > 0f ? body.LastSpawnTime + cfg.SpawnProtection : -1f;
            r.Hardcore = cfg.HardcoreHud;
        }

        // =====================================================================
        //                              gun, sight, phase
        // =====================================================================

        private void ReadGun(Solrivio.Sim.Sim sim, GameConfig cfg, CombatantState body,
                             bool own, float t, ref HudReadout r)
        {
            int slot = body.CurrentSlot;
            r.Slot = slot;
            int gun = slot >= 0 && slot < body.Loadout.Length ? body.Loadout[slot] : -1;
            bool hasGun = gun >= 0 && cfg.Weapons != null && gun < cfg.Weapons.Length
                          && cfg.Weapons[gun] != null;

            // This body's weapon class, not the config slot, picks the ammo readout — the
            // knife carries no rounds and no reload, whatever else sits in the slot.
            WeaponDef def = hasGun ? body.Def(cfg, slot) : null;
            r.WeaponIndex = hasGun ? gun : -1;
            r.Weapon = def != null ? def.Id : WeaponId.Knife;
            r.Kit = hasGun ? body.Kit(cfg, slot) : 0;
            r.IsKnife = def == null || def.Mode == FireMode.Melee;

            WeaponState cur = slot >= 0 && slot < body.Weapons.Length ? body.Weapons[slot] : null;
            r.Mag = cur != null && !r.IsKnife ? cur.Rounds : 0;
            r.Reserve = cur != null && !r.IsKnife ? cur.Reserve : 0;
            r.MagSize = def != null && !r.IsKnife ? def.MagSize : 0;
            r.ChambersRound = def != null && def.ChambersRound;

            r.FireInterval = HudCoreMotion.FireInterval(def);
            r.LastShotTime = body.LastShotTime;

            r.Sight = hasGun ? SightFor(cfg, body, slot, gun, own) : SightKind.Irons;
            r.SightLabel = LabelFor(r.Weapon, hasGun ? r.Kit : -1, r.Sight);

            r.Phase = body.Phase;
            r.PhaseEnd = body.PhaseEndTime;
            r.Reloading = body.Phase == WeaponPhase.Reloading && def != null;
            if (r.Reloading)
            {
                r.ReloadStage = body.ReloadStage;
                r.ReloadEnd = body.PhaseEndTime;
                r.ReloadStageSeconds = ReloadTimeline.Duration(def, body);
                r.ReloadFrac = UnityEngine.Mathf.Clamp01(1f - ReloadTimeline.BarFill(def, body, t));
            }
            else
            {
                r.ReloadStage = ReloadStage.None;
                r.ReloadEnd = HudReadout.Off;
                r.ReloadStageSeconds = 0f;
                r.ReloadFrac = HudReadout.Off;
            }

            r.Swapping = body.Phase == WeaponPhase.SwappingOut || body.Phase == WeaponPhase.SwappingIn;
            r.SwapEnd = r.Swapping ? body.PhaseEndTime : HudReadout.Off;
            r.SwapOutFrac = HudReadout.Off;
            r.SwapFrac = HudReadout.Off;
            if (r.Swapping && def != null)
            {
                bool outbound = body.Phase == WeaponPhase.SwappingOut;
                float total = outbound ? def.SwapOut : def.SwapIn;
                float frac = total > 0f
                    ? UnityEngine.Mathf.Clamp01(1f - (body.PhaseEndTime - t) / total)
                    : 1f;
                if (outbound) r.SwapOutFrac = frac; else r.SwapFrac = frac;
            }

            r.LowAmmo = LowAmmoRules.LevelFor(r.Mag, r.MagSize, r.Reserve,
                                              r.IsKnife, r.Reloading, body.Alive);
        }

        // =====================================================================
        //                          grenades + streak tray
        // =====================================================================

        private static void ReadEquipment(Solrivio.Sim.Sim sim, GameConfig cfg,
                                          CombatantState body, float t, ref HudReadout r)
        {
            r.Frags = body.Lethals;
            r.Flashes = body.Tacticals;
            r.Cooking = body.CookStart >= 0f && body.Alive;
            if (r.Cooking)
            {
                float fuse = cfg.FragFuse > 0.01f ? cfg.FragFuse : 0.01f;
                float held = t - body.CookStart;
                r.CookFrac = UnityEngine.Mathf.Clamp01(held / fuse);
                float left = fuse - held;
                r.CookLeft = left > 0f ? left : 0f;
            }
            else
            {
                r.CookFrac = HudReadout.Off;
                r.CookLeft = 0f;
            }

            r.StreaksOn = StreakTray.Visible(sim, body);
            r.LifeKills = body.LifeKills;
            r.StreakPipsTotal = StreakTray.PipCount(cfg);
            r.Uav = StreakTray.StateOf(sim, body, StreakKind.Uav, out r.UavFrac);
            r.Mortar = StreakTray.StateOf(sim, body, StreakKind.Mortar, out r.MortarFrac);
            r.Airstrike = StreakTray.StateOf(sim, body, StreakKind.Airstrike, out r.AirstrikeFrac);
        }

        // =====================================================================
        //                       score, placement, clock
        // =====================================================================

        private static void ReadScore(Solrivio.Sim.Sim sim, GameConfig cfg, CombatantState body,
                                      bool isRange, bool matchOver, ref HudReadout r)
        {
            ModeRules rules = ModeRules.For(sim.Match.Mode);
            r.Mode = sim.Match.Mode;
            r.Rules = rules;
            r.HasTeams = rules.HasTeams;
            r.UsesTags = rules.UsesTags;
            r.Limit = rules.ScoreLimit(cfg);
            r.TeamScore0 = sim.Match.TeamKills[0];
            r.TeamScore1 = sim.Match.TeamKills[1];
            r.IsRange = isRange;
            r.MatchEnabled = sim.MatchEnabled;
            r.MatchOver = matchOver;

            if (rules.HasTeams)
            {
                int mine = body.Team == 1 ? 1 : 0;
                r.LocalTeam = body.Team == 0 || body.Team == 1 ? body.Team : -1;
                r.Score = sim.Match.TeamKills[mine];
                r.RivalScore = sim.Match.TeamKills[1 - mine];
                r.Opponents = 1;
                r.Placement = r.Score > r.RivalScore
                    ? new HudCoreMotion.Place(1, false)
                    : r.Score < r.RivalScore
                        ? new HudCoreMotion.Place(2, false)
                        : new HudCoreMotion.Place(1, true);
                r.RivalPlacement = HudReadout.RivalPlaceFor(r.Score, r.RivalScore, r.Placement);
            }
            else
            {
                int mineKills = body.Kills;
                int ahead = 0, tied = 0, leaderKills = 0, leaders = 0;
                int others = 0;
                System.Collections.Generic.List<CombatantState> all = sim.Combatants;
                for (int i = 0; i < all.Count; i++)
                {
                    CombatantState other = all[i];
                    if (other == null || !other.Present || other == body || other.Id == body.Id)
                        continue;
                    others++;
                    if (other.Kills > mineKills) ahead++;
                    else if (other.Kills == mineKills) tied++;
                    if (leaders == 0 || other.Kills > leaderKills)
                    {
                        leaderKills = other.Kills;
                        leaders = 1;
                    }
                    else if (other.Kills == leaderKills)
                    {
                        leaders++;
                    }
                }
                r.LocalTeam = -1;
                r.Score = mineKills;
                r.RivalScore = leaderKills;
                r.Opponents = others;
                r.Placement = HudCoreMotion.Placement(mineKills, ahead, tied);
                r.RivalPlacement = HudReadout.RivalPlaceFor(mineKills, leaderKills, r.Placement, leaders);
            }

            r.ClockSeconds = MatchRules.TimeRemaining(sim);
            r.ClockShown = HudCoreMotion.ClockShown(r.ClockSeconds);
            r.Clock = HudCoreMotion.Clock(r.ClockSeconds, isRange || !sim.MatchEnabled);
        }

        // =====================================================================
        //                        derived memos (sight, label)
        // =====================================================================

        /// <summary>Sight fitted to a gun, memoised on its config, kit and preferences.</summary>
        private SightKind SightFor(GameConfig cfg, CombatantState body, int slot, int gun, bool own)
        {
            int kit = slot >= 0 && slot < body.Attach.Length ? body.Attach[slot] : -1;
            int epoch = SightPrefs.Epoch;
            bool locked = cfg.AttachmentsLocked;
            if (ReferenceEquals(cfg, _sightCfg) && gun == _sightGun && kit == _sightKit
                && epoch == _sightEpoch && own == _sightOwn && locked == _sightLocked)
                return _sight;
            _sightCfg = cfg;
            _sightGun = gun;
            _sightKit = kit;
            _sightEpoch = epoch;
            _sightOwn = own;
            _sightLocked = locked;
            _sight = SightLook.For(cfg, body, slot, own);
            return _sight;
        }

        /// <summary>Label for a gun with its kit and sight, memoised.</summary>
        private string LabelFor(WeaponId id, int mask, SightKind sight)
        {
            for (int i = 0; i < LabelSlots; i++)
            {
                if (_label[i] != null && _labelId[i] == id && _labelMask[i] == mask
                    && _labelSight[i] == sight)
                    return _label[i];
            }
            int slot = _labelNext;
            _labelNext = (_labelNext + 1) % LabelSlots;
            _labelId[slot] = id;
            _labelMask[slot] = mask;
            _labelSight[slot] = sight;
            _label[slot] = HudReadout.LabelFor(id, mask, sight);
            return _label[slot];
        }

        private static int _frame = int.MinValue;

        /// <summary>This frame's settled local readout, assembled once.</summary>
        private static HudReadout _frameReadout = HudReadout.Empty;

        /// <summary>The producer instance every presenter draws from.</summary>
        public static HudReader Shared { get; private set; } = new HudReader();

        /// <summary>One-time wiring: a fresh producer instance for the new process.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Shared = new HudReader();
            _frame = int.MinValue;
            _frameRunner = null;
            _frameReadout = HudReadout.Empty;
        }
    }
}
