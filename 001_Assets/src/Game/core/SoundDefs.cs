/*
 * Holds a static catalog of SoundDef rows and the lookups that turn game events into rows. A
 * SoundId selects its row purely by position in All, so the array order must follow the enum's
 * numeric values. Of, BusOf and LinearGain all go through that positional lookup. LinearGain adds
 * the row's bus level from BusDb to the row's own dB and converts the sum to a linear factor with
 * Db. The resolvers map a weapon, weapon kind, reload cue or surface to a SoundId, and every
 * switch ends in a default arm, so any input yields some id.
 */
using System;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    // The sound catalog: one row per SoundId, plus the resolvers that pick a row
    // for a weapon, reload step or surface.
    //
    // Row columns: logicalId | path | bus | gain | loop | streamed
    //
    // `path`       — Resources-relative under game/Resources/Audio/.
    // `bus`        — the SoundBus the row plays on.
    // `gain`       — dB added on top of the bus, per-sound mastering lives here.
    // `loop`       — ambience beds and other looping rows.
    // `streamed`   — the clip is streamed rather than decompressed on load.
    public static class SoundDefs
    {
        // Variation cap per id.
        public const int MaxVariations = 8;

        // ---- Lookup -------------------------------------------------------------
        // Indexed by (int)SoundId, in declaration order.
        public static readonly SoundDef[] All = new SoundDef[]
        {
            new SoundDef(SoundId.GunRifleClose, "guns/gun_rifle_close", SoundBus.OwnGun,    0f, false, false),
            new SoundDef(SoundId.GunRifleFar,   "guns/gun_rifle_far",   SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunSmgClose,   "guns/gun_smg_close",   SoundBus.OwnGun,    0f, false, false),
            new SoundDef(SoundId.GunSmgFar,     "guns/gun_smg_far",     SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunSniperClose,"guns/gun_sniper_close",SoundBus.OwnGun,    0f, false, false),
            new SoundDef(SoundId.GunSniperFar,  "guns/gun_sniper_far",  SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunSniperCrack,"guns/gun_sniper_crack",SoundBus.RemoteGun, 6f, false, false),
            new SoundDef(SoundId.GunShotgunClose,"guns/gun_shotgun_close",SoundBus.OwnGun,  0f, false, false),
            new SoundDef(SoundId.GunShotgunFar, "guns/gun_shotgun_far", SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunPistolClose,"guns/gun_pistol_close",SoundBus.OwnGun,    0f, false, false),
            new SoundDef(SoundId.GunPistolFar,  "guns/gun_pistol_far",  SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.KnifeSwing,    "guns/knife_swing",     SoundBus.OwnGun,  -15f, false, false),
            new SoundDef(SoundId.ActionClack,   "mech/action_clack_synth",SoundBus.OwnGun, -6f, false, true),
            new SoundDef(SoundId.DryFire,       "mech/mech_dryfire",    SoundBus.OwnGun,   -8f, false, false),
            new SoundDef(SoundId.WeaponSwap,    "mech/mech_swap",       SoundBus.OwnGun,  -13f, false, false),
            new SoundDef(SoundId.ImpactConcrete,"impacts/impact_concrete",SoundBus.Impact,  0f, false, false),
            new SoundDef(SoundId.ImpactMetal,   "impacts/impact_metal", SoundBus.Impact,   -8f, false, false),
            new SoundDef(SoundId.ImpactSand,    "impacts/impact_sand",  SoundBus.Impact,    3f, false, false),
            new SoundDef(SoundId.ImpactWood,    "impacts/impact_wood",  SoundBus.Impact,   -1f, false, false),
            new SoundDef(SoundId.ImpactBody,    "impacts/impact_body",  SoundBus.Impact,   -2f, false, false),
            new SoundDef(SoundId.ImpactHead,    "impacts/impact_head",  SoundBus.Impact,    0f, false, false),
            new SoundDef(SoundId.BulletWhiz,    "impacts/bullet_whiz",  SoundBus.Impact,   -7f, false, false),
            new SoundDef(SoundId.StepConcrete,  "foley/step_concrete",  SoundBus.Footstep,  4f, false, false),
            new SoundDef(SoundId.StepMetal,     "foley/step_metal",     SoundBus.Footstep,  0f, false, false),
            new SoundDef(SoundId.StepSand,      "foley/step_sand",      SoundBus.Footstep, -3f, false, false),
            new SoundDef(SoundId.StepWood,      "foley/step_wood",      SoundBus.Footstep,  8f, false, false),
            new SoundDef(SoundId.LandSoft,      "foley/land_soft",      SoundBus.Footstep,  2f, false, false),
            new SoundDef(SoundId.LandHard,      "foley/land_hard",      SoundBus.Footstep,  4f, false, false),
            new SoundDef(SoundId.LadderRung,    "foley/ladder_rung",    SoundBus.Footstep, -2f, false, false),
            new SoundDef(SoundId.NadePin,       "nades/nade_pin",       SoundBus.OwnGun,  -18f, false, false),
            new SoundDef(SoundId.NadeThrow,     "nades/nade_throw",     SoundBus.OwnGun,  -17f, false, false),
            new SoundDef(SoundId.NadeBounceConcrete,"nades/nade_bounce_concrete",SoundBus.Impact,-2f,false,false),
            new SoundDef(SoundId.NadeBounceMetal,"nades/nade_bounce_metal",SoundBus.Impact, 0f, false, false),
            new SoundDef(SoundId.NadeBounceSand,"nades/nade_bounce_sand",SoundBus.Impact, -5f, false, false),
            new SoundDef(SoundId.NadeBounceWood,"nades/nade_bounce_wood",SoundBus.Impact, -2f, false, false),
            new SoundDef(SoundId.FragNear,      "nades/frag_near",      SoundBus.Impact,    7f, false, false),
            new SoundDef(SoundId.FragFar,       "nades/frag_far",       SoundBus.Impact,    6f, false, false),
            new SoundDef(SoundId.FlashPop,      "nades/flash_pop",      SoundBus.Impact,    0f, false, false),
            new SoundDef(SoundId.FlashRing,     "nades/flash_ring",     SoundBus.Ui,       -1f, true, false),
            new SoundDef(SoundId.UiHit,         "ui/ui_hit",            SoundBus.Ui,      -5.5f, false, true),
            new SoundDef(SoundId.UiHeadshot,    "ui/ui_headshot",       SoundBus.Ui,       -7f, false, true),
            new SoundDef(SoundId.UiKill,        "ui/ui_kill",           SoundBus.Ui,      -2.5f, false, true),
            new SoundDef(SoundId.UiDamage,      "ui/ui_damage",         SoundBus.Ui,        -7f, false, true),
            new SoundDef(SoundId.UiClick,       "ui/ui_click",          SoundBus.Ui,       -4f, false, false),
            new SoundDef(SoundId.UiHover,       "ui/ui_hover",          SoundBus.Ui,     -4.5f, false, false),
            new SoundDef(SoundId.UiBack,        "ui/ui_back",           SoundBus.Ui,     -2.5f, false, false),
            new SoundDef(SoundId.AmbWind,       "amb/amb_wind_synth",   SoundBus.Ambience,   0f, true,  false),
            new SoundDef(SoundId.AmbPort,       "amb/amb_port",         SoundBus.Ambience,   0f, true,  false),
            // Per-weapon reports, both perspectives.
            new SoundDef(SoundId.GunAk47Close, "guns/gun_ak47_close", SoundBus.OwnGun,    0f, false, false),
            new SoundDef(SoundId.GunAk47Far,   "guns/gun_ak47_far",   SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunUspClose,  "guns/gun_usp_close",  SoundBus.OwnGun,    0f, false, false),
            new SoundDef(SoundId.GunUspFar,    "guns/gun_usp_far",    SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunDeagleClose,"guns/gun_deagle_close",SoundBus.OwnGun,   0f, false, false),
            new SoundDef(SoundId.GunDeagleFar, "guns/gun_deagle_far", SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunMac10Close,"guns/gun_mac10_close",SoundBus.OwnGun,     0f, false, false),
            new SoundDef(SoundId.GunMac10Far,  "guns/gun_mac10_far",  SoundBus.RemoteGun, 0f, false, false),
            new SoundDef(SoundId.GunMp9Close,  "guns/gun_mp9_close",  SoundBus.OwnGun,     0f, false, false),
            new SoundDef(SoundId.GunMp9Far,    "guns/gun_mp9_far",    SoundBus.RemoteGun, 0f, false, false),
            // Per-weapon reload mechanics, resolved by ReloadPart below.
            new SoundDef(SoundId.MechAk47MagOut, "mech/mech_ak47_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechAk47MagIn, "mech/mech_ak47_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechAk47Action,"mech/mech_ak47_action",SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechAr15MagOut, "mech/mech_ar15_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechAr15MagIn, "mech/mech_ar15_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechAr15Action,"mech/mech_ar15_action",SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechGlockMagOut, "mech/mech_glock_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechGlockMagIn, "mech/mech_glock_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechGlockAction,"mech/mech_glock_action",SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechUspMagOut, "mech/mech_usp_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechUspMagIn, "mech/mech_usp_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechUspAction,"mech/mech_usp_action",SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechDeagleMagOut, "mech/mech_deagle_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechDeagleMagIn, "mech/mech_deagle_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechDeagleAction,"mech/mech_deagle_action",SoundBus.OwnGun,-7f, false, false),
            new SoundDef(SoundId.MechAwpMagOut, "mech/mech_awp_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechAwpMagIn, "mech/mech_awp_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechAwpAction,"mech/mech_awp_action",SoundBus.OwnGun, -6f, false, false),
            new SoundDef(SoundId.MechMp5MagOut, "mech/mech_mp5_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechMp5MagIn, "mech/mech_mp5_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechMp5Action,"mech/mech_mp5_action",SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechMac10MagOut, "mech/mech_mac10_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechMac10MagIn, "mech/mech_mac10_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechMac10Action,"mech/mech_mac10_action",SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechMp9MagOut, "mech/mech_mp9_magout", SoundBus.OwnGun, -8f, false, false),
            new SoundDef(SoundId.MechMp9MagIn, "mech/mech_mp9_magin", SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechMp9Action,"mech/mech_mp9_action",SoundBus.OwnGun, -7f, false, false),
            new SoundDef(SoundId.MechAwpBoltOpen,"mech/mech_awp_boltopen",SoundBus.OwnGun,-6f,false,false),
            new SoundDef(SoundId.MechMp5Lock,  "mech/mech_mp5_lock",  SoundBus.OwnGun,    -7f, false, false),
            new SoundDef(SoundId.MechM870Shell,"mech/mech_m870_shell",SoundBus.OwnGun,    -6f, false, false),
            new SoundDef(SoundId.MechM870Pump, "mech/mech_m870_pump", SoundBus.OwnGun,    -5f, false, false),
            new SoundDef(SoundId.MechAwpBolt, "mech/mech_awp_bolt", SoundBus.OwnGun, -6f, false, false),
            new SoundDef(SoundId.OwnGunThump,   "mech/own_gun_thump_synth", SoundBus.OwnGun,  0f, false, true),
            new SoundDef(SoundId.LowHealthHeartbeat,"ui/low_health_heartbeat_synth",SoundBus.Ui,-14f,true, true),
            new SoundDef(SoundId.UiMultiKill,   "ui/ui_multikill_synth",  SoundBus.Ui,       -4f, false, true),
            new SoundDef(SoundId.UiStreak,      "ui/ui_streak_synth",     SoundBus.Ui,       -3f, false, true),
            new SoundDef(SoundId.UiLeadTaken,   "ui/ui_lead_taken_synth", SoundBus.Ui,       -6f, false, true),
            new SoundDef(SoundId.UiLeadLost,    "ui/ui_lead_lost_synth",  SoundBus.Ui,       -6f, false, true),
            new SoundDef(SoundId.UiAlert,       "ui/ui_alert_synth",      SoundBus.Ui,       -5f, false, true),
            new SoundDef(SoundId.UiCountTick,   "ui/ui_count_tick_synth", SoundBus.Ui,       -6f, false, true),
            new SoundDef(SoundId.UiCountGo,     "ui/ui_count_go_synth",   SoundBus.Ui,       -4f, false, true),
            new SoundDef(SoundId.UiTagConfirm,  "ui/ui_tag_confirm_synth",SoundBus.Ui,       -4f, false, true),
            new SoundDef(SoundId.UiTagDeny,     "ui/ui_tag_deny_synth",   SoundBus.Ui,       -5f, false, true),
            new SoundDef(SoundId.AmbSuburb,     "amb/amb_suburb_synth",  SoundBus.Ambience,    0f, true,  true),
            // Low-ammo and last-round ticks on the local gun.
            new SoundDef(SoundId.UiLowAmmo,     "ui/ui_low_ammo_synth",   SoundBus.Ui,     -11f, false, true),
            new SoundDef(SoundId.UiLastRound,   "ui/ui_last_round_synth", SoundBus.Ui,     -10f, false, true),
            // Streak earned / called.
            new SoundDef(SoundId.UiStreakEarned,"streak/ui_streak_earned_synth",SoundBus.Ui,-4f, false, true),
            new SoundDef(SoundId.UiStreakCalled,"streak/ui_streak_called_synth",SoundBus.Ui,-5f, false, true),
            // UAV streak: commit sweep, per-enemy reveal, minimap ping.
            new SoundDef(SoundId.UavUp, "streak/uav_up_synth", SoundBus.Ui, -5f, false, true),
            new SoundDef(SoundId.UavEnemy, "streak/uav_enemy_synth", SoundBus.Ui, -6f, false, true),
            new SoundDef(SoundId.UavPing, "streak/uav_ping_synth", SoundBus.Ui, -18f, false, true),
            // Airstrikes: inbound call, mortar, jet, bomb.
            new SoundDef(SoundId.StrikeInbound, "streak/strike_inbound_synth", SoundBus.Ui, -5f, false, true),
            new SoundDef(SoundId.MortarWhistle, "streak/mortar_whistle_synth", SoundBus.Impact, 3f, false, true),
            new SoundDef(SoundId.MortarImpact, "streak/mortar_impact_synth", SoundBus.Impact, 7f, false, true),
            new SoundDef(SoundId.JetFlyby, "streak/jet_flyby_synth", SoundBus.Impact, 3f, false, true),
            new SoundDef(SoundId.BombImpact, "streak/bomb_impact_synth", SoundBus.Impact, 5f, false, true),
            new SoundDef(SoundId.AimIn, "foley/aim_in_synth", SoundBus.Footstep, -16f, false, true),
            new SoundDef(SoundId.AimOut, "foley/aim_out_synth", SoundBus.Footstep, -19f, false, true),
            // Shot tails per environment.
            new SoundDef(SoundId.TailYard, "env/tail_yard_synth", SoundBus.OwnGun, 0f, false, true),
            new SoundDef(SoundId.TailOpen, "env/tail_open_synth", SoundBus.OwnGun, 0f, false, true),
            new SoundDef(SoundId.TailStreet, "env/tail_street_synth", SoundBus.OwnGun, 0f, false, true),
            new SoundDef(SoundId.TailRange, "env/tail_range_synth", SoundBus.OwnGun, 0f, false, true),
            // Suppressed reports.
            new SoundDef(SoundId.GunSuppRifle, "guns/gun_supp_rifle_synth", SoundBus.OwnGun, 0f, false, true),
            new SoundDef(SoundId.GunSuppSmg,   "guns/gun_supp_smg_synth",   SoundBus.OwnGun, 0f, false, true),
            new SoundDef(SoundId.GunSuppPistol,"guns/gun_supp_pistol_synth",SoundBus.OwnGun, 0f, false, true),
            new SoundDef(SoundId.OwnGunCrack,   "mech/own_gun_crack_synth", SoundBus.OwnGun,  0f, false, true),
            new SoundDef(SoundId.NadeTick,      "nades/nade_tick_synth",    SoundBus.Ui,     -9f, false, true),
            new SoundDef(SoundId.NadeSpoon,     "nades/nade_spoon_synth",   SoundBus.OwnGun, -19f, false, true),
            new SoundDef(SoundId.LaserToggle,   "mech/laser_toggle_synth",  SoundBus.OwnGun, -18f, false, true),
            new SoundDef(SoundId.SprintStart,   "foley/sprint_start_synth", SoundBus.Footstep, 2f, false, true),
            new SoundDef(SoundId.ReloadRustle,  "mech/reload_rustle_synth", SoundBus.OwnGun, -19f, false, true),
            new SoundDef(SoundId.WeaponPickup,  "mech/weapon_pickup_synth", SoundBus.OwnGun, -10f, false, true),
            new SoundDef(SoundId.AmmoPickup,    "mech/ammo_pickup_synth",   SoundBus.OwnGun, -12f, false, true),
            new SoundDef(SoundId.StreakDenied,  "streak/streak_denied_synth", SoundBus.Ui,   -6f, false, true),
            new SoundDef(SoundId.RangeTimerStart,"ui/range_timer_start_synth",SoundBus.Ui,  -16f, false, true),
            new SoundDef(SoundId.RangeTimerStop, "ui/range_timer_stop_synth", SoundBus.Ui,  -15f, false, true),
            new SoundDef(SoundId.RangeCheckpoint,"ui/range_checkpoint_synth", SoundBus.Ui,   -8f, false, true),
            new SoundDef(SoundId.RangeTargetDown,"ui/range_target_down_synth",SoundBus.Ui,  -13f, false, true),
            new SoundDef(SoundId.AttachClick, "ui/attach_click_synth", SoundBus.Ui, -6f, false, true),
            new SoundDef(SoundId.UiNotch,       "ui/ui_notch_synth",      SoundBus.Ui,     -19f, false, true),
            new SoundDef(SoundId.UiTab,         "ui/ui_tab_synth",        SoundBus.Ui,     -18f, false, true),
            // Menu, lobby, match-result, killcam and progression UI cues.
            new SoundDef(SoundId.UiPageIn,       "ui/ui_page_in_synth",       SoundBus.Ui,       -29.5f,false,true),
            new SoundDef(SoundId.UiToggleOn,   "ui/ui_toggle_on_synth",   SoundBus.Ui,         -21.5f, false, true),
            new SoundDef(SoundId.UiToggleOff,  "ui/ui_toggle_off_synth",  SoundBus.Ui,         -21f,   false, true),
            new SoundDef(SoundId.UiConfirmTail,"ui/ui_confirm_tail_synth",SoundBus.Ui,         -23f,   false, true),
            new SoundDef(SoundId.UiDenied,     "ui/ui_denied_synth",      SoundBus.Ui,         -23.5f,   false, true),
            new SoundDef(SoundId.UiReady,      "ui/ui_ready_synth",       SoundBus.Ui,         -18f,false, true),
            new SoundDef(SoundId.UiLobbyJoin,  "ui/ui_lobby_join_synth",  SoundBus.Ui,         -22f,false, true),
            new SoundDef(SoundId.UiLobbyLeave, "ui/ui_lobby_leave_synth", SoundBus.Ui,         -24f,   false, true),
            new SoundDef(SoundId.UiMatchStart, "ui/ui_match_start_synth", SoundBus.Ui,         -15f, false, true),
            new SoundDef(SoundId.UiXpTick,     "ui/ui_xp_tick_synth",     SoundBus.Ui,         -22f,false, true),
            new SoundDef(SoundId.UiLevelUp,    "ui/ui_level_up_synth",    SoundBus.Ui,         -14.5f, false, true),
            new SoundDef(SoundId.UiRankUp,     "ui/ui_rank_up_synth",     SoundBus.Ui,         -14.5f, false, true),
            new SoundDef(SoundId.UiClack,      "ui/ui_clack_synth",       SoundBus.Ui,  -13.5f, false, true),
            new SoundDef(SoundId.UiSlam,       "ui/ui_slam_synth",        SoundBus.Ui,      -12f,   false, true),
            new SoundDef(SoundId.UiMedal,      "ui/ui_medal_synth",       SoundBus.Ui,         -13.5f, false, true),
            new SoundDef(SoundId.UiMedalRare,  "ui/ui_medal_rare_synth",  SoundBus.Ui,         -15f,   false, true),
            new SoundDef(SoundId.UiMatchWin,   "ui/ui_match_win_synth",   SoundBus.Ui,         -17f, false, true),
            new SoundDef(SoundId.UiMatchLose,  "ui/ui_match_lose_synth",  SoundBus.Ui,         -20.5f,   false, true),
            new SoundDef(SoundId.UiMatchDraw,  "ui/ui_match_draw_synth",  SoundBus.Ui,         -20.5f,   false, true),
            new SoundDef(SoundId.UiKillcamIn,  "ui/ui_killcam_in_synth",  SoundBus.Ui,         -23f,   false, true),
            new SoundDef(SoundId.UiKillcamKill,"ui/ui_killcam_kill_synth",SoundBus.Ui,        -17.5f,  false, true),
            new SoundDef(SoundId.UiAccolade,   "ui/ui_accolade_synth",    SoundBus.Ui,         -21.5f,   false, true),
        };

        // Per-bus dB, indexed by (int)SoundBus.
        public static readonly float[] BusDb = new float[] { 0f, -6f, -10f, -14f, -8f, -30f };

        /// <summary>
        /// Count is the number of rows in All, so the ids Of accepts run from 0 to Count - 1. A
        /// SoundId added without a row appended at its matching position lands at or past Count,
        /// where Of quietly returns the first row instead of failing. A row inserted anywhere other
        /// than its enum position shifts every later id onto its neighbour's row, which moves each
        /// of those ids to the wrong clip, bus and gain.
        /// </summary>
        public static int Count => All.Length;

        // Out-of-range ids fall back to the first row.
        public static SoundDef Of(SoundId id)
        {
            // The enum value is used directly as the array index. Nothing here compares the row's
            // stored id with the requested one, so the order of rows in All is the only link
            // between an id and its clip.
            int index = (int)id;
            // Negative values and values at or past All.Length return All[0], the GunRifleClose
            // row, rather than throwing. For example, an id cast from -1, or one equal to Count,
            // both come back as that row, so a bad id plays the rifle report with its OwnGun bus
            // and 0 dB gain.
            if (index < 0 || index >= All.Length) return All[0];
            // An in-range id returns the row at that position. For example, id value 6 gives the
            // seventh row, GunSniperCrack, provided the enum values follow the table order.
            return All[index];
        }

        /// <summary>
        /// Reads only the Bus column of the row Of returns, so it inherits Of's fallback: an
        /// out-of-range id reports the first row's bus, OwnGun, rather than raising an error.
        /// </summary>
        public static SoundBus BusOf(SoundId id) => Of(id).Bus;

        // Linear gain for a row: bus dB + per-sound dB.
        public static float LinearGain(SoundId id)
        {
            // The row is fetched once through Of, so an out-of-range id is given the first row's
            // bus and gain here as well, not silence.
            var d = Of(id);
            // Bus and row levels add in dB before conversion, which equals multiplying their two
            // linear factors. For example, a row at +6 dB on a bus whose BusDb entry is -6 dB sums
            // to 0 dB and returns 1.0. A row at -7 dB on a bus at -10 dB sums to -17 dB and
            // returns about 0.141. The bus value cast to int must be a valid BusDb index, 0
            // through 5 for the six entries, or the array access throws IndexOutOfRangeException.
            return Db(BusDb[(int)d.Bus] + d.GainDb);
        }

        /// <summary>
        /// Converts decibels to a linear amplitude factor as 10 raised to db/20. So 0 dB gives 1,
        /// -6 dB about 0.501 and -20 dB 0.1. Positive values give factors above 1; +6 dB, for
        /// example, gives about 1.995, so a loud row on a quiet bus can still exceed unity.
        /// </summary>
        public static float Db(float db)
        {
            // At or below -80 dB the result is forced to exactly 0, rather than the 0.0001 the
            // formula would give at -80. Very low summed levels therefore become true silence.
            // When called from LinearGain, the cutoff applies to the summed bus and row level, not
            // to either part alone.
            if (db <= -80f) return 0f;
            // Mathf.Pow works in float with db/20 as the exponent. For example, -40 dB gives 10^-2
            // = 0.01. A value just above the cutoff, such as -79 dB, still returns about 0.000112
            // rather than zero.
            return Mathf.Pow(10f, db / 20f);
        }

        // ---- Gun-report resolution ----------------------------------------------
        // Weapons with their own report resolve directly; the rest fall back to
        // their weapon kind.
        public static SoundId GunClose(WeaponId id) => id switch
        {
            WeaponId.Ak47  => SoundId.GunAk47Close,
            WeaponId.Usp   => SoundId.GunUspClose,
            WeaponId.DesertEagle=> SoundId.GunDeagleClose,
            WeaponId.Mac10 => SoundId.GunMac10Close,
            WeaponId.Mp9   => SoundId.GunMp9Close,
            _ => GunClose(WeaponDefs.KindOf(id)),
        };

        /// <summary>
        /// Mirrors the close-report WeaponId resolver for the distant perspective. The same five
        /// weapons get their own Far row, and every other WeaponId is mapped to its kind through
        /// WeaponDefs.KindOf and then to GunFar(WeaponKind). Both switches list the same weapons,
        /// so any weapon with its own close report also has its own far one. ReloadPart, by
        /// contrast, matches on WeaponId with no kind fallback, so a weapon missing from its switch
        /// gets ActionClack for every cue. Only its Awp and Mp5 arms give ActionOpen a different
        /// row from Action. The Shotgun arm maps ShellInsert but sends MagOut and MagIn to
        /// ActionClack.
        /// </summary>
        public static SoundId GunFar(WeaponId id) => id switch
        {
            WeaponId.Ak47  => SoundId.GunAk47Far,
            WeaponId.Usp   => SoundId.GunUspFar,
            WeaponId.DesertEagle=> SoundId.GunDeagleFar,
            WeaponId.Mac10 => SoundId.GunMac10Far,
            WeaponId.Mp9   => SoundId.GunMp9Far,
            _ => GunFar(WeaponDefs.KindOf(id)),
        };

        /// <summary>
        /// Reached from the WeaponId overload for any weapon without its own report. Only Smg,
        /// Sniper, Shotgun and Pistol have explicit arms, and every other kind value falls to
        /// GunRifleClose. For example, a weapon whose KindOf is Smg yields GunSmgClose, while an
        /// unlisted kind yields the rifle report.
        /// </summary>
        public static SoundId GunClose(WeaponKind kind) => kind switch
        {
            WeaponKind.Smg     => SoundId.GunSmgClose,
            WeaponKind.Sniper  => SoundId.GunSniperClose,
            WeaponKind.Shotgun => SoundId.GunShotgunClose,
            WeaponKind.Pistol  => SoundId.GunPistolClose,
            _                  => SoundId.GunRifleClose,
        };

        /// <summary>
        /// The far-perspective counterpart of the kind switch above, with the same four arms and
        /// the same rifle default. GunSniperCrack is never returned by either kind resolver or by
        /// the WeaponId overloads, so that row is only played when its id is requested directly.
        /// </summary>
        public static SoundId GunFar(WeaponKind kind) => kind switch
        {
            WeaponKind.Smg     => SoundId.GunSmgFar,
            WeaponKind.Sniper  => SoundId.GunSniperFar,
            WeaponKind.Shotgun => SoundId.GunShotgunFar,
            WeaponKind.Pistol  => SoundId.GunPistolFar,
            _                  => SoundId.GunRifleFar,
        };

        // Per-weapon reload mechanics: `gun` is the weapon's own WeaponId (not its
        // kind), `cue` is the frame's ReloadCue. Anything without a dedicated row
        // resolves to the generic ActionClack.
        public static SoundId ReloadPart(WeaponId gun, Solrivio.Sim.ReloadCue cue) =>
            gun switch
            {
                WeaponId.Ak47 => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechAk47MagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechAk47MagIn,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechAk47Action,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Ar15 => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechAr15MagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechAr15MagIn,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechAr15Action,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Glock => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechGlockMagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechGlockMagIn,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechGlockAction,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Usp => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechUspMagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechUspMagIn,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechUspAction,
                    _ => SoundId.ActionClack,
                },
                WeaponId.DesertEagle => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechDeagleMagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechDeagleMagIn,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechDeagleAction,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Awp => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechAwpMagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechAwpMagIn,
                    Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechAwpBoltOpen,
                    Solrivio.Sim.ReloadCue.Action => SoundId.MechAwpAction,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Mp5 => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechMp5MagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechMp5MagIn,
                    Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechMp5Lock,
                    Solrivio.Sim.ReloadCue.Action => SoundId.MechMp5Action,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Mac10 => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechMac10MagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechMac10MagIn,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechMac10Action,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Mp9 => cue switch
                {
                    Solrivio.Sim.ReloadCue.MagOut => SoundId.MechMp9MagOut,
                    Solrivio.Sim.ReloadCue.MagIn => SoundId.MechMp9MagIn,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen => SoundId.MechMp9Action,
                    _ => SoundId.ActionClack,
                },
                WeaponId.Shotgun => cue switch
                {
                    // Per-shell insert, then the pump.
                    Solrivio.Sim.ReloadCue.ShellInsert => SoundId.MechM870Shell,
                    Solrivio.Sim.ReloadCue.Action or Solrivio.Sim.ReloadCue.ActionOpen
                        => SoundId.MechM870Pump,
                    _ => SoundId.ActionClack,
                },
                _ => SoundId.ActionClack,
            };

        // ---- Foley / impact family resolution -----------------------------------
        public static SoundId Impact(SurfaceKind surface) => surface switch
        {
            SurfaceKind.Metal => SoundId.ImpactMetal,
            SurfaceKind.Sand  => SoundId.ImpactSand,
            SurfaceKind.Wood  => SoundId.ImpactWood,
            SurfaceKind.Body  => SoundId.ImpactBody,
            _                 => SoundId.ImpactConcrete,
        };

        /// <summary>
        /// A footstep resolver with the same surface arms as Impact except Body. A Body surface,
        /// like any unlisted surface, resolves to StepConcrete. For example, Sand gives StepSand
        /// and Body gives StepConcrete. Impact, by contrast, has its own Body arm and never returns
        /// ImpactHead, which must be requested by id.
        /// </summary>
        public static SoundId Step(SurfaceKind surface) => surface switch
        {
            SurfaceKind.Metal => SoundId.StepMetal,
            SurfaceKind.Sand  => SoundId.StepSand,
            SurfaceKind.Wood  => SoundId.StepWood,
            _                 => SoundId.StepConcrete,
        };

        /// <summary>
        /// The grenade-bounce resolver follows the same pattern as Step: Metal, Sand and Wood get
        /// their own rows, and Body or any other surface falls to NadeBounceConcrete. All three
        /// surface resolvers default to their concrete row, so an unrecognised surface sounds like
        /// concrete in impacts, steps and bounces alike.
        /// </summary>
        public static SoundId Bounce(SurfaceKind surface) => surface switch
        {
            SurfaceKind.Metal => SoundId.NadeBounceMetal,
            SurfaceKind.Sand  => SoundId.NadeBounceSand,
            SurfaceKind.Wood  => SoundId.NadeBounceWood,
            _                 => SoundId.NadeBounceConcrete,
        };
    }
}
