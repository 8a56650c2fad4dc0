using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The synthesiser behind the sound bank: every SoundDefs row without a recorded clip gets its
    /// takes built here with AudioClip.Create, from the row's own description - the folder of its
    /// path says the family (guns, mech, impacts, foley, nades, ui, amb, streak, env) and the words
    /// of its name say the sound (rifle or pistol, close or far, mag out or bolt, concrete or metal,
    /// up or down ...). Takes are built once per process and are never silent.
    /// </summary>
    public static class ProceduralAudio
    {
        /// <summary>Sample rate of every built clip.</summary>
        public const int Rate = 44100;

        /// <summary>Takes per one-shot row; a loop gets one.</summary>
        public const int Takes = 3;

        // The peak every take is brought to; the row's own gain does the mastering.
        private const float TakePeak = 0.7f;

        private static readonly AudioClip[][] Built = new AudioClip[SoundDefs.Count][];

        /// <summary>The row's synthesised takes (SoundBank's fallback for clips that do not load).</summary>
        public static AudioClip[] FallbackVariations(SoundId id)
        {
            int index = (int)id;
            if (index < 0 || index >= Built.Length)
                return null;
            if (Built[index] == null)
            {
                SoundDef def = SoundDefs.All[index];
                var takes = new AudioClip[def.Loop ? 1 : Takes];
                for (int v = 0; v < takes.Length; v++)
                    takes[v] = Build(def, v);
                Built[index] = takes;
            }
            return Built[index];
        }

        /// <summary>The row's first synthesised take.</summary>
        public static AudioClip Fallback(SoundId id)
        {
            var takes = FallbackVariations(id);
            return takes != null ? takes[0] : FallbackVariations(SoundDefs.All[0].Id)[0];
        }

        /// <summary>
        /// How long after its start a mechanical clip reaches its click (its first block at half its
        /// peak): a cycle or reload part starts this much early so the click lands on its mark. 0 when
        /// the bank has no readable clip for the row.
        /// </summary>
        public static float MechCycleLeadSeconds(SoundId id, SoundBank bank)
        {
            AudioClip clip = bank != null ? bank.At(id, 0) : Fallback(id);
            PeakEnvelope envelope = SoundBank.EnvelopeOf(clip);
            if (envelope == null || envelope.Peak <= 0f)
                return 0f;
            for (int i = 0; i < envelope.Blocks.Length; i++)
            {
                if (envelope.Blocks[i] >= envelope.Peak * 0.5f)
                    return i * envelope.BlockSeconds;
            }
            return 0f;
        }

        // ---- Building a row ---------------------------------------------------

        private static AudioClip Build(SoundDef def, int take)
        {
            string path = def.Path ?? "";
            int slash = path.LastIndexOf('/');
            string family = slash > 0 ? path.Substring(0, slash) : "";
            string name = slash >= 0 ? path.Substring(slash + 1) : path;
            var rng = new System.Random(((int)def.Id + 1) * 7919 + take * 104729);
            // each take a little off the others in pitch
            float tune = 1f + ((float)rng.NextDouble() - 0.5f) * 0.08f;
            float[] samples;
            switch (family)
            {
                case "guns": samples = Gun(name, tune, rng); break;
                case "mech": samples = Mech(name, tune, rng); break;
                case "impacts": samples = Impact(name, tune, rng); break;
                case "foley": samples = Foley(name, tune, rng); break;
                case "nades": samples = Nade(name, tune, rng, def.Loop); break;
                case "amb": samples = Bed(name, rng); break;
                case "streak": samples = Streak(name, tune, rng); break;
                case "env": samples = Tail(name, rng); break;
                default: samples = Ui(name, tune, rng, def.Loop); break;
            }
            Normalise(samples, TakePeak);
            AudioClip clip = AudioClip.Create(name + "_" + take.ToString("00"), samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static bool Has(string name, string word) => name.IndexOf(word, StringComparison.Ordinal) >= 0;

        // A gun's report: a noise crack through the class's brightness over a low body, longer and
        // darker from far away; suppressed, a short dull puff; the supersonic crack alone, a snap.
        private static float[] Gun(string name, float tune, System.Random rng)
        {
            if (Has(name, "knife"))
            {
                var swing = Buffer(0.3f);
                Noise(swing, 0f, 0.28f, 0.8f, 0.12f, 0.06f, 900f * tune, 5000f, rng);
                return swing;
            }
            if (Has(name, "crack"))
            {
                var snap = Buffer(0.12f);
                Noise(snap, 0f, 0.1f, 1f, 0.0005f, 0.012f, 3000f, 16000f, rng);
                Tone(snap, 0f, 0.05f, 0.3f, 2400f * tune, 1800f * tune, 0.0005f, 0.01f);
                return snap;
            }
            float body = 95f, bright = 7000f, length = 0.35f;
            if (Has(name, "smg") || Has(name, "mac10") || Has(name, "mp9")) { body = 125f; bright = 8000f; length = 0.25f; }
            else if (Has(name, "sniper")) { body = 60f; bright = 6000f; length = 0.6f; }
            else if (Has(name, "shotgun")) { body = 70f; bright = 4500f; length = 0.5f; }
            else if (Has(name, "deagle")) { body = 85f; bright = 6500f; length = 0.4f; }
            else if (Has(name, "pistol") || Has(name, "usp")) { body = 140f; bright = 7500f; length = 0.22f; }
            else if (Has(name, "ak47")) { body = 88f; bright = 6000f; }
            body *= tune;
            if (Has(name, "supp"))
            {
                var puff = Buffer(length * 0.5f);
                Noise(puff, 0f, length * 0.45f, 0.7f, 0.002f, length * 0.08f, 200f, bright * 0.35f, rng);
                Tone(puff, 0f, length * 0.3f, 0.4f, body * 1.5f, body, 0.002f, length * 0.1f);
                return puff;
            }
            if (Has(name, "far"))
            {
                var far = Buffer(length * 3f);
                Noise(far, 0f, length * 2.9f, 0.6f, 0.01f, length * 0.6f, 60f, bright * 0.2f, rng);
                Tone(far, 0f, length * 1.5f, 0.5f, body, body * 0.7f, 0.01f, length * 0.4f);
                return far;
            }
            var close = Buffer(length + 0.1f);
            Noise(close, 0f, length, 1f, 0.001f, length * 0.18f, 150f, bright, rng);
            Tone(close, 0f, length, 0.8f, body * 1.8f, body, 0.001f, length * 0.3f);
            return close;
        }

        // A mechanical part: a hand's quiet travel, then the part's click (two for a rack, a bolt or
        // a double mag seat). The travel gives the clip its lead (MechCycleLeadSeconds).
        private static float[] Mech(string name, float tune, System.Random rng)
        {
            if (Has(name, "thump"))
            {
                var thump = Buffer(0.16f);
                Tone(thump, 0f, 0.15f, 1f, 110f * tune, 78f * tune, 0.002f, 0.04f);
                return thump;
            }
            if (Has(name, "crack"))
            {
                var crack = Buffer(0.08f);
                Noise(crack, 0f, 0.07f, 1f, 0.0005f, 0.008f, 2500f, 14000f, rng);
                return crack;
            }
            if (Has(name, "rustle"))
            {
                var cloth = Buffer(0.4f);
                Noise(cloth, 0f, 0.38f, 0.6f, 0.1f, 0.1f, 800f, 4000f, rng);
                return cloth;
            }
            float travel = Has(name, "dryfire") || Has(name, "laser") || Has(name, "clack") ? 0.01f : 0.05f;
            float pitch = (Has(name, "awp") || Has(name, "m870") || Has(name, "deagle") ? 1900f : 2600f) * tune;
            bool two = Has(name, "action") || Has(name, "bolt") || Has(name, "pump") || Has(name, "magin")
                || Has(name, "lock") || Has(name, "swap") || Has(name, "pickup");
            var b = Buffer(travel + 0.3f);
            Noise(b, 0f, travel, 0.12f, travel * 0.5f, travel, 600f, 3000f, rng);
            Click(b, travel, pitch, 1f, rng);
            if (two)
                Click(b, travel + 0.09f, pitch * 0.8f, 0.7f, rng);
            if (Has(name, "laser"))
                Tone(b, travel, 0.03f, 0.3f, 4000f * tune, 4000f * tune, 0.0005f, 0.01f);
            return b;
        }

        private static void Click(float[] b, float at, float pitch, float level, System.Random rng)
        {
            Noise(b, at, 0.03f, level, 0.0005f, 0.006f, 1500f, 12000f, rng);
            Tone(b, at, 0.12f, level * 0.5f, pitch, pitch, 0.0005f, 0.025f);
            Tone(b, at, 0.08f, level * 0.3f, pitch * 2.37f, pitch * 2.37f, 0.0005f, 0.015f);
        }

        // A round landing: each surface its own grain; flesh a dull thud (a head, a thud and a snap);
        // a round passing close, a swept hiss that drops in pitch.
        private static float[] Impact(string name, float tune, System.Random rng)
        {
            var b = Buffer(0.45f);
            if (Has(name, "whiz"))
            {
                Noise(b, 0f, 0.2f, 0.5f, 0.08f, 0.04f, 1500f * tune, 7000f * tune, rng);
                Tone(b, 0f, 0.2f, 0.4f, 2200f * tune, 900f * tune, 0.08f, 0.05f);
                return b;
            }
            Surface(b, 0f, name, tune, 1f, rng);
            return b;
        }

        private static void Surface(float[] b, float at, string name, float tune, float level, System.Random rng)
        {
            if (Has(name, "metal"))
            {
                Noise(b, at, 0.04f, level * 0.6f, 0.0005f, 0.008f, 2000f, 12000f, rng);
                Tone(b, at, 0.35f, level * 0.5f, 1250f * tune, 1250f * tune, 0.0005f, 0.09f);
                Tone(b, at, 0.3f, level * 0.35f, 2730f * tune, 2730f * tune, 0.0005f, 0.06f);
            }
            else if (Has(name, "sand"))
                Noise(b, at, 0.15f, level * 0.8f, 0.003f, 0.035f, 150f, 1800f * tune, rng);
            else if (Has(name, "wood"))
            {
                Noise(b, at, 0.06f, level * 0.6f, 0.0008f, 0.012f, 300f, 5000f, rng);
                Tone(b, at, 0.12f, level * 0.6f, 520f * tune, 430f * tune, 0.0008f, 0.03f);
            }
            else if (Has(name, "body") || Has(name, "head") || Has(name, "land"))
            {
                Tone(b, at, 0.18f, level, 170f * tune, 90f * tune, 0.002f, 0.05f);
                Noise(b, at, 0.1f, level * 0.4f, 0.002f, 0.02f, 80f, 1200f, rng);
                if (Has(name, "head") || Has(name, "hard"))
                    Noise(b, at, 0.03f, level * 0.6f, 0.0005f, 0.005f, 2500f, 12000f, rng);
            }
            else
            {
                Noise(b, at, 0.1f, level, 0.0008f, 0.018f, 600f, 9000f * tune, rng);
                Tone(b, at, 0.06f, level * 0.3f, 900f * tune, 700f * tune, 0.0008f, 0.012f);
            }
        }

        // The body's own noise: a step on its surface, a landing, a rung, the cloth of raising or
        // lowering the gun and of breaking into a sprint.
        private static float[] Foley(string name, float tune, System.Random rng)
        {
            var b = Buffer(0.35f);
            if (Has(name, "aim") || Has(name, "sprint"))
            {
                bool rising = Has(name, "_in") || Has(name, "sprint");
                Noise(b, 0f, 0.3f, 0.7f, rising ? 0.15f : 0.02f, rising ? 0.05f : 0.12f, 700f * tune, 3500f, rng);
                return b;
            }
            if (Has(name, "ladder"))
            {
                Surface(b, 0f, "metal", tune * 0.6f, 1f, rng);
                return b;
            }
            // a step: heel, then toe a beat later and softer
            Surface(b, 0f, name, tune, 1f, rng);
            if (Has(name, "step"))
                Surface(b, 0.05f, name, tune * 1.1f, 0.45f, rng);
            return b;
        }

        // Grenades: the pin and spoon's pings, the throw's whoosh, bounces by surface, the blast
        // near and far, the flash's bang and its ringing, the cook's tick.
        private static float[] Nade(string name, float tune, System.Random rng, bool loop)
        {
            if (Has(name, "ring"))
            {
                float seconds = 2f;
                var ring = Buffer(seconds);
                // whole cycles in the loop so it joins without a seam
                float f = Mathf.Round(3500f * seconds) / seconds;
                Tone(ring, 0f, seconds, 0.8f, f, f, 0f, 1e6f);
                Tone(ring, 0f, seconds, 0.2f, f * 1.5f, f * 1.5f, 0f, 1e6f);
                return ring;
            }
            if (Has(name, "frag") || Has(name, "flash_pop"))
            {
                bool far = Has(name, "far");
                bool flash = Has(name, "flash");
                var boom = Buffer(far ? 2.2f : 1.6f);
                Noise(boom, 0f, far ? 2.1f : 1.5f, 1f, far ? 0.01f : 0.001f, far ? 0.5f : 0.3f, 30f,
                      flash ? 12000f : far ? 900f : 3500f, rng);
                if (!flash)
                    Tone(boom, 0f, 1f, 0.9f, 80f * tune, 38f * tune, 0.002f, 0.25f);
                return boom;
            }
            if (Has(name, "bounce"))
            {
                var tink = Buffer(0.3f);
                Surface(tink, 0f, Has(name, "concrete") ? "metal" : name, tune * 1.6f, 0.8f, rng);
                return tink;
            }
            if (Has(name, "throw"))
            {
                var whoosh = Buffer(0.3f);
                Noise(whoosh, 0f, 0.28f, 0.7f, 0.1f, 0.07f, 400f * tune, 3000f, rng);
                return whoosh;
            }
            // pin, spoon, tick: small metal
            var ping = Buffer(0.2f);
            Click(ping, 0f, (Has(name, "tick") ? 3200f : 4200f) * tune, 1f, rng);
            return ping;
        }

        // A UI cue: a note or a run of notes, rising for the good news, falling for the bad; the
        // short clicks of the menus; the heartbeat's lub-dub as a loop.
        private static float[] Ui(string name, float tune, System.Random rng, bool loop)
        {
            if (Has(name, "heartbeat"))
            {
                var beat = Buffer(0.8f);
                Tone(beat, 0f, 0.18f, 1f, 70f, 50f, 0.005f, 0.05f);
                Tone(beat, 0.22f, 0.18f, 0.7f, 62f, 45f, 0.005f, 0.05f);
                return beat;
            }
            if (Has(name, "damage"))
            {
                var hurt = Buffer(0.25f);
                Tone(hurt, 0f, 0.22f, 1f, 160f * tune, 70f * tune, 0.002f, 0.06f);
                Noise(hurt, 0f, 0.08f, 0.3f, 0.001f, 0.02f, 100f, 1500f, rng);
                return hurt;
            }
            if (Has(name, "click") || Has(name, "hover") || Has(name, "notch") || Has(name, "tab")
                || Has(name, "clack") || Has(name, "tick") || Has(name, "page") || Has(name, "slam")
                || Has(name, "toggle") || Has(name, "back") || Has(name, "range_target"))
            {
                float pitch = (Has(name, "hover") || Has(name, "notch") ? 3200f : Has(name, "slam") ? 900f : 2000f) * tune;
                if (Has(name, "off") || Has(name, "back")) pitch *= 0.75f;
                var tap = Buffer(Has(name, "slam") ? 0.3f : 0.1f);
                Click(tap, 0f, pitch, 1f, rng);
                return tap;
            }
            if (Has(name, "hit") || Has(name, "headshot"))
            {
                var tick = Buffer(0.12f);
                float f = (Has(name, "head") ? 2600f : 1800f) * tune;
                Tone(tick, 0f, 0.1f, 1f, f, f, 0.0008f, 0.025f);
                Noise(tick, 0f, 0.02f, 0.3f, 0.0005f, 0.004f, 3000f, 12000f, rng);
                return tick;
            }
            bool down = Has(name, "lose") || Has(name, "lost") || Has(name, "deny") || Has(name, "denied")
                || Has(name, "leave") || Has(name, "stop") || Has(name, "down");
            bool many = Has(name, "multi") || Has(name, "streak") || Has(name, "level") || Has(name, "rank")
                || Has(name, "medal") || Has(name, "win") || Has(name, "accolade") || Has(name, "kill");
            int notes = many ? 3 : 2;
            // a base note of its own per cue, from the letters of its name
            int h = 0;
            for (int i = 0; i < name.Length; i++) h = h * 31 + name[i];
            float root = 440f * Mathf.Pow(2f, (Mathf.Abs(h) % 12) / 12f) * tune;
            float step = 0.09f;
            var run = Buffer(notes * step + 0.35f);
            for (int n = 0; n < notes; n++)
            {
                // up a fourth (or down a minor third) a note
                float f = root * Mathf.Pow(down ? 0.84f : 1.335f, n);
                Tone(run, n * step, 0.35f, 0.8f, f, f, 0.003f, 0.09f);
                Tone(run, n * step, 0.2f, 0.2f, f * 2f, f * 2f, 0.003f, 0.05f);
            }
            if (Has(name, "alert") || Has(name, "denied") || Has(name, "deny"))
                Noise(run, 0f, 0.1f, 0.15f, 0.002f, 0.03f, 200f, 2000f, rng);
            return run;
        }

        // A map's bed: a seamless loop of air (wind: gusting, port: a low hum of machinery,
        // suburb: wind in trees with a bird now and then).
        private static float[] Bed(string name, System.Random rng)
        {
            const float seconds = 6f;
            const float join = 0.5f;
            var b = Buffer(seconds + join);
            float bright = Has(name, "wind") ? 1200f : Has(name, "port") ? 500f : 2500f;
            Noise(b, 0f, seconds + join, 0.5f, 0f, 1e6f, 40f, bright, rng);
            // slow gusts
            float rate = Has(name, "wind") ? 0.33f : 0.17f;
            for (int i = 0; i < b.Length; i++)
                b[i] *= 0.65f + 0.35f * Mathf.Sin(2f * Mathf.PI * rate * i / Rate);
            if (Has(name, "port"))
                Tone(b, 0f, seconds + join, 0.2f, 55f, 55f, 0f, 1e6f);
            if (Has(name, "suburb"))
            {
                for (int k = 0; k < 3; k++)
                {
                    float at = (float)rng.NextDouble() * (seconds - 0.5f);
                    float f = 2800f + (float)rng.NextDouble() * 1500f;
                    Tone(b, at, 0.12f, 0.12f, f, f * 1.2f, 0.01f, 0.04f);
                }
            }
            // fold the overhang over the start: the last sample runs into the first
            int loop = Frames(seconds);
            int fold = b.Length - loop;
            var outLoop = new float[loop];
            for (int i = 0; i < loop; i++)
            {
                float s = b[i];
                if (i < fold)
                {
                    float w = (float)i / fold;
                    s = s * w + b[loop + i] * (1f - w);
                }
                outLoop[i] = s;
            }
            return outLoop;
        }

        // Streaks: the UAV's rising sweep and its pings, the strike's call, the mortar's falling
        // whistle, the jet's pass, the shells' blasts, a refusal's buzz; their UI stings as notes.
        private static float[] Streak(string name, float tune, System.Random rng)
        {
            if (Has(name, "uav_up"))
            {
                var sweep = Buffer(0.9f);
                Tone(sweep, 0f, 0.85f, 0.8f, 300f * tune, 1200f * tune, 0.1f, 0.3f);
                return sweep;
            }
            if (Has(name, "uav"))
            {
                var blip = Buffer(0.3f);
                float f = (Has(name, "enemy") ? 1500f : 1000f) * tune;
                Tone(blip, 0f, 0.25f, 1f, f, f, 0.002f, 0.06f);
                return blip;
            }
            if (Has(name, "whistle"))
            {
                var fall = Buffer(1.3f);
                Tone(fall, 0f, 1.25f, 0.8f, 1800f * tune, 600f * tune, 0.2f, 0.8f);
                return fall;
            }
            if (Has(name, "jet"))
            {
                var pass = Buffer(3f);
                Noise(pass, 0f, 3f, 0.9f, 1.2f, 0.6f, 80f, 3000f * tune, rng);
                Tone(pass, 0f, 3f, 0.2f, 420f * tune, 260f * tune, 1.2f, 0.6f);
                return pass;
            }
            if (Has(name, "impact"))
            {
                var boom = Buffer(2f);
                Noise(boom, 0f, 1.9f, 1f, 0.002f, 0.4f, 25f, Has(name, "bomb") ? 2000f : 3000f, rng);
                Tone(boom, 0f, 1.2f, 1f, 70f * tune, 32f * tune, 0.003f, 0.3f);
                return boom;
            }
            if (Has(name, "denied"))
            {
                var buzz = Buffer(0.35f);
                Tone(buzz, 0f, 0.3f, 0.8f, 180f * tune, 170f * tune, 0.005f, 0.12f);
                Tone(buzz, 0f, 0.3f, 0.4f, 360f * tune, 340f * tune, 0.005f, 0.12f);
                return buzz;
            }
            return Ui(name, tune, rng, false);
        }

        // A shot's tail in a place: the report's energy dying away, longer in the open.
        private static float[] Tail(string name, System.Random rng)
        {
            float decay = Has(name, "open") ? 0.7f : Has(name, "street") ? 0.45f : Has(name, "yard") ? 0.35f : 0.25f;
            var b = Buffer(decay * 4f);
            Noise(b, 0f, decay * 4f, 0.8f, 0.02f, decay, 80f, 2500f, rng);
            return b;
        }

        // ---- The kit ----------------------------------------------------------

        private static int Frames(float seconds) => Mathf.Max(1, Mathf.RoundToInt(seconds * Rate));

        private static float[] Buffer(float seconds) => new float[Frames(seconds)];

        // Level at t seconds into a layer: a straight rise over attack, then an exponential fall.
        private static float Envelope(float t, float attack, float decay)
        {
            if (t < attack) return t / attack;
            return Mathf.Exp(-(t - attack) / decay);
        }

        /// <summary>Adds white noise between lowHz and highHz (one-pole filters) under the envelope.</summary>
        private static void Noise(float[] b, float at, float seconds, float level, float attack, float decay,
            float lowHz, float highHz, System.Random rng)
        {
            int from = Mathf.RoundToInt(at * Rate), count = Frames(seconds);
            float aHigh = Alpha(highHz), aLow = Alpha(lowHz);
            float lp = 0f, lpLow = 0f;
            for (int i = 0; i < count && from + i < b.Length; i++)
            {
                float white = (float)rng.NextDouble() * 2f - 1f;
                lp += aHigh * (white - lp);
                lpLow += aLow * (lp - lpLow);
                b[from + i] += (lp - lpLow) * level * Envelope((float)i / Rate, attack, decay);
            }
        }

        /// <summary>Adds a sine gliding from f0 to f1 (exponentially) under the envelope.</summary>
        private static void Tone(float[] b, float at, float seconds, float level, float f0, float f1, float attack, float decay)
        {
            int from = Mathf.RoundToInt(at * Rate), count = Frames(seconds);
            double phase = 0d;
            for (int i = 0; i < count && from + i < b.Length; i++)
            {
                float u = (float)i / count;
                float f = f0 * Mathf.Pow(f1 / f0, u);
                phase += 2d * Math.PI * f / Rate;
                b[from + i] += (float)Math.Sin(phase) * level * Envelope((float)i / Rate, attack, decay);
            }
        }

        private static float Alpha(float hz)
        {
            float rc = 1f / (2f * Mathf.PI * Mathf.Max(1f, hz));
            float dt = 1f / Rate;
            return dt / (rc + dt);
        }

        private static void Normalise(float[] b, float peak)
        {
            float max = 0f;
            for (int i = 0; i < b.Length; i++) max = Mathf.Max(max, Mathf.Abs(b[i]));
            if (max <= 0f) return;
            float scale = peak / max;
            for (int i = 0; i < b.Length; i++) b[i] *= scale;
        }
    }
}
