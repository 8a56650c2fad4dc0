using System;
using System.Numerics;

namespace Solrivio.Sim.Net
{
    // Keeps the last few snapshots' bodies and draws the other players into the client's sim as
    // the host had them a few ticks back, interpolating position and view between the snapshots
    // either side. The static writers turn one CombatantBlock back into CombatantState fields;
    // the client core uses them for the local body's rollback frame too.
    public sealed class RemoteInterpolator
    {
        struct Frame
        {
            public int Tick;
            public int Count;
            public CombatantBlock[] Bodies;
        }

        readonly Frame[] _frames;
        int _head;      // where the next frame goes
        int _count;

        public RemoteInterpolator(int capacity)
        {
            _frames = new Frame[capacity < 2 ? 2 : capacity];
            for (int i = 0; i < _frames.Length; i++) _frames[i].Bodies = new CombatantBlock[16];
        }

        public void Reset()
        {
            _head = 0;
            _count = 0;
        }

        // Frame by age, 0 the newest.
        Frame At(int age) => _frames[((_head - 1 - age) % _frames.Length + _frames.Length) % _frames.Length];

        // Only a snapshot newer than the newest held is kept.
        public void Store(in Snapshot s)
        {
            if (_count > 0 && s.Tick <= At(0).Tick)
                return;
            ref Frame f = ref _frames[_head];
            f.Tick = s.Tick;
            f.Count = s.CombatantCount;
            if (f.Bodies.Length < f.Count) f.Bodies = new CombatantBlock[f.Count];
            if (f.Count > 0) Array.Copy(s.Combatants, f.Bodies, f.Count);
            _head = (_head + 1) % _frames.Length;
            if (_count < _frames.Length) _count++;
        }

        // Writes every body but the local one as the host had it delayTicks before the newest snapshot.
        public void Apply(Sim sim, int localId, int delayTicks)
        {
            if (sim == null || _count == 0)
                return;
            int renderTick = At(0).Tick - delayTicks;
            int older = _count - 1;
            for (int age = 0; age < _count; age++)
                if (At(age).Tick <= renderTick) { older = age; break; }
            Frame a = At(older);
            Frame b = older > 0 ? At(older - 1) : a;
            float t = b.Tick > a.Tick && renderTick > a.Tick ? (renderTick - a.Tick) / (float)(b.Tick - a.Tick) : 0f;
            if (t > 1f) t = 1f;
            GameConfig cfg = sim.Config;
            int weaponCount = cfg != null && cfg.Weapons != null ? cfg.Weapons.Length : 0;
            float protection = cfg != null ? cfg.SpawnProtection : 0f;
            for (int i = 0; i < a.Count; i++)
            {
                CombatantBlock block = a.Bodies[i];
                int id = block.Id;
                if (id == localId || id >= sim.Combatants.Count)
                    continue;
                CombatantState c = sim.Combatants[id];
                int slotBefore = c.CurrentSlot;
                WriteInto(c, in block, weaponCount, cfg);
                WriteProtection(c, in block, sim.Time, protection);
                if (!PhaseAgrees(c, in block, sim.Time, sim.Dt))
                    WritePhase(c, in block, sim.Time, sim.Dt, slotBefore);
                else
                    c.ReloadStopRequested = block.ReloadStopRequested;
                c.Velocity = Vector3.Zero;
                if (t <= 0f)
                    continue;
                int j = IndexOf(in b, id);
                // A death or respawn between the two is a jump, not a glide.
                if (j < 0 || b.Bodies[j].Alive != block.Alive || b.Bodies[j].Deaths != block.Deaths)
                    continue;
                CombatantBlock next = b.Bodies[j];
                Vector3 from = PositionOf(in block);
                Vector3 to = PositionOf(in next);
                c.Position = Vector3.Lerp(from, to, t);
                c.Velocity = (to - from) / ((b.Tick - a.Tick) * sim.Dt);
                c.Yaw = LerpAngle(Quantize.Yaw(block.Yaw), Quantize.Yaw(next.Yaw), t);
                c.Pitch = Quantize.Pitch(block.Pitch) + (Quantize.Pitch(next.Pitch) - Quantize.Pitch(block.Pitch)) * t;
            }
        }

        static int IndexOf(in Frame f, int id)
        {
            for (int i = 0; i < f.Count; i++)
                if (f.Bodies[i].Id == id) return i;
            return -1;
        }

        static Vector3 PositionOf(in CombatantBlock b)
            => new Vector3(Quantize.Position(b.X), Quantize.Position(b.Y), Quantize.Position(b.Z));

        static float LerpAngle(float a, float b, float t)
        {
            float d = (b - a) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            float v = (a + d * t) % 360f;
            return v < 0f ? v + 360f : v;
        }

        // Every field the block carries, except the weapon phase and spawn protection. A field the
        // block saturates is left alone while the state's value saturates to the same code.
        public static void WriteInto(CombatantState c, in CombatantBlock b, int weaponCount, GameConfig cfg)
        {
            c.Alive = b.Alive;
            c.Present = b.Present;
            c.Grounded = b.Grounded;
            c.Sprinting = b.Sprinting;
            c.OnLadder = b.OnLadder;
            if (c.IsCrouched != b.Crouched) c.CrouchBlend = b.Crouched ? 1f : 0f;
            c.Position = PositionOf(in b);
            if (Quantize.Yaw(c.Yaw) != b.Yaw) c.Yaw = Quantize.Yaw(b.Yaw);
            if (Quantize.Pitch(c.Pitch) != b.Pitch) c.Pitch = Quantize.Pitch(b.Pitch);
            if (HealthCode(c.Health) != b.Health) c.Health = b.Health;
            if (Byte(c.Armor) != b.Armor) c.Armor = b.Armor;
            c.PingMs4 = b.PingMs4;
            if (Clamp255(c.ClassIndex) != b.ClassIndex) c.ClassIndex = b.ClassIndex;
            for (int slot = 0; slot < CombatantState.SlotCount; slot++)
            {
                int weapon = b.WeaponOf(slot);
                if (weapon >= weaponCount)
                    continue;
                c.Loadout[slot] = weapon;
                if (c.Kit(cfg, slot) != b.AttachOf(slot))
                    c.Attach[slot] = KitWire.StoredKit(cfg, weapon, b.AttachOf(slot));
            }
            c.CurrentSlot = b.Slot < CombatantState.SlotCount ? b.Slot : 0;
            WeaponState w = c.Weapons[c.CurrentSlot];
            if (Clamp255(w.Rounds) != b.Rounds) w.Rounds = b.Rounds;
            if (Clamp255(w.Reserve) != b.Reserve) w.Reserve = b.Reserve;
            if (CombatantBlock.Clamp65535(c.Kills) != b.Kills) c.Kills = b.Kills;
            if (CombatantBlock.Clamp65535(c.Deaths) != b.Deaths) c.Deaths = b.Deaths;
            if (CombatantBlock.Clamp65535(c.Score) != b.Score) c.Score = b.Score;
            if (Clamp255(c.Assists) != b.Assists) c.Assists = b.Assists;
            if (Clamp255(c.HeadshotKills) != b.HeadshotKills) c.HeadshotKills = b.HeadshotKills;
            if (Clamp255(c.GrenadeKills) != b.GrenadeKills) c.GrenadeKills = b.GrenadeKills;
            if (Clamp255(c.Confirms) != b.Confirms) c.Confirms = b.Confirms;
            if (Clamp255(c.Denies) != b.Denies) c.Denies = b.Denies;
            if (Clamp15(c.Lethals) != b.Lethals) c.Lethals = b.Lethals;
            if (Clamp15(c.Tacticals) != b.Tacticals) c.Tacticals = b.Tacticals;
        }

        // Makes the body's spawn protection agree with the block's flag: a protected body gets a
        // fresh window from now, an unprotected one has its window run out.
        public static void WriteProtection(CombatantState c, in CombatantBlock b, float time, float spawnProtection)
        {
            bool local = c.Alive && !c.FiredSinceSpawn && c.LastSpawnTime > 0f
                && spawnProtection - (time - c.LastSpawnTime) > 0f;
            if (b.Protected == local)
                return;
            if (b.Protected)
            {
                c.FiredSinceSpawn = false;
                c.LastSpawnTime = time;
            }
            else
            {
                c.LastSpawnTime = time - spawnProtection;
            }
        }

        // The phase, its reload details and its time left (to the wire's two-tick step) all match.
        public static bool PhaseAgrees(CombatantState c, in CombatantBlock b, float time, float dt)
        {
            if (c.Phase != b.Phase || c.ReloadWasEmpty != b.ReloadWasEmpty || c.ReloadStage != b.ReloadStage)
                return false;
            int left = CombatantBlock.PhaseTicks2Of(c, time, dt);
            return left - b.PhaseTicks2 <= 1 && b.PhaseTicks2 - left <= 1;
        }

        // Takes the block's phase with its time left. A stow carries no destination on the wire:
        // the slot the body held before the write is taken if it differs, else the one it was
        // already headed to, else the next slot.
        public static void WritePhase(CombatantState c, in CombatantBlock b, float time, float dt, int slotBefore)
        {
            c.Phase = b.Phase;
            c.ReloadWasEmpty = b.ReloadWasEmpty;
            c.ReloadStage = b.ReloadStage;
            c.ReloadStopRequested = b.ReloadStopRequested;
            c.PhaseEndTime = b.PhaseTicks2 == 0 ? time : time + (b.PhaseTicks2 * 2 - 1) * dt;
            if (b.Phase != WeaponPhase.SwappingOut)
            {
                c.PendingSlot = -1;
                return;
            }
            if (slotBefore >= 0 && slotBefore < CombatantState.SlotCount && slotBefore != c.CurrentSlot)
                c.PendingSlot = slotBefore;
            else if (c.PendingSlot < 0 || c.PendingSlot >= CombatantState.SlotCount || c.PendingSlot == c.CurrentSlot)
                c.PendingSlot = (c.CurrentSlot + 1) % CombatantState.SlotCount;
        }

        static byte HealthCode(float v) => !(v > 0f) ? (byte)0 : v >= 255f ? (byte)255 : (byte)Math.Ceiling(v);
        static byte Byte(float v) => Clamp255((int)Math.Round(v));
        static byte Clamp255(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;
        static int Clamp15(int v) => v < 0 ? 0 : v > 15 ? 15 : v;
    }
}
