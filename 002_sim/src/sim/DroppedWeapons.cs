using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solrivio.Sim
{
    /// <summary>A loose weapon on the ground: a slot of <see cref="Sim.Drops"/>.</summary>
    public struct DroppedWeapon
    {
        public bool Active;
        public int Id;
        public int WeaponIndex;
        public Vector3 Position;
        public int Rounds;
        public int Reserve;
        /// <summary>The seat that dropped it; -1 for a weapon the map placed (permanent).</summary>
        public int OwnerId;
        /// <summary>Stored attachment kit, as on a loadout slot.</summary>
        public int Attach;
        public int DropTick;
    }

    /// <summary>
    /// Weapons dropped on death and placed by the map. Walking over a weapon you carry takes its ammunition
    /// (up to <see cref="GameConfig.DropAmmoCap"/> starting reserves); pressing Interact over one you don't
    /// swaps it into its slot and leaves yours in its place. A placed weapon never runs out or goes away.
    /// </summary>
    public static class DroppedWeapons
    {
        /// <summary>Event strength of a swap; an ammunition pickup carries 0.</summary>
        private const float SwapStrength = 1f;

        public static void Update(Sim sim, IReadOnlyList<InputCommand> commands)
        {
            var cfg = sim.Config;
            if (sim.ResultFinal) return;
            for (int i = 0; i < sim.Drops.Length; i++)
            {
                if (!sim.Drops[i].Active) continue;
                for (int c = 0; c < sim.Combatants.Count && sim.Drops[i].Active; c++)
                {
                    var s = sim.Combatants[c];
                    if (!s.Targetable || !InRange(cfg, s, in sim.Drops[i])) continue;
                    int w = sim.Drops[i].WeaponIndex;
                    if (w < 0 || w >= cfg.Weapons.Length) continue;
                    int carried = SlotCarrying(s, w);
                    if (carried >= 0)
                    {
                        if (TakeAmmo(sim, s, carried, ref sim.Drops[i])) break;
                    }
                    else
                    {
                        var cmd = Sim.CommandFor(commands, s);
                        if (cmd.WasPressed(Buttons.Interact) && Swap(sim, s, i)) break;
                    }
                }
            }
        }

        /// <summary>Top the carried slot's reserve up from the drop; true when anything was taken.</summary>
        private static bool TakeAmmo(Sim sim, CombatantState s, int slot, ref DroppedWeapon d)
        {
            var def = s.Def(sim.Config, slot);
            int cap = (int)MathF.Round(def.ReserveStart * sim.Config.DropAmmoCap);
            var ws = s.Weapons[slot];
            int room = cap - ws.Reserve;
            bool permanent = IsPermanent(in d);
            int available = permanent ? room : d.Rounds + d.Reserve;
            int take = Math.Min(room, available);
            if (take <= 0) return false;
            ws.Reserve += take;
            if (!permanent)
            {
                int fromReserve = Math.Min(take, d.Reserve);
                d.Reserve -= fromReserve;
                d.Rounds -= take - fromReserve;
                if (d.Rounds + d.Reserve <= 0) d.Active = false;
            }
            sim.Events.Add(new SimEvent { Kind = SimEventKind.WeaponPickedUp, Actor = s.Id, Target = -1,
                Slot = d.WeaponIndex, Point = d.Position, Projectile = d.Id, Weapon = d.WeaponIndex });
            return true;
        }

        /// <summary>Swap the drop into the slot of its kind; the weapon held there is left in its place.</summary>
        private static bool Swap(Sim sim, CombatantState s, int index)
        {
            var cfg = sim.Config;
            if (s.Phase != WeaponPhase.Ready || s.CookStart >= 0f) return false;
            DroppedWeapon d = sim.Drops[index];
            var def = cfg.Weapons[d.WeaponIndex];
            if (def.Kind == WeaponKind.Knife) return false;
            int slot = WeaponDefs.IsPrimaryKind(def.Kind) ? WeaponDefs.PrimarySlot : WeaponDefs.SecondarySlot;
            bool permanent = IsPermanent(in d);

            // leave the old weapon where the new one lay
            int oldWeapon = s.Loadout[slot];
            if (permanent) { if (oldWeapon >= 0) Place(sim, s.Id, oldWeapon, s.Attach[slot], s.Weapons[slot], d.Position); }
            else
            {
                sim.Drops[index].WeaponIndex = oldWeapon;
                sim.Drops[index].Attach = s.Attach[slot];
                sim.Drops[index].Rounds = s.Weapons[slot].Rounds;
                sim.Drops[index].Reserve = s.Weapons[slot].Reserve;
                sim.Drops[index].OwnerId = s.Id;
                sim.Drops[index].DropTick = sim.Tick;
                sim.Drops[index].Id = sim.NextDropId++;
                if (oldWeapon < 0) sim.Drops[index].Active = false;
            }

            s.Loadout[slot] = d.WeaponIndex;
            s.Attach[slot] = permanent ? CombatantState.StoredKit(cfg, d.WeaponIndex, s.WishFor(d.WeaponIndex)) : d.Attach;
            var now = s.Def(cfg, slot);
            s.Weapons[slot].Rounds = permanent ? now.MagSize : d.Rounds;
            s.Weapons[slot].Reserve = permanent ? now.ReserveStart : d.Reserve;
            s.CurrentSlot = slot;
            s.PendingSlot = -1;
            s.Phase = WeaponPhase.SwappingIn;
            s.PhaseEndTime = sim.Time + now.SwapIn;
            s.FireQueued = false;
            s.ReloadQueued = false;
            s.Bloom = 0f;
            s.RecoilIndex = 0;
            sim.Events.Add(new SimEvent { Kind = SimEventKind.WeaponPickedUp, Actor = s.Id, Target = -1,
                Slot = d.WeaponIndex, Point = d.Position, Projectile = d.Id, Weapon = d.WeaponIndex,
                Strength = SwapStrength });
            return true;
        }

        /// <summary>Drop the victim's held gun (its primary when the knife is out) where it fell. Nothing
        /// drops for a seat that keeps its weapons, or in a mode without drops.</summary>
        public static void Drop(Sim sim, CombatantState victim)
        {
            if (victim == null || victim.NoDrop || sim.PredictOnlyId >= 0) return;
            if (!ModeRules.For(sim.Match.Mode).DropsWeapons) return;
            int slot = victim.CurrentSlot;
            if (slot < 0 || slot >= WeaponDefs.SlotCount || victim.Def(sim.Config, slot).Kind == WeaponKind.Knife)
                slot = WeaponDefs.PrimarySlot;
            int w = victim.Loadout[slot];
            if (w < 0 || w >= sim.Config.Weapons.Length || sim.Config.Weapons[w].Kind == WeaponKind.Knife) return;
            Place(sim, victim.Id, w, victim.Attach[slot], victim.Weapons[slot], sim.FloorBelow(victim.Position));
        }

        private static int Place(Sim sim, int owner, int weaponIndex, int attach, WeaponState ammo, Vector3 at)
        {
            int slot = FreeSlot(sim);
            int id = sim.NextDropId++;
            sim.Drops[slot] = new DroppedWeapon
            {
                Active = true, Id = id, WeaponIndex = weaponIndex, Position = at,
                Rounds = ammo.Rounds, Reserve = ammo.Reserve, OwnerId = owner, Attach = attach, DropTick = sim.Tick,
            };
            return id;
        }

        /// <summary>A free slot; failing that, the oldest dropped (never a placed) weapon's.</summary>
        private static int FreeSlot(Sim sim)
        {
            int best = -1, oldest = int.MaxValue;
            for (int i = 0; i < sim.Drops.Length; i++)
            {
                if (!sim.Drops[i].Active) return i;
                if (!IsPermanent(in sim.Drops[i]) && sim.Drops[i].DropTick < oldest)
                {
                    oldest = sim.Drops[i].DropTick;
                    best = i;
                }
            }
            return best >= 0 ? best : 0;
        }

        /// <summary>Remove every weapon seat <paramref name="id"/> dropped.</summary>
        public static void ClearOwnedBy(Sim sim, int id)
        {
            for (int i = 0; i < sim.Drops.Length; i++)
                if (sim.Drops[i].Active && sim.Drops[i].OwnerId == id) sim.Drops[i].Active = false;
        }

        /// <summary>The slot of <paramref name="s"/> holding weapon index <paramref name="weaponIndex"/>, or -1.</summary>
        public static int SlotCarrying(CombatantState s, int weaponIndex)
        {
            if (s == null || weaponIndex < 0) return -1;
            for (int slot = 0; slot < s.Loadout.Length; slot++)
                if (s.Loadout[slot] == weaponIndex) return slot;
            return -1;
        }

        /// <summary>Whether the drop is within reach of the body: <see cref="GameConfig.PickupRadius"/> across and
        /// <see cref="GameConfig.PickupHeight"/> up or down from the feet.</summary>
        public static bool InRange(GameConfig cfg, CombatantState s, in DroppedWeapon d)
        {
            float dx = d.Position.X - s.Position.X, dz = d.Position.Z - s.Position.Z;
            float dy = d.Position.Y - s.Position.Y;
            return dx * dx + dz * dz <= cfg.PickupRadius * cfg.PickupRadius && MathF.Abs(dy) <= cfg.PickupHeight;
        }

        /// <summary>A weapon the map placed: it never runs out or goes away.</summary>
        public static bool IsPermanent(in DroppedWeapon d) => d.OwnerId < 0;

        /// <summary>Place a permanent weapon (a rack gun) at <paramref name="at"/>; returns its drop id.</summary>
        public static int PlacePermanent(Sim sim, WeaponId weapon, Vector3 at)
        {
            int w = WeaponDefs.IndexOf(weapon);
            var def = sim.Config.Weapons[w];
            var full = new WeaponState { Rounds = def.MagSize, Reserve = def.ReserveStart };
            return Place(sim, -1, w, AttachmentDefs.DefaultKit, full, at);
        }
    }
}
