using System;
using System.Collections.Generic;
using System.Globalization;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The options of a sight-shot run, from `--sightshots` on the command line or the `?sightshots=` launch key:
    /// the output folder, the picture size, the pose list, the quality tier, the hold and the sight worn.
    /// </summary>
    public sealed class SightShotArgs
    {
        /// <summary>Parse the sight-shot command line, or null when the run is not a sight-shot run.</summary>
        public static SightShotArgs Parse(string[] args)
        {
            if (args == null) return null;
            int at = Array.IndexOf(args, "--sightshots");
            if (at < 0) return null;
            var a = new SightShotArgs();
            if (at + 1 >= args.Length || string.IsNullOrEmpty(args[at + 1])
                || args[at + 1].StartsWith("--", StringComparison.Ordinal)) { a.Error = "--sightshots needs a folder"; return a; }
            a.Dir = args[at + 1];
            for (int i = 0; i < args.Length; i++)
            {
                var next = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--nohud") { a.NoHud = true; continue; }
                if (args[i] == "--res")
                {
                    if (!ParseRes(next, out a.Width, out a.Height)) a.Error = "--res '" + next + "' is not WIDTHxHEIGHT, 1080p, 1440p or 4k";
                    continue;
                }
                if (args[i] == "--sight-poses")
                {
                    a.Poses = ParsePoseList(next);
                    if (a.Poses == null) a.Error = "--sight-poses '" + next + "' is not a list like 3,7-9";
                    continue;
                }
                if (args[i] == "--quality")
                {
                    a.QualityTier = TierIndex(next);
                    if (a.QualityTier < 0) a.Error = "--quality '" + next + "' is not LOW, MEDIUM, HIGH or ULTRA";
                    continue;
                }
                if (args[i] == "--sight-hold")
                {
                    a.Hold = true;
                    if (next != null && !next.StartsWith("--", StringComparison.Ordinal))
                    {
                        float hs;
                        if (!float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out hs) || hs < 0f || hs > 600f)
                            a.Error = "--sight-hold '" + next + "' is not a number of seconds from 0 to 600";
                        else a.HoldSeconds = hs;
                    }
                    continue;
                }
                if (args[i] == "--sight")
                {
                    SightKind k;
                    if (!ParseSight(next, out k)) a.Error = "--sight '" + next + "' is not dot, holo or scope";
                    else { a.Sight = k; a.SightAsked = true; }
                    continue;
                }
            }
            return a;
        }

        /// <summary>The sight a command line or an address names: "dot", "holo" or "scope" (and their other spellings).</summary>
        public static bool ParseSight(string s, out SightKind kind)
        {
            kind = SightKind.RedDot;
            if (string.IsNullOrEmpty(s)) return false;
            switch (s.Trim().ToLowerInvariant())
            {
                case "dot": case "reddot": case "red-dot": kind = SightKind.RedDot; return true;
                case "holo": case "holographic": kind = SightKind.Holo; return true;
                case "2.5": case "2.5x": case "scope": kind = SightKind.Scope2_5; return true;
                default: return false;
            }
        }

        /// <summary>
        /// The same run from an address: `?sightshots=...&pose=3,7-9&hold=2&quality=HIGH&sight=holo`.
        /// </summary>
        public static SightShotArgs FromUrl(string url)
        {
            if (!SightShotRunner.LocalYes(url, "sightshots")) return null;
            // An address run holds by default; `?hold=` sets the held seconds.
            var a = new SightShotArgs { Hold = true };
            string p = Net.LaunchQuery.UrlValue(url, "pose");
            if (!string.IsNullOrEmpty(p))
            {
                a.Poses = ParsePoseList(p);
                if (a.Poses == null) a.Error = "?pose=" + p + " is not a list like 3,7-9";
            }
            string h = Net.LaunchQuery.UrlValue(url, "hold");
            if (!string.IsNullOrEmpty(h))
            {
                float hs;
                if (!float.TryParse(h.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hs) || hs < 0f || hs > 600f)
                    a.Error = "?hold=" + h + " is not a number of seconds from 0 to 600";
                else a.HoldSeconds = hs;
            }
            string qa = Net.LaunchQuery.UrlValue(url, "quality");
            if (!string.IsNullOrEmpty(qa))
            {
                a.QualityTier = TierIndex(qa);
                if (a.QualityTier < 0) a.Error = "?quality=" + qa + " is not LOW, MEDIUM, HIGH or ULTRA";
            }
            string xs = Net.LaunchQuery.UrlValue(url, "sight");
            if (!string.IsNullOrEmpty(xs))
            {
                SightKind k;
                if (!ParseSight(xs, out k)) a.Error = "?sight=" + xs + " is not dot, holo or scope";
                else { a.Sight = k; a.SightAsked = true; }
            }
            return a;
        }

        /// <summary>
        /// The picture size: WIDTHxHEIGHT (320x240 up to 8192x8192), or 1080p, 1440p, 4k/2160p.
        /// </summary>
        public static bool ParseRes(string s, out int width, out int height)
        {
            width = height = 0;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim().ToLowerInvariant();
            if (s == "1080p") { width = 1920; height = 1080; return true; }
            if (s == "1440p") { width = 2560; height = 1440; return true; }
            if (s == "4k" || s == "2160p") { width = 3840; height = 2160; return true; }
            int x = s.IndexOf('x');
            if (x <= 0) return false;
            int w, h;
            if (!int.TryParse(s.Substring(0, x), NumberStyles.Integer, CultureInfo.InvariantCulture, out w)) return false;
            if (!int.TryParse(s.Substring(x + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out h)) return false;
            if (w < 320 || h < 240 || w > 8192 || h > 8192) return false;
            width = w;
            height = h;
            return true;
        }

        /// <summary>"3", "8" and "7-9" join into one set of pose numbers; null anything else.</summary>
        public static HashSet<int> ParsePoseList(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var set = new HashSet<int>();
            string[] parts = s.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.Length == 0) return null;
                int dash = part.IndexOf('-');
                int a, b;
                if (dash < 0)
                {
                    if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out a) || a < 1) return null;
                    set.Add(a);
                }
                else
                {
                    if (!int.TryParse(part.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out a)) return null;
                    if (!int.TryParse(part.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out b)) return null;
                    if (a < 1 || b < a || b - a > 100) return null;
                    for (int n = a; n <= b; n++) set.Add(n);
                }
            }
            return set;
        }

        /// <summary>The tier's index, or -1 for a name that is not one of the four.</summary>
        public static int TierIndex(string s)
        {
            if (string.IsNullOrEmpty(s)) return -1;
            for (int i = 0; i < QualityTiers.Names.Length; i++)
                if (string.Equals(QualityTiers.Names[i], s.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public string Dir;
        /// <summary>0 is the default frame size.</summary>
        public int Width;
        public int Height;
        public bool NoHud;
        public HashSet<int> Poses;
        /// <summary>Hold each pose a moment before the shot.</summary>
        public bool Hold;
        /// <summary>The held seconds, only with <see cref="Hold"/>.</summary>
        public float HoldSeconds;
        /// <summary>The quality tier every pose in the run wears, an index into <c>QualityTiers.Names</c>; -1 leaves the tier as it is.</summary>
        public int QualityTier = -1;
        /// <summary>The sight the run's poses wear; the red dot by default.</summary>
        public SightKind Sight = SightKind.RedDot;
        /// <summary>True when the line named a sight.</summary>
        public bool SightAsked;
        public string Error;

    }

    /// <summary>
    /// One camera pose of a sight-shot run.
    /// </summary>
    public sealed class SightPose
    {
        public int Number;
        public string Name;
        public string Map;
        /// <summary>The place the picture shows.</summary>
        public string Spot;
        public WeaponId Gun;
        /// <summary>Hold out the knife instead of the gun.</summary>
        public bool Knife;
        /// <summary>Aim down the sight before the shot.</summary>
        public bool Ads;
        /// <summary>Laser on.</summary>
        public bool Laser;
        public SightTarget Target;
        /// <summary>Metres to the target.</summary>
        public float Distance;
        public float X;
        public float Z;
        public float Yaw;
        /// <summary>What the held gun does at the shutter.</summary>
        public SightAction Action;
        /// <summary>Run this pose in hardcore.</summary>
        public bool Hardcore;
        public bool HideViewmodel;
        public bool Crouch;
        /// <summary>The part of the body's gun the pose shows.</summary>
        public BodyGunPart GunPart;
        public float BodyTurnToLens;
        public bool AimAtPart;
        public float BodyFlank = -1f;
        /// <summary>The container colour the pose wants; -1 for none.</summary>
        public int WantColor = -1;
        /// <summary>The weapon the target dummy holds.</summary>
        public WeaponId DummyGun = WeaponId.Ar15;
        public float TargetRise = 1f;
        public bool WantSky;
        public bool TwinFrame;
        /// <summary>The optic the held weapon wears.</summary>
        public SightKind Sight = SightKind.RedDot;
        /// <summary>The attachment mask this pose mounts; -1 leaves the default mount.</summary>
        public int Kit = -1;
        /// <summary>The reticle colour index the pose holds.</summary>
        public int Reticle;
        /// <summary>Fractions of the ADS raise at which to hold, in order.</summary>
        public float[] RaiseAt;
        /// <summary>True for the fit catalogue's poses.</summary>
        public bool SightRound;

        public SightPose Clone()
        {
            var c = (SightPose)MemberwiseClone();
            if (RaiseAt != null) c.RaiseAt = (float[])RaiseAt.Clone();
            return c;
        }
    }

    /// <summary>The pose catalogue, by number.</summary>
    public static class SightPoses
    {
        public const string Shipment = "Shipment";
        public const string Rust = "Rust";
        /// <summary>Shipment's north lane.</summary>
        public const float ShipNorthX = -9f;
        public const float ShipNorthZ = 15.5f;
        public const float ShipNorthYaw = 90f;
        /// <summary>Shipment's west-east lane.</summary>
        public const float ShipLongX = -17f;
        public const float ShipLongZ = 8.5f;
        public const float ShipLongYaw = 90f;
        /// <summary>Rust's T yard.</summary>
        public const float RustYardX = 11f;
        public const float RustYardZ = -12f;
        public const float RustYardYaw = 2f;
        /// <summary>Rust's north yard across from the T yard.</summary>
        public const float RustLongX = 10f;
        public const float RustLongZ = 26f;
        public const float RustLongYaw = 166f;
        public const string RustLongSpot = "Rust north yard across the T yard";
        public const float RustYardTableX = 9f;
        public const float RustYardTableZ = -11f;
        public const float RustYardTableYaw = 328f;
        public const float RustPadX = -21f;
        public const float RustPadZ = -0.4f;
        public const float RustPadYaw = 90f;
        public const float RustRedX = 4.5f;
        public const float RustRedZ = 12.5f;
        public const float RustRedYaw = 330f;
        public const int ContainerRed = 2;

        private static SightPose[] Build()
        {
            var list = new List<SightPose>();
            // Pose 1 shoots a twin frame; every other pose runs single frame.
            SightPose twin = Ship(1, "sight-ship-ar-hip-wall", WeaponId.Ar15, false, true, SightTarget.Wall, RustLongX);
            twin.TwinFrame = true;
            list.Add(twin);
            list.Add(Ship(2, "sight-ship-ar-hip-enemy", WeaponId.Ar15, false, true, SightTarget.Enemy, RustLongX));
            list.Add(Ship(3, "sight-ship-ar-ads-10", WeaponId.Ar15, true, true, SightTarget.Enemy, RustLongX));
            list.Add(ShipLong(4, "sight-ship-ar-ads-far", WeaponId.Ar15, true, true, SightTarget.Enemy, -1f));
            list.Add(RustSky(5, "sight-rust-ar-ads-40", WeaponId.Ar15));
            SightPose p6 = RustYard(6, "sight-rust-ar-ads-10", WeaponId.Ar15, true, true, SightTarget.Enemy, RustLongX);
            p6.X = RustPadX;
            p6.Z = RustPadZ;
            p6.Yaw = RustPadYaw;
            p6.Spot = "Rust B pad";
            list.Add(p6);

            WeaponId[] smgs = { WeaponId.Mp5, WeaponId.Mac10, WeaponId.Mp9 };
            for (int i = 0; i < smgs.Length; i++)
                list.Add(Ship(7 + i, "sight-ship-" + Slug(smgs[i]) + "-ads-10", smgs[i], true, true, SightTarget.Enemy, RustLongX));
            for (int i = 0; i < smgs.Length; i++)
                list.Add(RustSky(10 + i, "sight-rust-" + Slug(smgs[i]) + "-ads-40", smgs[i]));
            // Pose 13: a shot kicking the sight mid-aim; 14-18 are the laser poses.
            SightPose p13 = Ship(13, "sight-ship-mp5-kick", WeaponId.Mp5, true, true, SightTarget.Enemy, RustLongX);
            p13.Action = SightAction.Kick;
            list.Add(p13);
            SightPose p14 = RustYard(14, "laser-rust-red-surface", WeaponId.Mp9, false, true, SightTarget.Wall, 15f);
            p14.X = RustRedX;
            p14.Z = RustRedZ;
            p14.Yaw = RustRedYaw;
            p14.Spot = "Rust red north stack";
            p14.WantColor = ContainerRed;
            list.Add(p14);
            list.Add(Ship(15, "laser-ship-glock-enemy", WeaponId.Glock, false, true, SightTarget.Enemy, 8f));
            SightPose p16 = ShipLong(16, "laser-glint", WeaponId.Knife, false, false, SightTarget.Glint, 15f);
            p16.Knife = true;
            list.Add(p16);
            list.Add(RustYard(17, "laser-others-beam", WeaponId.Ar15, false, false, SightTarget.SideBeam, RustLongX));
            list.Add(Ship(18, "laser-off", WeaponId.Ar15, false, false, SightTarget.Wall, RustLongX));
            // 19: the optic on the body's gun, seen up close.
            SightPose p19 = Ship(19, "optic-body-gun", WeaponId.Ar15, false, false, SightTarget.BodyGunClose, 1.6f);
            p19.HideViewmodel = true;
            p19.GunPart = BodyGunPart.Optic;
            p19.BodyFlank = 1f;
            list.Add(p19);
            // 20 and 21: a reload while aimed.
            SightPose p20 = Ship(20, "sight-ship-mp5-ads-reload", WeaponId.Mp5, true, true, SightTarget.Enemy, RustLongX);
            p20.Action = SightAction.Reload;
            list.Add(p20);
            SightPose p21 = Ship(21, "sight-ship-ar-ads-reload", WeaponId.Ar15, true, true, SightTarget.Enemy, RustLongX);
            p21.Action = SightAction.Reload;
            list.Add(p21);
            SightPose p22 = Ship(22, "laser-hardcore", WeaponId.Ar15, false, true, SightTarget.Wall, RustLongX);
            p22.Hardcore = true;
            list.Add(p22);
            SightPose p23 = RustYard(23, "sight-rust-mp9-land", WeaponId.Mp9, true, true, SightTarget.Enemy, 15f);
            p23.X = RustLongX;
            p23.Z = RustLongZ;
            p23.Yaw = RustLongYaw;
            p23.Spot = RustLongSpot;
            p23.Action = SightAction.Land;
            list.Add(p23);
            SightPose p24 = Ship(24, "sight-ship-ar-ads-raise", WeaponId.Ar15, true, true, SightTarget.Enemy, RustLongX);
            p24.Action = SightAction.Raise;
            list.Add(p24);
            list.Add(ShipLong(25, "laser-ship-ar-hip-sky", WeaponId.Ar15, false, true, SightTarget.Sky, -1f));
            // 26: the laser module on the body's gun, crouched and aimed at the part.
            SightPose p26 = Ship(26, "laser-body-gun-module", WeaponId.Ar15, false, false, SightTarget.BodyGunClose, 1.2f);
            p26.HideViewmodel = true;
            p26.Crouch = true;
            p26.GunPart = BodyGunPart.LaserModule;
            p26.BodyFlank = -1f;
            p26.BodyTurnToLens = 30f;
            p26.AimAtPart = true;
            list.Add(p26);
            return list.ToArray();
        }

        /// <summary>Rust's north yard, aimed at a target 40 m off and raised toward the sky.</summary>
        private static SightPose RustSky(int n, string name, WeaponId gun)
        {
            return new SightPose
            { Number = n, Name = name, Map = Rust, Spot = RustLongSpot, Gun = gun, Ads = true, Laser = true,
              Target = SightTarget.Enemy, Distance = 40f, X = RustLongX, Z = RustLongZ, Yaw = RustLongYaw, TargetRise = 8f, WantSky = true };
        }

        /// <summary>A pose on Shipment's north lane.</summary>
        private static SightPose Ship(int n, string name, WeaponId gun, bool ads, bool laser, SightTarget target, float distance)
        {
            return new SightPose { Number = n, Name = name, Map = Shipment, Spot = "Shipment north lane", Gun = gun, Ads = ads, Laser = laser, Target = target, Distance = distance, X = ShipNorthX, Z = ShipNorthZ, Yaw = ShipNorthYaw };
        }

        /// <summary>A pose on Shipment's west-east lane; a distance of -1 leaves the target where it stands.</summary>
        private static SightPose ShipLong(int n, string name, WeaponId gun, bool ads, bool laser, SightTarget target, float distance)
        {
            return new SightPose { Number = n, Name = name, Map = Shipment, Spot = "Shipment west-east lane", Gun = gun, Ads = ads, Laser = laser, Target = target, Distance = distance, X = ShipLongX, Z = ShipLongZ, Yaw = ShipLongYaw };
        }

        public static string Slug(WeaponId id)
        {
            switch (id)
            {
                case WeaponId.Mp5: return "mp5";
                case WeaponId.Mac10: return "mac10";
                case WeaponId.Mp9: return "mp9";
                case WeaponId.Ar15: return "ar";
                case WeaponId.Glock: return "glock";
                default: return id.ToString().ToLowerInvariant();
            }
        }

        /// <summary>A pose in Rust's T yard.</summary>
        private static SightPose RustYard(int n, string name, WeaponId gun, bool ads, bool laser, SightTarget target, float distance)
        {
            return new SightPose { Number = n, Name = name, Map = Rust, Spot = "Rust T yard", Gun = gun, Ads = ads, Laser = laser, Target = target, Distance = distance, X = RustYardX, Z = RustYardZ, Yaw = RustYardYaw };
        }

        public static readonly SightPose[] All = Build();

        public static SightPose[] For(string map, ICollection<int> only)
        {
            var list = new List<SightPose>();
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Map, map, StringComparison.OrdinalIgnoreCase)
                    && (only == null || only.Contains(All[i].Number)))
                    list.Add(All[i]);
            return list.ToArray();
        }

        /// <summary>
        /// The pose list a run shoots on <paramref name="map"/>: the catalogue's poses wearing <paramref name="sight"/>
        /// (unless only a sight was asked for), then the fit poses for that sight (when a pose list or a sight was asked for).
        /// </summary>
        public static SightPose[] ForRun(string map, ICollection<int> only, SightKind sight, bool sightAsked)
        {
            var list = new List<SightPose>();
            if (only != null || !sightAsked)
            {
                SightPose[] poses = For(map, only);
                for (int i = 0; i < poses.Length; i++) list.Add(WearingSight(poses[i], sight));
            }
            if (only != null || sightAsked)
            {
                SightPose[] fits = SightFits.For(sight);
                for (int i = 0; i < fits.Length; i++)
                    if (string.Equals(fits[i].Map, map, StringComparison.OrdinalIgnoreCase)
                        && (only == null || only.Contains(fits[i].Number)))
                        list.Add(fits[i]);
            }
            return list.ToArray();
        }

        /// <summary>
        /// A copy of <paramref name="row"/> wearing <paramref name="sight"/>, its name ending in the sight's slug.
        /// The row itself comes back for the red dot, a knife, a gun that shows irons, or a sight the gun may not mount.
        /// </summary>
        public static SightPose WearingSight(SightPose row, SightKind sight)
        {
            if (row == null || sight == SightKind.RedDot || row.Knife) return row;
            if (sight != SightKind.Holo && sight != SightKind.Scope2_5) return row;
            if (SightLook.ForKit(row.Gun, row.Kit, false) == SightKind.Irons) return row;
            if (!SightDefs.Allowed(row.Gun, sight)) return row;
            SightPose c = row.Clone();
            c.Sight = sight;
            c.Name = row.Name + "-" + SightFits.Slug(sight);
            return c;
        }
    }

    /// <summary>
    /// The fit catalogue: for each gun that may mount the sight, a hip, a half-raise and an aimed pose from
    /// <see cref="FirstNumber"/> on, then four reticle colour poses on the assault rifle from <see cref="ColourFirstNumber"/>.
    /// </summary>
    public static class SightFits
    {
        public const int FirstNumber = 31;
        public const int PosesPerGun = 3;
        public const int ColourFirstNumber = 46;
        public const int LastNumber = 49;
        public const Solrivio.Sim.WeaponId ColourGun = Solrivio.Sim.WeaponId.Ar15;
        /// <summary>Metres to the target in every fit pose.</summary>
        public const float TargetDistance = 10f;

        /// <summary>
        /// The slug a sight kind goes by in pose names: irons, dot, holo, scope.
        /// </summary>
        public static string Slug(SightKind kind)
        {
            switch (kind)
            {
                case SightKind.Irons: return "irons";
                case SightKind.Holo: return "holo";
                case SightKind.Scope2_5: return "scope";
                default: return "dot";
            }
        }
        /// <summary>The full attachment mask a pose of <paramref name="id"/> mounts: its default mount plus the optic bit, within what the gun allows.</summary>
        public static int KitFor(WeaponId id)
        {
            return (AttachmentDefs.DefaultMask(id) | (byte)AttachmentBits.Optic) & AttachmentDefs.AllowMask(id);
        }

        public static SightPose[] For(SightKind sight)
        {
            var list = new List<SightPose>();
            if (sight != SightKind.RedDot && sight != SightKind.Holo && sight != SightKind.Scope2_5) return list.ToArray();
            string kind = Slug(sight);
            for (int gi = 0; gi < Guns.Length; gi++)
            {
                WeaponId gun = Guns[gi];
                if (!SightDefs.Allowed(gun, sight)) continue;
                int number = FirstNumber + gi * PosesPerGun;
                string baseName = "fit-ship-" + SightPoses.Slug(gun) + "-" + kind;
                list.Add(Row(number, baseName + "-hip", gun, sight, false));
                SightPose way = Row(number + 1, baseName + "-raise", gun, sight, true);
                way.Action = SightAction.Raise;
                way.RaiseAt = (float[])HalfRaise.Clone();
                list.Add(way);
                list.Add(Row(number + 2, baseName + "-ads", gun, sight, true));
            }
            for (int ri = 0; ri < SightDefs.ReticleColourCount; ri++)
            {
                SightPose colour = Row(ColourFirstNumber + ri, "reticle-ship-" + SightPoses.Slug(ColourGun) + "-" + kind + "-" + SightDefs.ReticleColourWords[ri].ToLowerInvariant(), ColourGun, sight, true);
                colour.Reticle = ri;
                list.Add(colour);
            }
            return list.ToArray();
        }

        /// <summary>
        /// One fit pose on Shipment's north lane, the gun wearing the sight on its kit, laser off.
        /// </summary>
        private static SightPose Row(int n, string name, WeaponId gun, SightKind sight, bool ads)
        {
            SightPose p = new SightPose
            { Number = n, Name = name, Map = SightPoses.Shipment, Spot = "Shipment north lane", Gun = gun, Ads = ads, Laser = false,
              Target = SightTarget.Enemy, Distance = TargetDistance, X = SightPoses.ShipNorthX, Z = SightPoses.ShipNorthZ, Yaw = SightPoses.ShipNorthYaw,
              Sight = sight, Kit = KitFor(gun), SightRound = true };
            return p;
        }

        public static readonly WeaponId[] Guns = { Solrivio.Sim.WeaponId.Ak47, Solrivio.Sim.WeaponId.Ar15, Solrivio.Sim.WeaponId.Mp5, Solrivio.Sim.WeaponId.Mac10, Solrivio.Sim.WeaponId.Mp9 };
        public static readonly float[] HalfRaise = { 0.5f };
    }

    /// <summary>
    /// Sets the local sight and reticle preferences for a pose, remembering each key it changes the first time,
    /// so that <see cref="Restore"/> puts the player's own choices back (or deletes keys that were not there).
    /// </summary>
    public sealed class SightPrefHold
    {
        private readonly List<string> _keys = new List<string>();
        private readonly List<bool> _had = new List<bool>();
        private readonly List<int> _values = new List<int>();

        /// <summary>How many keys are held.</summary>
        public int Held { get { return _keys.Count; } }

        /// <summary>Set the gun's sight to <paramref name="sight"/> (sanitised) and the reticle colour to <paramref name="reticle"/> when it is 0..3; returns the gun's sight now.</summary>
        public SightKind Apply(WeaponId id, SightKind sight, int reticle)
        {
            if (sight == SightKind.RedDot || sight == SightKind.Holo || sight == SightKind.Scope2_5)
            {
                SightKind n = SightPrefs.Sanitise(id, (byte)sight);
                if (SightPrefs.Get(id) != n)
                {
                    Remember(SightPrefs.KeyFor(id));
                    SightPrefs.Set(id, n);
                }
            }
            if (reticle >= 0 && reticle < SightDefs.ReticleColourCount && SightPrefs.ReticleIndex != reticle)
            {
                Remember(SightPrefs.ReticleKey);
                SightPrefs.ReticleIndex = reticle;
            }
            return SightPrefs.Get(id);
        }

        /// <summary>Put every changed pref back and save. Returns the count restored.</summary>
        public int Restore()
        {
            int n = _keys.Count;
            if (n == 0) return 0;
            for (int i = 0; i < n; i++)
            {
                if (_had[i]) Prefs.SetInt(_keys[i], _values[i]);
                else Prefs.DeleteKey(_keys[i]);
            }
            Prefs.Save();
            SightPrefs.Touch();
            _keys.Clear();
            _had.Clear();
            _values.Clear();
            return n;
        }

        private void Remember(string key)
        {
            if (_keys.Contains(key)) return;
            _keys.Add(key);
            _had.Add(Prefs.HasKey(key));
            _values.Add(Prefs.GetInt(key, 0));
        }
    }
}
