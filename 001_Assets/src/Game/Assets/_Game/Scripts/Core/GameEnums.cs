/*
 * Enumerations naming the states, kinds, results and identifiers used across the game's UI, audio,
 * weapons, range mode, settings and network status. Where a member sets no value, C# numbers
 * members from zero in declaration order. The first member of each such enum is therefore its
 * default, and the value an unset struct field or new array element holds. Three enums are marked
 * Flags and use power-of-two values meant to be combined. Several are byte-backed, so they take
 * one byte each and can hold only 0 to 255.
 */
using System;

namespace Solrivio.Game
{
    /// <summary>
    /// None is zero and so is the default. The other members follow one value each, up to Busy at
    /// 14.
    /// </summary>
    public enum InspectBlock
    {
        None,
        NoBody,
        NoGun,
        NotOwnView,
        Replaying,
        Disabled,
        Dead,
        Paused,
        NotReady,
        Firing,
        Aimed,
        Sprinting,
        Cooking,
        OnLadder,
        Busy,
    }

    public enum InspectCueKind
    {
        Rustle,
        Action,
        Tap,
        Swing,
        Catch,
    }

    /// <summary>
    /// These are flags over a byte: bits 1, 2 and 4 combine with |. For example, Left | Wheel is 5,
    /// and None at 0 means no bit is set. Test for a member with HasFlag or a bitwise &amp;, since
    /// == fails once bits are combined.
    /// </summary>
    [Flags]
    public enum KeyboardMapMouse : byte
    {
        None = 0,
        Left = 1,
        Right = 2,
        Wheel = 4,
    }

    public enum KickClass
    {
        None,
        Rifle,
        Smg,
        Pistol,
        HandCannon,
        Sniper,
        Shotgun,
    }

    /// <summary>
    /// Backed by byte, so every value fits in one byte. Kill is 0 and the default.
    /// </summary>
    public enum KillCardReason : byte
    {
        Kill,
        Headshot,
        Grenade,
        Streak,
        Assist,
    }

    public enum KillTagPipInk
    {
        Drop,
        Rim,
        Face,
        Bar,
    }

    public enum KillTagPipShape
    {
        None,
        Diamond,
        Square,
    }

    public enum KillTagSlotChange
    {
        None,
        New,
        Gone,
        Replaced,
    }

    public enum KillcamFinish
    {
        None,
        Completed,
        Skipped,
        Diverged,
    }

    /// <summary>
    /// Idle is zero, so a stage that was never assigned reads as Idle. The other members follow in
    /// the order Dip, Replay, Ending, Closing.
    /// </summary>
    public enum KillcamStage
    {
        Idle,
        Dip,
        Replay,
        Ending,
        Closing,
    }

    public enum KillerVitalsBand : byte
    {
        Health,
        Dim,
        Danger,
    }

    /// <summary>
    /// V2 is 0 and Block is 1, so an unset style reads as V2.
    /// </summary>
    public enum KitStyle
    {
        V2,
        Block,
    }

    public enum LowAmmoLevel
    {
        None,
        Low,
        Last,
        Empty,
    }

    /// <summary>
    /// Warming is 0 and Done is 3. A comparison such as phase &gt;= Settling gives the expected
    /// answer only while the members keep this declaration order.
    /// </summary>
    public enum MapLoadPhase
    {
        Warming,
        Activating,
        Settling,
        Done,
    }

    public enum MatchEndTone
    {
        None,
        Win,
        Lose,
        Draw,
        Placement,
    }

    public enum MatchSettingsRole
    {
        SinglePlayer,
        Host,
        Client,
    }

    public enum MatchSettingsTab
    {
        Match,
        Rules,
        Bots,
        Loadout,
    }

    /// <summary>
    /// There are twelve members, Headshot at 0 through AirstrikeKill at 11. Because the values are
    /// implicit, inserting a medal anywhere but the end shifts every later number.
    /// </summary>
    public enum MedalId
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
        CloseCall,
        MortarKill,
        AirstrikeKill,
    }

    public enum MenuFooterSide : byte
    {
        Left,
        Right,
    }

    public enum MotionKick
    {
        None,
        Jump,
        Crouch,
        Stand,
        Mantle,
    }

    public enum NameAsk
    {
        Welcome,
        Prompt,
    }

    public enum NetLoadCoverPhase
    {
        Loading,
        Settling,
        Done,
    }

    /// <summary>
    /// Stale and Resync are separate bits, so both together make 3. None at 0 means neither is set.
    /// </summary>
    [Flags]
    public enum NetStatusReason : byte
    {
        None = 0,
        Stale = 1,
        Resync = 2,
    }

    public enum NetStatusRole : byte
    {
        Offline,
        Host,
        Client,
    }

    public enum OpticStyle
    {
        OpenReflex,
        Tube,
        Holo,
    }

    /// <summary>
    /// Byte-backed, with Normal 0, Warn 1 and Bad 2 rising in declaration order.
    /// </summary>
    public enum PerfTier : byte
    {
        Normal,
        Warn,
        Bad,
    }

    public enum ProfileSource
    {
        None,
        Fresh,
        Saved,
        Backup,
        Migrated,
        Unreadable,
    }

    public enum RangeChip : byte
    {
        None,
        Delta,
        NewBest,
    }

    public enum RangeDummyRole
    {
        Lane,
        Moving,
        Optics,
        Bunker,
        Booth,
    }

    public enum RangeRoundResult
    {
        None,
        Won,
        Lost,
        TimedOut,
    }

    public enum RangeRoundState
    {
        Idle,
        Live,
        Ended,
    }

    public enum RangeTimerPhase : byte
    {
        Armed,
        Running,
        Finished,
    }

    public enum RangeTrackSpeed
    {
        Run,
        Sprint,
        Crouch,
        Jiggle,
        Off,
    }

    public enum RevealPart
    {
        Page,
        Header,
        Board,
        Sheet,
        Bar,
        Row,
        Placement,
        Chip,
        ChipWords,
        Card,
        Mvp,
        Title,
    }

    public enum ScoreBlockKind : byte
    {
        FreeForAll,
        Teams,
        Range,
    }

    public enum ScoreTickerResult : byte
    {
        Ignored,
        Started,
        Continued,
    }

    public enum ServerCommandKind
    {
        None,
        Kick,
        Next,
        Restart,
        Stop,
    }

    public enum ServerHoldAction
    {
        None,
        Hold,
        Release,
    }

    public enum SettingKind
    {
        Slider,
        Choice,
        Toggle,
    }

    /// <summary>
    /// All is 7, the sum of Desktop 1, Web 2 and Handheld 4, so it equals Desktop | Web | Handheld.
    /// A value of 3 covers Desktop and Web only. A new bit at 8 would not be covered by All until
    /// All is raised to 15.
    /// </summary>
    [Flags]
    public enum SettingPlatforms
    {
        None = 0,
        Desktop = 1,
        Web = 2,
        Handheld = 4,
        All = 7,
    }

    public enum SettingsPreviewKind
    {
        None,
        Crosshair,
        Reticle,
        Fov,
        Sensitivity,
        AdsSensitivity,
        Preset,
        Keyboard,
    }

    public enum SettingsTab
    {
        General,
        Video,
        Audio,
        Controls,
    }

    public enum SightAction
    {
        Still,
        Kick,
        Reload,
        Land,
        Raise,
    }

    public enum SightKind : byte
    {
        Irons,
        RedDot,
        Holo,
        Scope2_5,
    }

    public enum SightTarget
    {
        None,
        Wall,
        Enemy,
        Glint,
        SideBeam,
        BodyGunClose,
        Sky,
    }

    public enum SoundBus
    {
        OwnGun,
        RemoteGun,
        Impact,
        Footstep,
        Ui,
        Ambience,
    }

    /// <summary>
    /// There are 161 members numbered implicitly, GunRifleClose at 0 through UiAccolade at 160.
    /// Members are not grouped by kind; for example, GunAk47Close follows AmbPort. Adding a sound
    /// at the end keeps every existing number, while inserting one anywhere else renumbers
    /// everything after it.
    /// </summary>
    public enum SoundId
    {
        GunRifleClose,
        GunRifleFar,
        GunSmgClose,
        GunSmgFar,
        GunSniperClose,
        GunSniperFar,
        GunSniperCrack,
        GunShotgunClose,
        GunShotgunFar,
        GunPistolClose,
        GunPistolFar,
        KnifeSwing,
        ActionClack,
        DryFire,
        WeaponSwap,
        ImpactConcrete,
        ImpactMetal,
        ImpactSand,
        ImpactWood,
        ImpactBody,
        ImpactHead,
        BulletWhiz,
        StepConcrete,
        StepMetal,
        StepSand,
        StepWood,
        LandSoft,
        LandHard,
        LadderRung,
        NadePin,
        NadeThrow,
        NadeBounceConcrete,
        NadeBounceMetal,
        NadeBounceSand,
        NadeBounceWood,
        FragNear,
        FragFar,
        FlashPop,
        FlashRing,
        UiHit,
        UiHeadshot,
        UiKill,
        UiDamage,
        UiClick,
        UiHover,
        UiBack,
        AmbWind,
        AmbPort,
        GunAk47Close,
        GunAk47Far,
        GunUspClose,
        GunUspFar,
        GunDeagleClose,
        GunDeagleFar,
        GunMac10Close,
        GunMac10Far,
        GunMp9Close,
        GunMp9Far,
        MechAk47MagOut,
        MechAk47MagIn,
        MechAk47Action,
        MechAr15MagOut,
        MechAr15MagIn,
        MechAr15Action,
        MechGlockMagOut,
        MechGlockMagIn,
        MechGlockAction,
        MechUspMagOut,
        MechUspMagIn,
        MechUspAction,
        MechDeagleMagOut,
        MechDeagleMagIn,
        MechDeagleAction,
        MechAwpMagOut,
        MechAwpMagIn,
        MechAwpAction,
        MechMp5MagOut,
        MechMp5MagIn,
        MechMp5Action,
        MechMac10MagOut,
        MechMac10MagIn,
        MechMac10Action,
        MechMp9MagOut,
        MechMp9MagIn,
        MechMp9Action,
        MechAwpBoltOpen,
        MechMp5Lock,
        MechM870Shell,
        MechM870Pump,
        MechAwpBolt,
        OwnGunThump,
        LowHealthHeartbeat,
        UiMultiKill,
        UiStreak,
        UiLeadTaken,
        UiLeadLost,
        UiAlert,
        UiCountTick,
        UiCountGo,
        UiTagConfirm,
        UiTagDeny,
        AmbSuburb,
        UiLowAmmo,
        UiLastRound,
        UiStreakEarned,
        UiStreakCalled,
        UavUp,
        UavEnemy,
        UavPing,
        StrikeInbound,
        MortarWhistle,
        MortarImpact,
        JetFlyby,
        BombImpact,
        AimIn,
        AimOut,
        TailYard,
        TailOpen,
        TailStreet,
        TailRange,
        GunSuppRifle,
        GunSuppSmg,
        GunSuppPistol,
        OwnGunCrack,
        NadeTick,
        NadeSpoon,
        LaserToggle,
        SprintStart,
        ReloadRustle,
        WeaponPickup,
        AmmoPickup,
        StreakDenied,
        RangeTimerStart,
        RangeTimerStop,
        RangeCheckpoint,
        RangeTargetDown,
        AttachClick,
        UiNotch,
        UiTab,
        UiPageIn,
        UiToggleOn,
        UiToggleOff,
        UiConfirmTail,
        UiDenied,
        UiReady,
        UiLobbyJoin,
        UiLobbyLeave,
        UiMatchStart,
        UiXpTick,
        UiLevelUp,
        UiRankUp,
        UiClack,
        UiSlam,
        UiMedal,
        UiMedalRare,
        UiMatchWin,
        UiMatchLose,
        UiMatchDraw,
        UiKillcamIn,
        UiKillcamKill,
        UiAccolade,
    }

    public enum SparkStat
    {
        KillDeath,
        Kills,
        Results,
        Accuracy,
    }

    public enum StatBarPart : byte
    {
        Empty,
        Fill,
        Gain,
        Loss,
    }

    public enum StreakTileState : byte
    {
        Locked,
        Held,
        Ready,
        Active,
    }

    public enum SurfaceKind
    {
        Concrete,
        Metal,
        Sand,
        Wood,
        Body,
    }

    public enum TabletCancel
    {
        None,
        Shot,
        Aim,
        Phase,
        Grenade,
    }

    /// <summary>
    /// FriendFoe is zero, so it is the mode an unset value holds.
    /// </summary>
    public enum TeamColourMode
    {
        FriendFoe,
        ByTeam,
    }

    public enum TouchAction
    {
        None,
        Fire,
        Ads,
        Jump,
        Reload,
        Crouch,
        Sprint,
        Lethal,
        Tactical,
        Interact,
        SwapWeapon,
        Scoreboard,
        Pause,
        Stick,
        Look,
    }

    /// <summary>
    /// None at zero is the default, so a back request that was never resolved reads as None.
    /// </summary>
    public enum UiBackResult
    {
        None,
        Modal,
        InputField,
        Page,
        Popped,
    }

    public enum UiButtonStyle
    {
        Primary,
        Secondary,
        Ghost,
        Danger,
        Tab,
        Tile,
        Segment,
    }

    public enum UiButtonVisual
    {
        Normal,
        Hover,
        Pressed,
        Focus,
        Disabled,
    }

    /// <summary>
    /// UiCue numbers its members separately from SoundId. A cue such as Medal has no numeric tie to
    /// SoundId.UiMedal, and the two enums can be reordered independently.
    /// </summary>
    public enum UiCue
    {
        Hover,
        FocusMove,
        Click,
        Confirm,
        Back,
        Denied,
        TabSwitch,
        ToggleOn,
        ToggleOff,
        StepPrev,
        StepNext,
        SliderDetent,
        PageEnter,
        ModalOpen,
        ModalClose,
        Toast,
        TickerTick,
        TickerLand,
        BarFill,
        XpTick,
        CountdownTick,
        MatchResultWin,
        MatchResultLose,
        MatchResultDraw,
        KillcamIn,
        KillcamKill,
        LevelUp,
        RankUp,
        Accolade,
        Mvp,
        Stamp,
        Slam,
        Medal,
        MedalRare,
        LobbyJoin,
        LobbyLeave,
        Ready,
        MatchStart,
        RebindStart,
        RebindBound,
        RebindConflict,
        RebindRefused,
        RowReset,
        JoinConnected,
        JoinFailed,
        IntroStart,
    }

    /// <summary>
    /// Linear is zero, so an unset ease is linear. Step and Sine sit between OutBack and InOutQuad
    /// rather than beside the other curves of the same shape.
    /// </summary>
    public enum UiEase
    {
        Linear,
        InQuad,
        OutQuad,
        InCubic,
        OutCubic,
        InOutCubic,
        OutQuart,
        OutQuint,
        OutBack,
        Step,
        Sine,
        InOutQuad,
    }

    public enum UiGhostGlyph
    {
        None,
        Back,
        Onward,
    }

    public enum UiLadderReference
    {
        Click,
        OwnRifle,
    }

    public enum UiScaleRule
    {
        MatchHeight,
        Expand,
    }

    public enum UiStrokeKind
    {
        Line,
        Dot,
    }

    public enum UiTweenKind
    {
        Scale,
        Alpha,
        Move,
        Color,
        Fill,
    }

    public enum WeaponAnimClass
    {
        Rifle,
        Smg,
        Pistol,
        LongGun,
        Knife,
    }

    public enum WeaponAnimLayer
    {
        None,
        FireStroke,
        Draw,
        Inspect,
        Flourish,
        Carry,
        Knife,
        GrenadeParts,
        Tablet,
    }

    /// <summary>
    /// Full is zero and so the default. The declaration order runs Full, Reduced, Minimal.
    /// </summary>
    public enum WeaponMotionMode
    {
        Full,
        Reduced,
        Minimal,
    }

    public enum WelcomeExit
    {
        None,
        Play,
        Range,
        Keep,
    }
}
