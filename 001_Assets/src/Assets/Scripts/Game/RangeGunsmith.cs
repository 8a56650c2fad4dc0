using System;
using System.Globalization;
using System.Text;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    using Sim = Solrivio.Sim.Sim;

    /// <summary>
    /// The range's gunsmith. It holds the in-zone gate that opens the panel and cycles the held
    /// gun's attachments. It also builds the desk card text for the gun in hand.
    /// </summary>
    public static class RangeGunsmith
    {
        /// <summary>The card's footer prompt.</summary>
        public const string HintLine = "V  OPEN GUNSMITH";

        /// <summary>KIT reads "BARE" when no accessory is fitted; STOCK marks the default build.</summary>
        public const string BareWord = "BARE";

        public const string StockWord = "STOCK";

        /// <summary>The ranges the TTK row quotes, in metres.</summary>
        public static readonly float[] TtkMetres = { 10f, 30f, 50f };

        /// <summary>The part a TTK figure is a TTK for.</summary>
        public const BodyPart TtkPart = BodyPart.UpperTorso;

        /// <summary>Printed where one pull kills.</summary>
        public const string TtkOneShot = "1 SHOT";

        public const string TtkOutOfRange = "-";
        public const string TtkLabel = "TTK";
        public const string TtkBestCaseLabel = "BEST TTK";

        /// <summary>Lines on a full card.</summary>
        public const int CardLineCount = 9;

        // The card would otherwise be a fresh string every frame. The last one built is kept by
        // config, gun, kit, sight and input mode.
        static GameConfig _cardCfg;
        static int _cardGun = -1;
        static int _cardKit = int.MinValue;
        static SightKind _cardSight = SightKind.Irons;
        static int _cardEpoch = int.MinValue;
        static bool _cardTouch;
        static string _cardText;

        /// <summary>How many times the card text has been rebuilt.</summary>
        public static int CardBuilds { get; private set; }

        /// <summary>Drops the cached card so the next read rebuilds it.</summary>
        public static void ForgetCards()
        {
            _cardCfg = null;
            _cardGun = -1;
            _cardKit = int.MinValue;
            //the sight epoch too, so the next read rebuilds
            _cardEpoch = int.MinValue;
            _cardText = null;
        }

        /// <summary>
        /// The card text above the gun an in-zone player holds. It is null where no card should
        /// stand: out of the zone, dead or absent, empty-handed, or a gun with no kit (the rocket
        /// launcher).
        /// </summary>
        public static string CardFor(GameConfig cfg, CombatantState s)
        {
            if (cfg == null || s == null || !s.Alive || !s.Present) return null;
            if (!InZone(s.Position.X, s.Position.Z)) return null;
            if (!HeldGun(cfg, s, out _, out var gi)) return null;

            int kit = s.Kit(cfg, s.CurrentSlot);
            bool touch = TouchCommandSource.WantsTouch();

            //the epoch is one read, not a compare of every sight preference
            int epoch = SightPrefs.Epoch;
            bool sameReadout = _cardText != null && cfg == _cardCfg && gi == _cardGun && kit == _cardKit && touch == _cardTouch;
            if (sameReadout && epoch == _cardEpoch) return _cardText;
            //the sight the card is drawn with
            var sight = SightLook.ForKit(cfg.Weapons[gi].Id, kit, true);
            //same gun and kit; only a changed sight rebuilds the card
            _cardEpoch = epoch;
            if (sameReadout && sight == _cardSight) return _cardText;
            var lines = CardLines(cfg, gi, kit, sight);
            //under touch input the footer prompt is dropped
            if (touch && lines.Length > 0 && lines[lines.Length - 1] == HintLine)
            {
                var trimmed = new string[lines.Length - 1];
                Array.Copy(lines, trimmed, trimmed.Length);
                lines = trimmed;
            }

            _cardText = RangeGunRack.CardText(lines);
            _cardCfg = cfg;
            _cardGun = gi;
            _cardKit = kit;
            _cardSight = sight;
            _cardTouch = touch;
            CardBuilds++;
            return _cardText;
        }

        /// <summary>Inside the gunsmith zone on the range floor.</summary>
        public static bool InZone(float x, float z)
        {
            return x >= -12f && x <= 12f
                && z >= -24f && z <= -12f;
        }

        /// <summary>
        /// Holding a gun that takes attachments: the slot it is in and its index in the
        /// cfg.Weapons list.
        /// </summary>
        public static bool HeldGun(GameConfig cfg, CombatantState s, out int slot, out int weaponIndex)
        {
            slot = -1;
            weaponIndex = -1;
            if (cfg == null || cfg.Weapons == null || s == null) return false;

            slot = s.CurrentSlot;
            if (slot != 0 && slot != 1) return false;
            weaponIndex = s.Loadout[slot];
            if (weaponIndex < 0 || weaponIndex >= cfg.Weapons.Length || cfg.Weapons[weaponIndex] == null) return false;
            if (cfg.Weapons[weaponIndex].Kind == WeaponKind.Knife) return false;
            return AttachmentDefs.AllowMask(cfg.Weapons[weaponIndex].Id) != 0;
        }

        public static bool CanOpen(Sim sim, CombatantState s, out int slot, out int weaponIndex)
        {
            slot = -1;
            weaponIndex = -1;
            if (sim == null || s == null || !s.Alive || !s.Present) return false;
            //not while cooking a throw
            if (s.CookStart >= 0f) return false;
            //a predicting viewer's own sim is about to be replaced with the server's truth
            if (sim.PredictOnlyId >= 0) return false;
            if (!InZone(s.Position.X, s.Position.Z)) return false;
            var c = sim.Config;
            if (c == null || c.AttachmentsLocked) return false;
            return HeldGun(c, s, out slot, out weaponIndex);
        }

        /// <summary>
        /// The gun's kit for the player. This is their saved build, sanitised to what the gun
        /// allows.
        /// </summary>
        public static int SavedKit(GameConfig cfg, int weaponIndex)
        {
            var id = AttachmentDefs.IdAt(cfg, weaponIndex);
            return AttachmentDefs.Sanitise(cfg, weaponIndex, AttachmentPrefs.Get(id));
        }

        /// <summary>
        /// Puts the gun's saved fit on when it has something else fitted, and records the change
        /// in the player's attachment table. Returns false where nothing changed or the sim
        /// refused.
        /// </summary>
        public static bool ApplySaved(Sim sim, CombatantState s, int weaponIndex)
        {
            if (sim == null || s == null || sim.Config == null) return false;
            int slot = SlotOf(s, weaponIndex);
            if (slot < 0) return false;
            int saved = SavedKit(sim.Config, weaponIndex);
            if (s.Kit(sim.Config, slot) == saved) return false;
            if (!sim.SetAttachments(s.Id, slot, saved)) return false;
            RememberKit(s, slot, weaponIndex);
            return true;
        }

        static int SlotOf(CombatantState s, int weaponIndex)
        {
            if (weaponIndex < 0) return -1;
            //prefer the slot in hand
            int cur = s.CurrentSlot;
            if ((cur == 0 || cur == 1) && s.Loadout[cur] == weaponIndex) return cur;
            if (s.Loadout[0] == weaponIndex) return 0;
            if (s.Loadout[1] == weaponIndex) return 1;
            return -1;
        }

        public static GunsmithPanel Open(MenuUi ui, Sim sim, CombatantState s, Action onChanged, Action onClosed)
        {
            if (ui == null || !CanOpen(sim, s, out _, out var gun)) return null;
            ApplySaved(sim, s, gun);
            //every change re-applies the saved fit before the caller hears of it
            Action changed = () =>
            {
                ApplySaved(sim, s, gun);
                if (onChanged != null) onChanged();
            };
            return GunsmithPanel.Open(ui, sim.Config, gun, false, changed, onClosed);
        }

        /// <summary>
        /// The next build after <paramref name="mask"/> for this weapon. It is a Gray-code walk over
        /// the attachments the weapon allows, and it wraps. Bits the weapon does not allow are
        /// ignored.
        /// </summary>
        public static int NextMask(WeaponId id, int mask)
        {
            int allow = AttachmentDefs.AllowMask(id);
            int[] bits = new int[16];
            int n = 0;
            for (int b = 0; b < 4; b++)
                if ((allow & (1 << b)) != 0) bits[n++] = 1 << b;
            if (n == 0) return 0;

            int value = 0;
            for (int i = 0; i < n; i++)
                if ((mask & bits[i]) != 0) value |= 1 << i;

            //position in the Gray walk: the xor of the set bits
            int pos = 0;
            for (int v = value; v != 0; v >>= 1) pos ^= v;
            int nextValue = (pos + 1) & ((1 << n) - 1);
            int nextPos = nextValue ^ (nextValue >> 1);
            int m = 0;
            for (int i = 0; i < n; i++)
                if ((nextPos & (1 << i)) != 0) m |= bits[i];
            return m;
        }

        /// <summary>
        /// Changes the in-zone gun's fit to the next build through the sim's own gate, and records
        /// it in the player's attachment table. Returns false where nothing can change: outside the
        /// zone, empty-handed, or a gun with no kit.
        /// </summary>
        public static bool TryApply(Sim sim, CombatantState s, out int newMask)
        {
            newMask = 0;
            if (sim == null || s == null || !s.Alive || !s.Present) return false;
            if (!InZone(s.Position.X, s.Position.Z)) return false;

            var c = sim.Config;
            if (!HeldGun(c, s, out int slot, out int gi)) return false;

            int mask = s.Kit(c, slot);
            int next = NextMask(c.Weapons[gi].Id, mask);
            if (next == mask) return false;
            if (!sim.SetAttachments(s.Id, slot, next)) return false;

            RememberKit(s, slot, gi);
            newMask = s.Kit(c, slot);
            return true;
        }

        /// <summary>
        /// Keeps one player's stored build for a weapon equal to what the slot fits. The pending
        /// table follows where there is one.
        /// </summary>
        public static void RememberKit(CombatantState s, int slot, int weaponIndex)
        {
            if (s == null || weaponIndex < 0 || weaponIndex >= s.AttachTable.Length) return;
            int mask = s.Attach[slot];
            s.AttachTable[weaponIndex] = mask;
            if (s.HasPendingAttach) s.PendingAttachTable[weaponIndex] = mask;
        }

        /// <summary>
        /// The sight a fit reads as by default. A fit with an allowed optic gets a red dot;
        /// anything else gets irons.
        /// </summary>
        public static SightKind StockSight(WeaponId id, int mask)
        {
            //a gun with no optic fitted reads as irons
            if ((mask & AttachmentDefs.AllowMask(id) & 1) == 0) return SightKind.Irons;
            return SightKind.RedDot;
        }

        /// <summary>
        /// The card's KIT line. It shows the worn sight first, then the fitted accessories, and
        /// STOCK where the fit is the weapon's default.
        /// </summary>
        public static string KitLine(WeaponId id, int mask)
        {
            return KitLine(id, mask, StockSight(id, mask));
        }

        public static string KitLine(WeaponId id, int mask, SightKind sight)
        {
            int allow = AttachmentDefs.AllowMask(id);
            int fit = mask & allow;

            SightKind worn = FittedSight(id, fit, sight);

            var sb = new StringBuilder("KIT  ", 48);
            bool any = false;
            //the fitted sight first, then the accessories:
            //"KIT  X  SUPPRESSOR  GRIP" where X is the sight's word.
            if (worn != SightKind.Irons)          { sb.Append(SightDefs.Word(worn)); any = true; }
            if ((fit & 2) != 0)    { sb.Append(any ? "  " : "").Append("SUPPRESSOR"); any = true; }
            if ((fit & 4) != 0)  { sb.Append(any ? "  " : "").Append("GRIP"); any = true; }
            if ((fit & 8) != 0)    { sb.Append(any ? "  " : "").Append("LASER"); any = true; }
            if (!any) sb.Append(BareWord);
            bool stockSight = worn == SightKind.Irons || worn == SightKind.RedDot;
            if (fit == AttachmentDefs.DefaultMask(id) && stockSight)
                sb.Append("  (").Append(StockWord).Append(')');
            return sb.ToString();
        }

        static SightKind FittedSight(WeaponId id, int allowedMask, SightKind sight)
        {
            if ((allowedMask & 1) == 0) return SightKind.Irons;
            return sight == SightKind.Irons
                ? SightKind.RedDot
                : SightPrefs.Sanitise(id, (byte)sight);
        }

        /// <summary>
        /// The TTK row. It gives the seconds to kill with body shots at each of TtkMetres with
        /// this fit.
        /// </summary>
        public static string TtkLine(WeaponDef effective, GameConfig cfg)
        {
            if (effective == null || cfg == null) return "";
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder(effective.Pellets > 1 ? TtkBestCaseLabel : TtkLabel, 48);
            for (int i = 0; i < TtkMetres.Length; i++)
            {
                float metres = TtkMetres[i];
                sb.Append(i == 0 ? "  " : "   ").Append(RangeGunRack.Number(metres)).Append(" M ");
                var paper = RangeScore.Paper(effective, cfg, metres, TtkPart);
                if (paper.OutOfRange) sb.Append(TtkOutOfRange);
                else if (paper.Pulls <= 1) sb.Append(TtkOneShot);
                else sb.Append(paper.Seconds.ToString("0.00", inv));
            }

            return sb.ToString();
        }

        /// <summary>
        /// The nine lines of the desk card, with the fit's stock sight.
        /// </summary>
        public static string[] CardLines(GameConfig cfg, int weaponIndex, int mask)
        {
            if (cfg == null || cfg.Weapons == null || weaponIndex < 0 || weaponIndex >= cfg.Weapons.Length
                || cfg.Weapons[weaponIndex] == null) return new string[0];
            return CardLines(cfg, weaponIndex, mask, StockSight(cfg.Weapons[weaponIndex].Id, mask));
        }

        /// <summary>
        /// The nine lines of the desk card for a given sight. They cover the gun's rack lines,
        /// class with sight tag, kit, handling and TTK, and end with the gunsmith prompt.
        /// </summary>
        public static string[] CardLines(GameConfig cfg, int weaponIndex, int mask, SightKind sight)
        {
            if (cfg == null || cfg.Weapons == null || weaponIndex < 0 || weaponIndex >= cfg.Weapons.Length
                || cfg.Weapons[weaponIndex] == null) return new string[0];
            var stock = cfg.Weapons[weaponIndex];
            var eff = cfg.Effective(weaponIndex, mask);
            var head = RangeGunRack.CardLines(eff, cfg);

            //class line decorated with the worn sight tag, the same fitted-sight read KitLine uses
            string kindLine = RangeGunRack.KindLabel(eff.Kind);
            string sightTag = RangeGunRack.SightTag(FittedSight(eff.Id, mask & AttachmentDefs.AllowMask(eff.Id), sight));
            if (sightTag.Length > 0) kindLine = kindLine + "   " + sightTag;
            head[1] = kindLine;

            //spray relative to the stock gun
            var inv = CultureInfo.InvariantCulture;
            float stockPitch = GunsmithMath.SprayPitch(stock);
            string spray = stockPitch > 0f ? Percent(GunsmithMath.SprayPitch(eff) / stockPitch) : "100";
            string handling = "ADS " + eff.AdsTime.ToString("0.00", inv) + " S   FALLOFF "
                + RangeGunRack.Number(eff.FalloffStart) + "-" + RangeGunRack.Number(eff.FalloffEnd)
                + " M   SPRAY " + spray + " %";

            var lines = new System.Collections.Generic.List<string>(CardLineCount)
            {
                head[0],
                head[1],  //class with sight tag
                KitLine(eff.Id, mask, sight),
                head[2],
                head[3],
                handling,  //ADS, fall-off, spray
                TtkLine(eff, cfg),  //TTK at 10/30/50 m
                head[4],
                HintLine,
            };
            return lines.ToArray();
        }

        /// <summary>
        /// The card's lines joined into one string.
        /// </summary>
        public static string CardText(GameConfig cfg, int weaponIndex, int mask)
            => RangeGunRack.CardText(CardLines(cfg, weaponIndex, mask));

        /// <summary>Card text with an explicit sight.</summary>
        public static string CardText(GameConfig cfg, int weaponIndex, int mask, SightKind sight)
            => RangeGunRack.CardText(CardLines(cfg, weaponIndex, mask, sight));

        static string Percent(float ratio)
            => ((int)Math.Round(ratio * 100f)).ToString(CultureInfo.InvariantCulture);
    }
}
