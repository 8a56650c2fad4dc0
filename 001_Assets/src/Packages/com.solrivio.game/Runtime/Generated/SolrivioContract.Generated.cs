/*
 * Declares the game package's shared vocabulary: enums that name states, kinds and choices, plain
 * structs of public fields that carry layout, HUD and match values, two static classes, and a
 * navigation interface for bots. Nothing here runs logic beyond field initializers, and the only
 * mutable shared state is HudBloodBlocks.Enabled. Enums without explicit numbers count up from
 * zero in declaration order, so inserting or reordering a member shifts the value of every later
 * member. Any code or saved data that holds the numbers would then read a different member.
 */
#pragma warning disable
using System;
namespace Solrivio.Game
{
    /// <summary>
    /// With no None member, default(AccoladeId) is Longshot (0), so a zeroed field cannot be told
    /// apart from a real Longshot.
    /// </summary>
    public enum AccoladeId
    {
        Longshot,
        Sharpshooter,
        Flashy,
        Headhunter,
        OnARoll,
        Grenadier,
        Wingman
    }

    /// <summary>
    /// Backed by a byte, so values fit 0 to 255. None is 0, which makes it the default for an unset
    /// field.
    /// </summary>
    public enum AimCue : byte
    {
        None,
        AimIn,
        AimOut
    }

    public struct AmbienceDuckState
    {
        public float DuckDb;
    }

    public enum AnimShotLeadIn
    {
        None,
        EmptyMagazine,
        Sprint,
        Cook
    }

    public enum AnimShotTime
    {
        Clip,
        SwapInShare,
        StrokePeak,
        FlourishPeak,
        Code
    }

    /// <summary>
    /// A plain struct of public fields: assigning it copies every field, so changing a copy leaves
    /// the source untouched.
    /// </summary>
    public struct BannerFit
    {
        public string Words;
        public int Columns;
        public int CellPixels;
        public int NaturalCellPixels;
        public float FitScale;
        public float WordWidth;
        public float InkWidth;
        public float PopInkWidth;
        public float PlateWidth;
        public float PixelsPerUnit;
        public bool Shortened;
    }

    /// <summary>
    /// Byte-backed like AimCue. None is 0, so a default BannerTier means no banner tier, and Quiet
    /// and Warning follow T3 as 4 and 5.
    /// </summary>
    public enum BannerTier : byte
    {
        None,
        T1,
        T2,
        T3,
        Quiet,
        Warning
    }

    public enum BindRefusal
    {
        None,
        UnknownAction,
        FixedAction,
        NotAKey,
        FixedKey,
        SystemKey,
        BrowserReserved
    }

    /// <summary>
    /// BlockIcon numbers do not match BlockMedal numbers for shared names. Headshot is 7 here and 0
    /// in BlockMedal, and Longshot is 29 here and 1 there, so casting one enum to the other by
    /// number picks the wrong member.
    /// </summary>
    public enum BlockIcon
    {
        Lock,
        Warning,
        Info,
        Gear,
        Person,
        Team,
        Skull,
        Headshot,
        Grenade,
        Flash,
        Knife,
        Target,
        Clock,
        Ping1,
        Ping2,
        Ping3,
        Crown,
        Star,
        Medal,
        ArrowUp,
        ArrowDown,
        Speaker,
        Check,
        Cross,
        Uav,
        Mortar,
        Airstrike,
        ChevronLeft,
        ChevronRight,
        Longshot,
        PointBlank,
        Revenge,
        Buzzkill,
        FirstBlood,
        Afterlife,
        CloseCall
    }

    public struct BlockKeycapLayout
    {
        public float Width;
        public float Height;
        public float LabelSize;
        public float LabelWidth;
        public float PadX;
        public float Lip;
        public float Depth;
        public float Lift;
    }

    public enum BlockKeycapSize : byte
    {
        Hud,
        Menu,
        Strip
    }

    /// <summary>
    /// Ten members, 0 to 9. Convert from BlockIcon by name, not by cast.
    /// </summary>
    public enum BlockMedal
    {
        Headshot,
        Longshot,
        PointBlank,
        Melee,
        Fragged,
        Revenge,
        Buzzkill,
        FirstBlood,
        Afterlife,
        CloseCall
    }

    /// <summary>
    /// Byte-backed, five members numbered 0 to 4 in declaration order.
    /// </summary>
    public enum BlockPart : byte
    {
        SideBottom,
        SideRight,
        Face,
        Seam,
        Lip
    }

    /// <summary>
    /// Sixteen members numbered 0 to 15 with no gaps, so a value can index an array of length 16.
    /// </summary>
    public enum BodyCube
    {
        Hips,
        Chest,
        Head,
        Visor,
        UpperArmL,
        ForearmL,
        HandL,
        UpperArmR,
        ForearmR,
        HandR,
        ThighL,
        ShinL,
        FootL,
        ThighR,
        ShinR,
        FootR
    }

    public enum BodyGunPart
    {
        None,
        Optic,
        LaserModule
    }

    /// <summary>
    /// Twelve members numbered 0 to 11, WeaponAnchor last at 11.
    /// </summary>
    public enum BodyJoint
    {
        Pelvis,
        Spine,
        Neck,
        ShoulderL,
        ElbowL,
        ShoulderR,
        ElbowR,
        HipL,
        KneeL,
        HipR,
        KneeR,
        WeaponAnchor
    }

    public enum BodyTint
    {
        Team,
        Skin,
        Dark,
        Gunmetal
    }

    [Flags]
    public enum BotMoveOwner
    {
        Idle,
        Link,
        Ladder,
        FragDanger,
        StrikeDanger,
        Cover,
        Engage,
        Roam
    }

    public enum BotState
    {
        Roam,
        Engage,
        Hunt,
        Reload
    }

    public enum CalloutKind
    {
        None,
        LeadLost,
        TookLead,
        OneMinuteLeft,
        OneKillLeft,
        DoubleKill,
        TripleKill,
        MultiKill,
        StreakReadyUav,
        StreakReadyMortar,
        StreakReadyAirstrike,
        Streak5,
        Streak10,
        Streak15,
        StreakCalledUav,
        StreakCalledMortar,
        StreakCalledAirstrike,
        EnemyUav,
        EnemyMortar,
        EnemyAirstrike
    }

    public struct ClassKit
    {
        public int Primary;
        public int Secondary;
        public int Melee;
        public int Lethals;
        public int Tacticals;
    }

    public enum ColourVisionMode
    {
        Standard,
        RedGreen
    }

    public struct CreditsRow
    {
        public string Kind;
        public string Name;
        public string Licence;
        public string What;
    }

    public enum CrosshairStyle
    {
        Dynamic,
        Static,
        Dot,
        Off
    }

    /// <summary>
    /// A default instance has Started false and LastCue 0, so it reads as never started.
    /// </summary>
    public struct DamageCueState
    {
        public bool Started;
        public double LastCue;
    }

    public enum DamageEffectsMode
    {
        Full,
        Reduced
    }

    /// <summary>
    /// Fields start at zero or false, so a fresh DamageNumber is inactive with Target 0, which is
    /// also a valid first index.
    /// </summary>
    public struct DamageNumber
    {
        public bool Active;
        public int Target;
        public int Tick;
        public float Born;
        public float Damage;
        public bool Head;
        public bool Killed;
        public UnityEngine.Vector3 World;
        public float JitterX;
        public int Level;
        public int Serial;
        public bool Dirty;
        /// <summary>
        /// Unlike the rest of this struct, PointSum and PointCount are internal and can be read
        /// only inside this assembly.
        /// </summary>
        internal UnityEngine.Vector3 PointSum;
        internal int PointCount;
    }

    public struct DamageWedgeState
    {
        public float Relative;
        public float Rotation;
        public float Radius;
        public float Alpha;
        public float Degrees;
        public float Age;
    }

    public enum DeployCardPhase : byte
    {
        Waiting,
        Showing,
        Leaving,
        Gone
    }

    /// <summary>
    /// Every field is public and mutable, and Fits defaults to false until code sets it.
    /// </summary>
    public struct DeployCardPlan
    {
        public bool Full;
        public float Width;
        public float Height;
        public float InnerWidth;
        public int Lines;
        public float LineHeight;
        public float Widest;
        public float LabelSize;
        public float GoalHeight;
        public float TitleTop;
        public float GoalTop;
        public float StripTop;
        public float StripHeight;
        public float CtaTop;
        public bool Fits;
    }

    public struct EndResult
    {
        public string Title;
        public bool Yours;
    }

    public enum EnemyNameShow
    {
        Hidden,
        Enemy,
        Teammate
    }

    /// <summary>
    /// Serializable lets Unity's serializer and JsonUtility read and write FilmCursorLeg's public
    /// fields by name, so renaming a field breaks any data saved under the old name.
    /// </summary>
    [Serializable]
    public struct FilmCursorLeg
    {
        public string From;
        public string To;
        public float MoveFrom;
        public float MoveTo;
        public float HoldTo;
    }

    public struct FinalKill
    {
        public int Tick;
        public int Killer;
        public int Victim;
        public int Weapon;
        public int Slot;
        public bool Headshot;
        public bool Confirm;
    }

    /// <summary>
    /// All thirteen flags default to false, so a fresh instance describes a state where none of
    /// these conditions holds.
    /// </summary>
    public struct FirstClickHoldInputs
    {
        public bool Networked;
        public bool Bench;
        public bool NetSmoke;
        public bool Script;
        public bool UiTest;
        public bool OtherUnattended;
        public bool Touch;
        public bool HasPlayer;
        public bool ClockStarted;
        public bool MatchOver;
        public bool TuningOpen;
        public bool MenuShown;
        public bool PointerLocked;
    }

    public enum FlashbangMode
    {
        White,
        Dark
    }

    public enum FlourishBlock
    {
        None,
        NoBody,
        NoGun,
        NotOwnView,
        Replaying,
        Dead,
        Disabled,
        NotReady,
        Firing,
        Aimed,
        Sprinting,
        Cooking,
        OnLadder
    }

    public enum FlourishKeyKind
    {
        Rest,
        Track,
        Reach,
        Synthetic
    }

    public struct FlourishSample
    {
        public UnityEngine.Vector3 Pos;
        public UnityEngine.Vector3 Euler;
        public float Action;
        public UnityEngine.Vector3 HandPos;
        public UnityEngine.Vector3 RightHandPos;
        public UnityEngine.Vector3 ActionEuler;
    }

    public enum FlourishShape
    {
        Rack,
        LockAndClose,
        Release,
        Pump
    }

    public enum GunsmithPick
    {
        Refused,
        Unchanged,
        Fitted,
        Setting
    }

    /// <summary>
    /// Values are powers of two so they combine. LaserToggle | SprintStart is 3, and testing with
    /// (cue &amp; HandlingCue.SprintStart) != 0 finds the sprint bit in that combined value.
    /// </summary>
    [Flags]
    public enum HandlingCue : byte
    {
        None = 0,
        LaserToggle = 1,
        SprintStart = 2
    }

    public enum HealthTag : byte
    {
        None,
        Protected,
        NoRegen
    }

    public struct HitSprayState
    {
        public bool Started;
        public double LastBodyTick;
        public int Consecutive;
    }

    /// <summary>
    /// None comes last, at 6. default(HitmarkerKind) is therefore Shield (0), not None, so unset
    /// fields need an explicit None.
    /// </summary>
    public enum HitmarkerKind
    {
        Shield,
        Flash,
        Body,
        Head,
        Kill,
        HeadKill,
        None
    }

    public enum HitmarkerTint
    {
        Text,
        Accent,
        Danger,
        Shield,
        FlashCue
    }

    public enum HudBlinkKind
    {
        Steady,
        Last,
        Empty,
        Breathe
    }

    /// <summary>
    /// A process-wide toggle rather than per-instance state.
    /// </summary>
    public static class HudBloodBlocks
    {
        /// <summary>
        /// A const is copied into every assembly that references it, so changing it takes effect
        /// there only after those assemblies are rebuilt.
        /// </summary>
        public const bool DefaultEnabled = false;
        /// <summary>
        /// Starts from DefaultEnabled (false). As a static field it holds one value shared by every
        /// reader, so assigning it changes it for all of them.
        /// </summary>
        public static bool Enabled = DefaultEnabled;
    }

    public enum HudBoundsMode
    {
        Full,
        P95,
        P90,
        W16x9
    }

    public struct HudFrame
    {
        public UnityEngine.Vector2 AnchorMin;
        public UnityEngine.Vector2 AnchorMax;
        public UnityEngine.Vector2 SizeDelta;
        public float Scale;
    }

    public enum HudLayer
    {
        Bottom,
        Center,
        Top,
        Overlay,
        Underlay
    }

    /// <summary>
    /// Explicit values rise with gaps: Flash 0, EndScrim 5, Scoreboard 10, then tens up to
    /// ClickToPlay 40. A new entry can take a number between two existing ones without renumbering
    /// the rest.
    /// </summary>
    public enum HudOverlayOrder
    {
        Flash = 0,
        EndScrim = 5,
        Scoreboard = 10,
        Respawn = 20,
        MatchOver = 30,
        ClickToPlay = 40
    }

    public enum HudPiece
    {
        Minimap,
        Health,
        Ammo,
        Crosshair,
        EnemyName,
        AdsSight,
        Hitmarkers,
        DamageDirection,
        KillFeed,
        Score,
        DeathCard,
        Scoreboard,
        TouchButtons
    }

    public enum HudPoseResult : byte
    {
        None,
        Victory,
        Defeat,
        Draw
    }

    /// <summary>
    /// Constant lowercase strings, so callers compare against one spelling. Like any const, these
    /// are copied into referencing code at build time.
    /// </summary>
    public static class HudPreviewKeys
    {
        public const string Ammo = "ammo";
        public const string Health = "health";
        public const string Score = "score";
        public const string Tiles = "tiles";
        public const string Medals = "medals";
        public const string KillCard = "killcard";
        public const string Banner = "banner";
        public const string JoinBanner = "joinbanner";
        public const string Pickup = "pickup";
        public const string Feed = "feed";
        public const string Minimap = "minimap";
        public const string DeathCard = "deathcard";
        public const string EndScreen = "endscreen";
        public const string Damage = "damage";
        public const string Hurt = "hurt";
        public const string RangeTimer = "range";
        public const string Deploy = "deploy";
        public const string Prompt = "prompt";
    }

    public enum HurtEdge
    {
        Top,
        Right,
        Bottom,
        Left
    }

    /// <summary>
    /// Every query follows the Try pattern: it returns false on failure instead of throwing, and a
    /// false result leaves the out value meaningless.
    /// </summary>
    public interface IBotNavigation
    {
        /// <summary>
        /// Code asking for points or paths should check IsReady first.
        /// </summary>
        bool IsReady {  get; }

        bool TryGetRandomPoint(UnityEngine.Vector3 near, float radius, out UnityEngine.Vector3 point);
        /// <summary>
        /// Fills a list the caller supplies instead of returning a new one, so the caller owns it
        /// and can reuse it across calls. Whether old entries are cleared first is left to each
        /// implementation.
        /// </summary>
        bool TryPath(UnityEngine.Vector3 from, UnityEngine.Vector3 to, System.Collections.Generic.List<UnityEngine.Vector3> cornersOut);
        /// <summary>
        /// Finds a point on the navigation surface within maxDistance of position, and returns
        /// false when there is none in range.
        /// </summary>
        bool TrySample(UnityEngine.Vector3 position, float maxDistance, out UnityEngine.Vector3 onMesh);
    }
}
