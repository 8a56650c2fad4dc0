using System;
using System.Numerics;
using System.Text;

namespace Solrivio.Sim
{
    /// <summary>What a gun needs on paper to kill a full-health body at one distance and part.</summary>
    public struct RangePaper
    {
        /// <summary>The distance is past the gun's range: no hit lands.</summary>
        public bool OutOfRange;
        /// <summary>Hits (pellets for a shotgun) to kill.</summary>
        public int Hits;
        /// <summary>Trigger pulls to kill, every pellet landing.</summary>
        public int Pulls;
        /// <summary>A multi-pellet gun: the pulls are the best case.</summary>
        public bool BestCase;
        /// <summary>Time from the first pull to the killing one at the gun's rate.</summary>
        public float Seconds;
    }

    /// <summary>One measured kill on a range dummy: the hits the shooter landed from full health to the kill.</summary>
    public struct RangeKill
    {
        /// <summary>The kill was measured from full health with only the shooter's hits.</summary>
        public bool Clean;
        public int Hits;
        public int PullsThatHit;
        /// <summary>From the first hit to the kill.</summary>
        public float Seconds;
        /// <summary>The killing hit's distance and part.</summary>
        public float Distance;
        public BodyPart Part;
        /// <summary>The gun's index in the config and its kit (-1 unknown).</summary>
        public int Weapon;
        public int Kit;
        /// <summary>Each hit in order: part and distance.</summary>
        public BodyPart[] HitParts;
        public float[] HitDistances;
    }

    /// <summary>A measured kill held against paper.</summary>
    public struct RangePaperCheck
    {
        /// <summary>Paper at the kill's distance and part.</summary>
        public RangePaper Paper;
        /// <summary>The kill's hits landed on more than one part.</summary>
        public bool Mixed;
        /// <summary>The kill's own hits replayed on paper: how many it takes to kill (0: they never kill) and the time.</summary>
        public int ReplayHits;
        public float ReplaySeconds;
        /// <summary>The measured hits match the replay.</summary>
        public bool Agrees;
    }

    /// <summary>The range's paper numbers: damage per hit, hits and time to kill, and the check of a measured kill.</summary>
    public static class RangeScore
    {
        /// <summary>Damage one hit (one pellet) deals at this distance and part; zero past the gun's range.</summary>
        public static float DamagePerHit(WeaponDef def, GameConfig cfg, float distance, BodyPart part)
        {
            if (def == null || cfg == null || distance > def.Range) return 0f;
            float d = part == BodyPart.Head && def.HeadIgnoresFalloff ? def.DamageNear : def.DamageAt(distance);
            return d * cfg.BodyPartMultiplier(part, def);
        }

        public static RangePaper Paper(WeaponDef def, GameConfig cfg, float distance, BodyPart part)
        {
            var p = new RangePaper();
            float hit = DamagePerHit(def, cfg, distance, part);
            if (!(hit > 0f)) { p.OutOfRange = true; return p; }
            p.Hits = HitsFor(cfg.MaxHealth, hit);
            p.BestCase = def.Pellets > 1;
            p.Pulls = PullsFor(def, p.Hits);
            p.Seconds = (p.Pulls - 1) * def.SecondsPerShot;
            return p;
        }

        static int HitsFor(float health, float hit)
        {
            int n = (int)MathF.Ceiling(health / hit - 1e-4f);
            return n < 1 ? 1 : n;
        }

        static int PullsFor(WeaponDef def, int hits)
        {
            int pellets = def.Pellets > 1 ? def.Pellets : 1;
            return (hits + pellets - 1) / pellets;
        }

        public static float HitDistance(Vector3 eye, Vector3 point) => Vector3.Distance(eye, point);

        /// <summary>The gun the kill was made with, its kit folded in; the held gun when the kill names none.</summary>
        public static WeaponDef KillDef(GameConfig cfg, RangeKill kill, WeaponDef held)
        {
            if (cfg == null || cfg.Weapons == null || kill.Weapon < 0 || kill.Weapon >= cfg.Weapons.Length
                || cfg.Weapons[kill.Weapon] == null)
                return held;
            return cfg.Effective(kill.Weapon, kill.Kit);
        }

        public static RangePaperCheck Check(WeaponDef def, GameConfig cfg, RangeKill kill)
        {
            var c = new RangePaperCheck();
            if (def == null || cfg == null) return c;
            c.Paper = Paper(def, cfg, kill.Distance, kill.Part);
            int n = kill.HitParts != null ? kill.HitParts.Length : 0;
            float health = cfg.MaxHealth;
            for (int i = 0; i < n; i++)
            {
                if (kill.HitParts[i] != kill.HitParts[0]) c.Mixed = true;
                if (c.ReplayHits > 0) continue;
                health -= DamagePerHit(def, cfg, kill.HitDistances[i], kill.HitParts[i]);
                if (health <= 1e-3f) c.ReplayHits = i + 1;
            }
            if (c.ReplayHits > 0) c.ReplaySeconds = (PullsFor(def, c.ReplayHits) - 1) * def.SecondsPerShot;
            c.Agrees = c.ReplayHits == kill.Hits;
            return c;
        }

        public static string PartLabel(BodyPart part) => part switch
        {
            BodyPart.Head => "HEAD",
            BodyPart.UpperTorso => "CHEST",
            BodyPart.LowerTorso => "STOMACH",
            BodyPart.Arm => "ARM",
            _ => "LEG",
        };

        /// <summary>The kill's hits by part, head first: "2 HEAD + 3 CHEST".</summary>
        public static string MixLabel(RangeKill kill)
        {
            var counts = new int[5];
            if (kill.HitParts != null)
                for (int i = 0; i < kill.HitParts.Length; i++) counts[(int)kill.HitParts[i]]++;
            var sb = new StringBuilder();
            for (int p = 0; p < counts.Length; p++)
            {
                if (counts[p] == 0) continue;
                if (sb.Length > 0) sb.Append(" + ");
                sb.Append(counts[p]).Append(' ').Append(PartLabel((BodyPart)p));
            }
            return sb.ToString();
        }
    }
}
