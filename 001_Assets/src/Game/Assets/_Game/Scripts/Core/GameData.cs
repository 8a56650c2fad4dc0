/*
 * Plain data structs that carry values between game systems: a recoil tuning profile, per-frame
 * animation, killcam and HUD poses, match and medal facts, load and network inputs, and server
 * reports. None has methods or constructors, so each starts from its default value: every number
 * is zero, every bool false, and every string, array and object reference null. Being structs,
 * they are copied field by field on assignment. Any array or class-typed field inside still points
 * at the same object after a copy.
 */
using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Serializable lets Unity store and edit this struct's public fields when it appears as a
    /// field of a serialized object. No other struct here carries the attribute, so none of the
    /// others is serialized that way.
    /// </summary>
    [Serializable]
    public struct KickProfile
    {
        public float Pitch;
        public float Side;
        public float Roll;
        public float RiseSeconds;
        public float ReturnSeconds;
        public float FovPunchDegrees;
        public float BuzzDegrees;
        public float BuzzHz;
        public float ReferenceRecoil;
    }

    public struct KillCardPose
    {
        public bool Visible;
        public float Alpha;
        public float OffsetX;
        public float Flash;
        public float NameInY;
        public float NameInAlpha;
        public float NameOutY;
        public float NameOutAlpha;
        public float RollTravel;
        public bool AtRest;
    }

    public struct KillcamFrame
    {
        public float Black;
        public float BarReach;
        public float BarsAlpha;
        public float Card;
        public float CardOffset;
        public float Hint;
        public float Strike;
        public bool Beat;
    }

    public struct KillcamOverlayContent
    {
        public bool Range;
        public bool KillerIsYou;
        public string Killer;
        /// <summary>
        /// KillerColour is a UnityEngine.Color, whose default has all four channels at zero, alpha
        /// included, so an unset colour is fully transparent.
        /// </summary>
        public Color KillerColour;
        public string Victim;
        public int Slot;
        public int Weapon;
        public bool Headshot;
        public bool Confirm;
    }

    public struct MapLoadInputs
    {
        public bool WarmDone;
        public float WarmProgress;
        public float LoadProgress;
        public bool SceneActive;
        public bool HasRunner;
        public bool ClockStarted;
        public float Dt;
    }

    public struct MatchEndLine
    {
        public string Word;
        public string Sub;
        /// <summary>
        /// Tone defaults to MatchEndTone.None, the zero member of that enum.
        /// </summary>
        public MatchEndTone Tone;
    }

    public struct MatchEndSplashFrame
    {
        public float Scrim;
        public float Band;
        public float BandAlpha;
        public float Rule;
        public float WordStampAge;
        public float WordScale;
        public float WordAlpha;
        public float SubAlpha;
        public float SubOffset;
        public bool Holds;
    }

    public struct MatchRecord
    {
        public string Map;
        public string Mode;
        public int Result;
        public int Kills;
        public int Deaths;
        public int Assists;
        public int Headshots;
        public int BestStreak;
        public float Seconds;
    }

    public struct MatchSummary
    {
        public string Map;
        public string Mode;
        public int Result;
        public float Seconds;
        public long UtcTicks;
        public int ClassIndex;
        public bool Networked;
        public Solrivio.Sim.MatchStats Stats;
        /// <summary>
        /// The three per-class arrays are references. Copying a MatchSummary shares them, so
        /// writing ClassKills[i] through one copy changes what every copy sees. A default summary
        /// has all three null.
        /// </summary>
        public float[] ClassSeconds;
        public int[] ClassKills;
        public int[] ClassDeaths;
        public int Confirms;
        public int Denies;
    }

    public struct MedalKillFacts
    {
        public int Slot;
        public bool Headshot;
        public float FlatMetres;
        public bool TeamKill;
        public bool Suicide;
        public bool IsRange;
        public bool KilledMyKiller;
        public int VictimStreak;
        public bool FirstOfMatch;
        public bool LocalAlive;
        /// <summary>
        /// LocalHealth and LocalMaxHealth are both floats. If a fraction is taken as LocalHealth /
        /// LocalMaxHealth, 25 over 100 gives 0.25. In a default struct both are zero, and 0f / 0f
        /// gives NaN.
        /// </summary>
        public float LocalHealth;
        public float LocalMaxHealth;
    }

    public struct MedalTileState
    {
        public MedalId Medal;
        public int Index;
        public int Tile;
        public float X;
        public float Scale;
        public float Alpha;
        public bool Leaving;
        public bool AtRest;
    }

    /// <summary>
    /// NetLoadCoverInputs repeats HasRunner, ClockStarted and Dt from MapLoadInputs, but has
    /// SceneLive in place of the warm-up and progress fields.
    /// </summary>
    public struct NetLoadCoverInputs
    {
        public bool SceneLive;
        public bool HasRunner;
        public bool ClockStarted;
        public float Dt;
    }

    public struct OffHandRequest
    {
        public float Weight;
        public Vector3 Position;
        public Vector3 Euler;
        /// <summary>
        /// Prop is a UnityEngine Transform, which is a class, so the request points at a live scene
        /// object rather than holding a snapshot of its position or rotation.
        /// </summary>
        public Transform Prop;
    }

    public struct PoseSample
    {
        public Vector3 Pos;
        public Vector3 Euler;
        public float Action;
        public float Mag;
    }

    public struct RangeCue
    {
        public SoundId Id;
        public float Pitch;
        public float Delay;
    }

    public struct RangeDummyHome
    {
        public RangeDummyRole Role;
        public int Index;
        public string Name;
        /// <summary>
        /// Feet uses System.Numerics.Vector3, not the UnityEngine.Vector3 used by OffHandRequest
        /// and PoseSample. Values moving between them need an explicit component-by-component
        /// conversion. The full name avoids a clash with the UnityEngine import at the top.
        /// </summary>
        public System.Numerics.Vector3 Feet;
        public float Yaw;
    }

    public struct RangeRoundEnd
    {
        public RangeRoundResult Result;
        public int PlayerKills;
        public int BotKills;
        public int StartTick;
        public int EndTick;
        public RangeRoundKill LastKill;
        /// <summary>
        /// HasLastKill is the only field that marks whether LastKill was filled in. A default
        /// RangeRoundEnd has it false.
        /// </summary>
        public bool HasLastKill;
    }

    public struct RateGate
    {
        /// <summary>
        /// default(RateGate) has Started false and Last at 0.0. Last is a double, so it keeps more
        /// precision than a float as its value grows large.
        /// </summary>
        public bool Started;
        public double Last;
    }

    public struct ServerBody
    {
        public int Id;
        public int Team;
        public bool IsBot;
        public bool Present;
        public int Score;
    }

    public struct ServerStatusReport
    {
        public string Name;
        public bool Online;
        public int Protocol;
        public int Humans;
        public int Cap;
        public int Bots;
        public string Map;
        public string Mode;
        public int TimeLeft;
        public string NextMap;
        public string NextMode;
        public bool Held;
        /// <summary>
        /// Players and every string field are null in a default report, so Players must be assigned
        /// before its Length or elements are read.
        /// </summary>
        public string[] Players;
        public string Updated;
    }

    public struct StreakCallout
    {
        public CalloutKind Kind;
        public bool AudioOnly;
    }

    public struct StreakCue
    {
        public bool Play;
        public SoundId Id;
        public float ExtraDb;
        public float Pitch;
    }

    public struct StrikeBlastShape
    {
        public bool Plays;
        public bool Flat;
        public float ExtraDb;
        public float Pitch;
        public float CutoffHz;
    }

    public struct TuningHintLayout
    {
        /// <summary>
        /// Cap and Word are UnityEngine Rects, each holding an x, y, width and height.
        /// </summary>
        public Rect Cap;
        public Rect Word;
        public float Depth;
        public float Lip;
        /// <summary>
        /// FontPx is an int while the other sizes are floats, so a float size fed into it needs an
        /// explicit cast or rounding.
        /// </summary>
        public int FontPx;
        public float CapHeightRef;
    }

    public struct ViewmodelMotionInput
    {
        public int Tick;
        public float TickDt;
        public float RightSpeed;
        public float ForwardSpeed;
        public float VerticalSpeed;
        public float FeetY;
        public bool Grounded;
        public bool OnLadder;
        public float SprintWeight;
        public float CrouchBlend;
        public float JumpSpeed;
        public float Ads;
        public float OpticK;
        public float OpticSteady;
        public float BobAmount;
        public float ArcRollDegrees;
    }

    /// <summary>
    /// Bundles about sixty fields into one value: simulation state, the weapon and reload
    /// definitions, event counters with their last times, movement and aim blends, per-class pose
    /// values and a forced-layer override. As a struct it is copied whole on every assignment or
    /// by-value pass, while any class-typed members inside are shared.
    /// </summary>
    public struct WeaponAnimFrame
    {
        public Solrivio.Sim.CombatantState Self;
        public Solrivio.Sim.WeaponDef Weapon;
        public GunModel Gun;
        public Solrivio.Sim.ReloadRecipe Recipe;
        public int GunId;
        public WeaponAnimClass Class;
        public float SimNow;
        public float SimDt;
        public float FrameDt;
        public int SimTick;
        public bool Paused;
        public bool Replaying;
        public float ReplayRate;
        public Solrivio.Sim.WeaponPhase Phase;
        public float PhaseEndTime;
        public int Rounds;
        public int MagSize;
        public bool LastRound;
        public bool ReloadWasEmpty;
        /// <summary>
        /// ShotsThisFrame sits beside the running Shots total. The other event counters (DryFires,
        /// KnifeSwings, KnifeKills, StreakCalls, Respawns and Pickups) each come with a matching
        /// Last...Time field.
        /// </summary>
        public int ShotsThisFrame;
        public int Shots;
        public float LastShotTime;
        public int LastShotTick;
        public int DryFires;
        public float LastDryFireTime;
        public int KnifeSwings;
        public float LastKnifeSwingTime;
        public int KnifeKills;
        public float LastKnifeKillTime;
        public int StreakCalls;
        public Solrivio.Sim.StreakKind LastStreak;
        public float LastStreakTime;
        public int Respawns;
        public float LastRespawnTime;
        public int Pickups;
        public float LastPickupTime;
        public int LastPickupGun;
        public float Ads;
        public float SprintWeight;
        public float BobSteps;
        public float BobAmount;
        public float Lowered;
        public float Melee01;
        public bool Grounded;
        public bool OnLadder;
        public bool Sprinting;
        public bool Crouched;
        public float CookStart;
        public float Cook;
        public float ThrowArc;
        public bool GrenadeReleased;
        public bool OwnView;
        public float Aspect;
        public GunPose TodaySprint;
        public Vector3 TodayDrawPos;
        public Vector3 TodayDrawEuler;
        public Vector3 TodayKnifePos;
        public Vector3 TodayKnifeEuler;
        public float TodayResting;
        public float MotionScale;
        public int Epoch;
        public int GunEpoch;
        /// <summary>
        /// ForceLayer defaults to WeaponAnimLayer.None, the zero member, so a default frame carries
        /// no forced layer. ForceTime is zero alongside it.
        /// </summary>
        public WeaponAnimLayer ForceLayer;
        public float ForceTime;
    }

    public struct XpCountFrame
    {
        public int GainedShown;
        public int Xp;
        public int Level;
        public int TextLevel;
        public float Kept;
        public float Fill;
        public float Progress;
        public int LevelsCrossed;
        public bool Done;
    }
}
