namespace Solrivio.Sim
{
    /// <summary>One simulation tick of player intent. One command per client per tick.</summary>
    public struct InputCommand
    {
        /// <summary>Simulation tick this command applies to.</summary>
        public int Tick;

        /// <summary>Move intent along X in -1..1.</summary>
        public float MoveX;

        /// <summary>Move intent along Z in -1..1.</summary>
        public float MoveZ;

        /// <summary>Client yaw in degrees.</summary>
        public float Yaw;

        /// <summary>Client pitch in degrees.</summary>
        public float Pitch;

        /// <summary>Continuous buttons, held this tick.</summary>
        public Buttons Held;

        /// <summary>Buttons that went down this tick (jump, reload).</summary>
        public Buttons Pressed;

        /// <summary>Where within the tick the shot was fired, 0..255.</summary>
        public byte FireSubTick;

        /// <summary>Requested weapon slot; slots 4..6 call a killstreak.</summary>
        public byte WeaponSlot;

        /// <summary>Weapon scroll direction this tick.</summary>
        public sbyte Scroll;

        /// <summary>View lag reported by the client.</summary>
        public byte ViewLag;

        /// <summary>A command with no intent beyond the view.</summary>
        public static InputCommand Idle(int tick, float yaw, float pitch) =>
            new InputCommand { Tick = tick, Yaw = yaw, Pitch = pitch };

        /// <summary>Buttons held this tick.</summary>
        public readonly bool IsHeld(Buttons button) => (Held & button) != 0;

        /// <summary>Buttons that went down this tick, from the previous Held.</summary>
        public readonly bool WasPressed(Buttons button) => (Pressed & button) != 0;

        /// <summary><see cref="FireSubTick"/> as a fraction of the tick, 0..1.</summary>
        public float FireSubTickFraction => FireSubTick / 255f;
    }
}
