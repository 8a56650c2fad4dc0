/*
 * Round-trip tests for the wire formats. A snapshot from a short simulated exchange of fire is
 * written with NetWriter, read back with NetReader, and compared field by field, then decoded onto
 * blank combatants. Join requests, welcomes and input commands are checked for their byte layout,
 * clamping and quantisation. Every message starts with a MessageKind byte, which the reader takes
 * before calling the type's Read.
 */
using System.Numerics;
using Solrivio.Sim;
using Solrivio.Sim.Net;
using Xunit;

namespace Solrivio.Tests.Net
{
    public class NetWireTests
    {
        /// <summary>
        /// Keeps the combatant's current yaw and pitch, so the held buttons are the only input that
        /// changes what happens.
        /// </summary>
        static InputCommand Look(CombatantState s, Buttons held = Buttons.None)
            => new InputCommand { Yaw = s.Yaw, Pitch = s.Pitch, Held = held };

        [Fact]
        public void SnapshotEncodesAndDecodesToTheSameState()
        {
            var r = new SimRunner();
            var a = r.Add("a", new Vector3(-16f, 0f, -4f), 0f);
            var b = r.Add("b", new Vector3(-16f, 0f, 4f), 180f);
            var encoder = new SnapshotEncoder();
            // Runs for at most half a second of ticks. After each step the callback feeds the Sim
            // to the encoder and reports whether a ShotFired event has been counted yet, so the
            // snapshot has events to carry.
            r.Run(r.Seconds(0.5f), s => s == a ? Look(s, Buttons.Fire) : Look(s), () =>
            {
                encoder.Collect(r.Sim);
                return r.Count(SimEventKind.ShotFired) > 0;
            });
            var snap = default(Snapshot);
            // The epoch passed here is 3, which the decoded snapshot must report back as Epoch.
            encoder.Fill(r.Sim, ref snap, 3);
            // Fills the per-recipient fields, among them YourStreaks, for combatant a, who is the
            // shooter.
            snap.SetRecipient(r.Sim, a.Id);
            Assert.True(snap.EventCount > 0);

            var w = new NetWriter(64);
            snap.Write(w);
            // The written length must equal SizeOf for the same counts exactly, so Write and
            // SizeOf have to change together.
            Assert.Equal(Snapshot.SizeOf(snap.CombatantCount, snap.ProjectileCount, snap.DropCount,
                snap.TagCount, snap.StrikeCount, snap.EventCount), w.Length);

            var reader = new NetReader(w.Buffer, w.Length);
            Assert.Equal((byte)MessageKind.Snapshot, reader.ReadByte());
            // The encoded snapshot is read back through the same Read a receiver uses.
            Snapshot back = Snapshot.Read(reader, default(Snapshot));
            Assert.Equal(r.Sim.Tick, back.Tick);
            Assert.Equal(r.Sim.Time, back.Time);
            Assert.Equal(3, back.Epoch);
            Assert.Equal(snap.YourStreaks, back.YourStreaks);
            for (int i = 0; i < snap.CombatantCount; i++) Assert.Equal(snap.Combatants[i], back.Combatants[i]);
            for (int i = 0; i < snap.EventCount; i++) Assert.Equal(snap.Events[i], back.Events[i]);

            // Each body decodes back onto a blank state as the host has it, to the wire's centimetre.
            foreach (var s in r.Sim.Combatants)
            {
                var c = new CombatantState();
                int at = back.IndexOf(s.Id);
                // Decodes one wire combatant onto a fresh state using the host's config and weapon
                // count, as a remote view would.
                RemoteInterpolator.WriteInto(c, in back.Combatants[at], r.Sim.Config.Weapons.Length, r.Sim.Config);
                Assert.True(Vector3.Distance(s.Position, c.Position) < 0.01f);
                Assert.Equal(s.Alive, c.Alive);
                Assert.Equal(s.Loadout, c.Loadout);
                Assert.Equal(s.Kit(r.Sim.Config, 0), c.Kit(r.Sim.Config, 0));
                Assert.Equal(s.CurrentWeapon.Rounds, c.CurrentWeapon.Rounds);
                // Health crosses the wire rounded up to a whole number. For example, 73.2 on the
                // host must read back as 74.
                Assert.Equal((int)System.MathF.Ceiling(s.Health), (int)c.Health);
                // The host's yaw is reduced modulo 360 before it is compared with the decoded yaw.
                Assert.InRange(System.MathF.Abs(s.Yaw % 360f - c.Yaw), 0f, 0.01f);
            }
            ShotFiredSurvives(back, a.Id);
        }

        /// <summary>
        /// Converts each decoded event back to a SimEvent and returns at the first ShotFired whose
        /// actor is the shooter. The test fails if there is none.
        /// </summary>
        static void ShotFiredSurvives(in Snapshot back, int shooter)
        {
            for (int i = 0; i < back.EventCount; i++)
            {
                SimEvent e = back.Events[i].ToEvent();
                if (e.Kind == SimEventKind.ShotFired && e.Actor == shooter) return;
            }
            Assert.Fail("no shot of the shooter in the snapshot");
        }

        [Fact]
        public void JoinRequestRoundTripsAndItsFixedPartIsFifteenBytes()
        {
            // With only the version set, the name is empty and no key bytes follow, so the length
            // is just the fixed part.
            var w = new NetWriter(8);
            new JoinRequest { ProtocolVersion = 8 }.Write(w);
            Assert.Equal(JoinRequest.FixedBytes, w.Length);

            var join = new JoinRequest
            {
                ProtocolVersion = 8, ClassIndex = 3, Team = 1, Flags = JoinRequest.FlagWeb,
                Name = "Åsa", JoinKey = new string('k', 40), AttachTable = 0x0123456789ABCDEFUL, HasAttachTable = true,
            };
            w.Reset();
            join.Write(w);
            // The name is counted in UTF-8 bytes, not characters: "Åsa" is 4 bytes, because Å
            // takes two.
            int nameBytes = System.Text.Encoding.UTF8.GetByteCount(join.Name);
            // A request that carries a key always writes MaxKeyLength key bytes, however long the
            // given key is.
            Assert.Equal(JoinRequest.FixedBytes + nameBytes + JoinRequest.MaxKeyLength, w.Length);
            // The byte at NameOffset holds the name's UTF-8 length.
            Assert.Equal(nameBytes, w.Buffer[JoinRequest.NameOffset]);

            var reader = new NetReader(w.Buffer, w.Length);
            Assert.Equal((byte)MessageKind.Join, reader.ReadByte());
            JoinRequest back = JoinRequest.Read(reader);
            Assert.Equal("Åsa", back.Name);
            Assert.Equal(3, back.ClassIndex);
            Assert.Equal(1, back.Team);
            Assert.True(back.IsWeb);
            // The 40-character key comes back as ClampKey of itself, so whatever the clamp cuts
            // off is lost on the wire.
            Assert.Equal(JoinRequest.ClampKey(join.JoinKey), back.JoinKey);
            Assert.True(back.HasAttachTable);
            Assert.Equal(join.AttachTable, back.AttachTable);
        }

        [Fact]
        public void WelcomeCarriesALongConfigAndTheRoster()
        {
            // The 50-character server name tests the name limit, and the 20000-character config
            // tests a long payload.
            var welcome = new Welcome
            {
                AssignedId = 2, Epoch = 5, Map = "Rust", Seed = 99, ServerTick = 1234, ServerTime = 9.64f,
                ServerName = new string('s', 50), ConfigJson = new string('j', 20000),
                Roster = new[] { new RosterEntry { Id = 2, Name = "p", Team = 1, Present = true } },
            };
            // The writer starts at 16 bytes, far less than the welcome needs.
            var w = new NetWriter(16);
            welcome.Write(w);
            var reader = new NetReader(w.Buffer, w.Length);
            // Skips the MessageKind byte.
            reader.ReadByte();
            Welcome back = Welcome.Read(reader);
            Assert.Equal(welcome.ConfigJson, back.ConfigJson);
            // The server name comes back cut to MaxServerNameLength characters.
            Assert.Equal(Welcome.MaxServerNameLength, back.ServerName.Length);
            Assert.Equal(1234, back.ServerTick);
            Assert.True(back.Roster[0].Present);
            // IsBot was never set, so it reads back false.
            Assert.False(back.Roster[0].IsBot);
        }

        [Fact]
        public void WireCommandKeepsTheInputWithinItsSteps()
        {
            // The values sit off the quantisation steps, so decoding has to round them.
            var c = new InputCommand { Tick = 7, MoveX = -1f, MoveZ = 0.5f, Yaw = -90f, Pitch = 45.3f, Scroll = -1, WeaponSlot = 2 };
            InputCommand back = WireCommand.From(in c).ToCommand();
            Assert.Equal(-1f, back.MoveX);
            Assert.InRange(back.MoveZ, 0.49f, 0.51f);
            // A yaw of -90 comes back as 270, within a hundredth of a degree.
            Assert.InRange(back.Yaw, 269.99f, 270.01f);
            Assert.InRange(back.Pitch, 45.29f, 45.31f);
            Assert.Equal(-1, back.Scroll);
            Assert.Equal(2, back.WeaponSlot);
            // Quantised once, a command goes through the wire unchanged.
            InputCommand again = WireCommand.From(in back).ToCommand();
            Assert.Equal(back.Yaw, again.Yaw);
            Assert.Equal(back.Pitch, again.Pitch);
            Assert.Equal(back.MoveZ, again.MoveZ);
        }
    }
}
