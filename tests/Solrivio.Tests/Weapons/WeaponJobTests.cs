using System.IO;
using System.Linq;
using Solrivio.Game;
using Solrivio.Sim;
using Solrivio.Tests.Hud;
using Solrivio.Tests.Start;
using UnityEngine;
using Xunit;

namespace Solrivio.Tests.Weapons
{
    /// <summary>The first-person gun in a match as the player runs it: the viewmodel joins the
    /// runner, --animshots drives its animation layers through every pose, --sightshots
    /// brings each sight and laser to the eye, and a match played in this process shows the rest.</summary>
    [Collection("Player")]
    public class WeaponJobTests
    {
        static Transform Named(string name) => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include).FirstOrDefault(t => t.name == name);
        static bool AnyShown(string pool) { Transform p = Named(pool); return p != null && Enumerable.Range(0, p.childCount).Any(i => p.GetChild(i).gameObject.activeInHierarchy); }
        static float Degrees(Quaternion a, Quaternion b) => 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(Quaternion.Dot(a, b)))) * Mathf.Rad2Deg;

        /// <summary>One match on Shipment, played through the runner's own input: the local gun's jobs in
        /// turn, the bots' bodies, the dropped guns, a grenade in flight, and the camera through aiming,
        /// firing and the local player's death.</summary>
        [Fact]
        public void AMatchShowsTheGunsBodiesDropsGrenadesAndCameraAtWork()
        {
            int draws = FirstDrawFlourish.Starts, inspects = InspectAnim.Starts;
            float kneeTurn = 0f, gunKick = 0f, camKick = 0f, magTravel = 0f, lowered = 0f, swing = 0f, shake = 0f, corpseTilt = 1f, eyeDrop = 0f;
            bool armed = true, flash = false, swappedToPistol = false, cooked = false, inFlight = false, botHidden = false, dropped = false;
            int exploded = 0, deathCamKiller = -2;
            var sights = new System.Collections.Generic.List<string>();
            Quaternion knee0 = Quaternion.identity;
            try
            {
                HudJobTests.Play("FFA", (r, n) =>
                {
                    CombatantState me = r.LocalPlayer;
                    Viewmodel vm = Viewmodel.Instance;
                    PlayerCamera cam = r.PlayerCamera;
                    GunModel gun = vm.ShownGun;
                    Buttons held = Buttons.None, pressed = Buttons.None;
                    // Bodies: each bot holds its gun under the gun joint while its walk moves the knees; then the bots stand
                    // still, and the local player is kept alive till then.
                    if (n < 64)
                        foreach (CombatantView v in r.Views.Skip(1))
                            armed &= HudJobTests.Find(v.transform, "Gun")?.parent.name == "WeaponAnchor" && HudJobTests.Find(v.transform, "Gun").GetChild(0).gameObject.activeInHierarchy;
                    Transform knee = HudJobTests.Find(r.Views[1].transform, "KneeL");
                    if (n == 10) knee0 = knee.localRotation;
                    if (n < 64) { kneeTurn = Mathf.Max(kneeTurn, Degrees(knee0, knee.localRotation)); me.Health = 100f; }
                    if (n == 64) for (int i = 1; i < 4; i++) r.SetCommandSource(i, null);
                    // Fire: the gun kicks back, the muzzle flashes, the camera kicks.
                    if (n >= 130 && n < 260)
                    {
                        held = Buttons.Fire;
                        gunKick = Mathf.Max(gunKick, gun.Hip.Position.z - gun.Root.localPosition.z);
                        flash |= Named("MuzzleFlash").gameObject.activeSelf;
                        camKick = Mathf.Max(camKick, Degrees(cam.transform.rotation, cam.AimRotation));
                    }
                    // Reload: the magazine leaves its home along the reload track.
                    if (n == 262) pressed = Buttons.Reload;
                    if (n > 262 && n < 600 && gun.Magazine != null) magTravel = Mathf.Max(magTravel, (gun.Magazine.localPosition - gun.MagazineHome).magnitude);
                    if (n == 600) InspectInput.PressForTests();
                    // Slot swap: the rifle lowers and the pistol comes up; then the knife swings.
                    if (n == 700) r.Input.ForcedSlot = 2;
                    if (n > 700 && n < 850) { lowered = Mathf.Max(lowered, vm.LastAnimFrame.Lowered); swappedToPistol |= gun == vm.GunAt((int)WeaponId.Glock); }
                    if (n == 850) r.Input.ForcedSlot = 3;
                    if (n == 950) pressed = Buttons.Fire;
                    if (n > 950 && n < 1100) swing = Mathf.Max(swing, vm.LastAnimFrame.Melee01);
                    if (n == 1100) r.Input.ForcedSlot = 1;
                    // Grenade: cooked in the off hand, thrown, in flight, and its blast shakes the camera.
                    if (n >= 1250 && n < 1350) { held = Buttons.Lethal; cooked |= vm.HeldGrenade.gameObject.activeInHierarchy; }
                    if (n > 1350 && n < 1600) inFlight |= AnyShown("Grenade Pool");
                    for (int i = 0; i < r.Sim.Events.Count; i++) if (r.Sim.Events.Items[i].Kind == SimEventKind.GrenadeExploded) exploded = n;
                    if (exploded > 0 && n > exploded && n < exploded + 20) shake = Mathf.Max(shake, Degrees(cam.transform.rotation, cam.AimRotation));
                    // Aim down sights with a red dot, a holo and the AWP's scope.
                    if (n == 1600) r.Sim.GiveWeapon(me.Id, WeaponId.Ar15, true);
                    if (n == 1750) SightPrefs.Set(WeaponId.Ar15, SightKind.Holo);
                    if (n == 1900) { SightPrefs.Reset(WeaponId.Ar15); r.Sim.GiveWeapon(me.Id, WeaponId.Awp, true); }
                    if ((n >= 1620 && n < 1750) || (n >= 1770 && n < 1900) || (n >= 1920 && n < 2050)) held = Buttons.Ads;
                    if (n == 1749 || n == 1899 || n == 2049)
                        sights.Add((ReflexSight.Instance.LastDot.Visible ? ReflexSight.Instance.LastDot.Kind.ToString() : "none")
                            + " fov " + (cam.CurrentVerticalFov / cam.BaseVerticalFov).ToString("0.0") + " vignette " + (AdsVignette.Instance.LastAlpha > 0f)
                            + " at eye " + ((gun.Root.localPosition - gun.Ads.Position).magnitude < 0.02f));
                    // Bot 1 dies: its body goes, a corpse falls, its gun lies on the floor.
                    if (n == 2100) r.Sim.KillForTest(1, 0);
                    if (n > 2100 && n < 2200)
                    {
                        botHidden |= !r.Views[1].gameObject.activeSelf;
                        Transform rig = Enumerable.Range(0, 4).Select(i => Named("Corpse " + i)).Where(c => c != null && c.gameObject.activeSelf).Select(c => HudJobTests.Find(c, "Rig")).FirstOrDefault();
                        if (rig != null) corpseTilt = Mathf.Min(corpseTilt, Vector3.Dot(rig.localRotation * Vector3.up, Vector3.up));
                        dropped |= AnyShown("Dropped Weapon Pool");
                    }
                    // The local player dies: the death cam sinks from the eye and turns to the killer.
                    if (n == 2300) { eyeDrop = cam.transform.position.y; r.Sim.KillForTest(0, 1); }
                    if (n == 2450) { eyeDrop -= cam.transform.position.y; deathCamKiller = cam.DeathCamActive ? cam.DeathCamKillerId : -1; }
                    r.Input.SetScriptedInput(0f, 0f, held, pressed);
                    return n >= 2450;
                }, 2500);
            }
            finally { SightPrefs.Reset(WeaponId.Ar15); }

            Assert.True(armed && kneeTurn > 3f, "bots armed " + armed + ", knee turned " + kneeTurn);
            Assert.True(FirstDrawFlourish.Starts > draws, "first-draw flourish");
            Assert.True(gunKick > 0.01f && flash && camKick > 0.2f, "gun kick " + gunKick + " flash " + flash + " camera kick " + camKick);
            Assert.True(magTravel > 0.05f, "magazine travel " + magTravel);
            Assert.True(InspectAnim.Starts > inspects, "inspect");
            Assert.True(lowered > 0.5f && swappedToPistol, "lowered " + lowered + " pistol " + swappedToPistol);
            Assert.True(swing > 0.5f, "knife swing " + swing);
            Assert.True(cooked && inFlight && shake > 0.05f, "cooked " + cooked + " in flight " + inFlight + " shake " + shake);
            Assert.Equal(new[] { "RedDot fov 0.7 vignette True at eye True", "Holo fov 0.7 vignette True at eye True", "none fov 0.2 vignette False at eye True" }, sights);
            Assert.True(botHidden && corpseTilt < 0.8f && dropped, "bot hidden " + botHidden + " corpse tilt " + corpseTilt + " dropped " + dropped);
            Assert.True(eyeDrop > 0.3f && deathCamKiller == 1, "eye drop " + eyeDrop + " killer " + deathCamKiller);
        }

        /// <summary>A bolt gun's shot is followed by its bolt cycle cue.</summary>
        [Fact]
        public void TheAwpsShotIsFollowedByItsBoltCue()
        {
            var bolt = Enumerable.Range(0, SoundBank.Shared.VariationCount(SoundId.MechAwpBolt)).Select(i => SoundBank.Shared.At(SoundId.MechAwpBolt, i)).ToList();
            bool heard = false;
            HudJobTests.Play("FFA", (r, n) =>
            {
                if (n == 1) for (int i = 1; i < 4; i++) r.SetCommandSource(i, null);
                if (n == 100) r.Sim.GiveWeapon(r.LocalPlayer.Id, WeaponId.Awp, true);
                r.LocalPlayer.Health = 100f;
                r.Input.SetScriptedInput(0f, 0f, Buttons.None, n > 250 && n % 64 == 0 ? Buttons.Fire : Buttons.None);
                heard |= Object.FindObjectsByType<AudioSource>().Any(a => a.isPlaying && bolt.Contains(a.clip));
                return heard;
            }, 700);
            Assert.True(heard, "no bolt cue after the AWP's shots");
        }

        /// <summary>Dying mid-spray puts out the muzzle flash with the gun.</summary>
        [Fact]
        public void TheMuzzleFlashGoesOutWhenTheGunIsNoLongerShown()
        {
            int died = 0;
            bool lit = true;
            HudJobTests.Play("FFA", (r, n) =>
            {
                if (n == 1) for (int i = 1; i < 4; i++) r.SetCommandSource(i, null);
                r.Input.SetScriptedInput(0f, 0f, died == 0 && n > 130 ? Buttons.Fire : Buttons.None, Buttons.None);
                if (died == 0 && Named("MuzzleFlash").gameObject.activeSelf) { died = n; r.Sim.KillForTest(0, 1); }
                if (died > 0 && n == died + 40) lit = Named("MuzzleFlash").gameObject.activeSelf;
                return died > 0 && n >= died + 40;
            }, 600);
            Assert.True(died > 0 && !lit, "died " + died + ", flash still lit " + lit);
        }

        [Fact]
        public void EveryAnimationPoseIsDrawnOnTheMatchsViewmodel()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solrivio-animshots");
            string line = StartJobTests.RunUntil("--map Shipment --bots 0 --animshots all --animshots-out " + dir, "animshots end", 40);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Assert.EndsWith("animshots end shot " + AnimShotPoses.All.Length + " failed 0", line);
        }

        [Fact]
        public void EverySightPoseOfTheMapIsAimedAndShot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solrivio-sightshots");
            string line = StartJobTests.RunUntil("--map Shipment --bots 0 --sightshots " + dir, "sightshots end", 40);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Assert.Contains(" failed 0 ", line);
            Assert.DoesNotContain(" shot 0 ", line);
        }
    }
}