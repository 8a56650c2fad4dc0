using System;
using Solrivio.Game.Net;
using Solrivio.Sim;
using Solrivio.Sim.Net;

namespace Solrivio.Game
{
    // The kit rules the operator has set on the menu: whether attachments are
    // locked and whether killstreaks are on. Saved in Prefs, pushed onto the
    // config a match starts with, and carried to the lobby in LobbyRules.Flags.
    public static class KitRuleChoice
    {
        // One Prefs bool per rule.
        public const string LockedKey = "solrivio.rule.attachlock";
        public const string StreaksKey = "solrivio.rule.streaks";

        // Bit 4 of LobbyRules.Flags: attachments locked.
        public const byte FlagAttachmentsLocked = 1 << 4;

        // Bit 5: killstreaks off (a zero is on).
        public const byte FlagStreaksOff = 1 << 5;

        // Off by default.
        public static bool AttachmentsLocked
        {
            get { return Prefs.GetBool(LockedKey, false); }
            set { Prefs.SetBool(LockedKey, value); Prefs.Save(); }
        }

        // On by default: a fresh install plays with streaks.
        public static bool KillstreaksOn
        {
            get { return Prefs.GetBool(StreaksKey, true); }
            set { Prefs.SetBool(StreaksKey, value); Prefs.Save(); }
        }

        // Pushes the operator's choices onto the config a match starts with.
        public static void ApplyTo(GameConfig cfg)
        {
            if (cfg == null) return;
            cfg.AttachmentsLocked = AttachmentsLocked;
            cfg.KillstreaksEnabled = KillstreaksOn;
        }

        // Writes both rules into the lobby's flags, leaving the other bits
        // alone.
        public static void WriteBits(ref LobbyRules rules, bool attachmentsLocked, bool killstreaksOn)
        {
            int flags = rules.Flags & ~(FlagAttachmentsLocked | FlagStreaksOff);
            if (!killstreaksOn) flags |= FlagStreaksOff;
            if (attachmentsLocked) flags |= FlagAttachmentsLocked;
            rules.Flags = (byte)flags;
        }

        public static bool LockedIn(LobbyRules rules)
        {
            return (rules.Flags & FlagAttachmentsLocked) != 0;
        }

        // A guest reads the lobby's committed rules; the host, or a run with
        // no session, keeps the saved choice.
        public static bool LockedForMenu(bool guest, LobbyRules received, bool saved)
        {
            return guest ? LockedIn(received) : saved;
        }

        public static bool LockedNow()
        {
            NetRole role = NetSession.Role;
            return LockedForMenu(role == NetRole.Client,
                NetSession.LobbyRules, AttachmentsLocked);
        }

        public static bool StreaksOnIn(LobbyRules rules)
        {
            return (rules.Flags & FlagStreaksOff) == 0;
        }
    }
}
