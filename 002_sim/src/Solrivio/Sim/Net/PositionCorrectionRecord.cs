using System.Numerics;

namespace Solrivio.Sim.Net
{
    // One correction of the local body's position, as the client core books it: the predicted
    // frame beside the host's, and what else stood around it. Kept for diagnosis only.
    public sealed class PositionCorrectionRecord
    {
        public int Serial;
        public int Tick;
        // How far the prediction ran past the corrected tick.
        public int AheadTicks;
        public float ErrorMetres;
        public Vector3 Delta;
        public Vector3 Predicted;
        public Vector3 Server;
        public Vector3 Velocity;
        public bool Grounded, ServerGrounded;
        public float CrouchBlend;
        public bool ServerCrouched;
        public bool Sprinting, ServerSprinting;
        public bool OnLadder, ServerOnLadder;
        public float AdsBlend;
        public int Slot;
        // Whether the client still held its own command for the tick, and its buttons.
        public bool HadCommand;
        public Buttons Held;
        public Buttons Pressed;
        // The host's newest input tick less the corrected tick, and its input buffer.
        public int AckLeadTicks;
        public int InputBufferDepth;
        // The other fields that disagreed, in words; "" when none.
        public string AlsoDisagreed = "";
        // The nearest other live body in the predicted frame and in the host's snapshot; -1 when none.
        public int NearestId = -1;
        public float NearestMetres = -1f;
        public bool NearestIsBot;
        public int NearestServerId = -1;
        public float NearestServerMetres = -1f;
        public bool NearestServerIsBot;
    }
}
