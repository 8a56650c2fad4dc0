/*
 * Carries a refusal reason string, written after its kind byte and read back once that byte is
 * consumed.
 */
namespace Solrivio.Sim.Net
{
    public struct Refused
    {
        public string Reason;

        public void Write(NetWriter w)
        {
            w.WriteByte((byte)MessageKind.Refused);
            w.WriteString(Reason);
        }

        public static Refused Read(NetReader r)
            => new Refused { Reason = r.ReadString() };
    }
}
