using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The menu's voice: plays the UI sounds from the shared sound bank on one unscaled source that lives
    /// across scenes, and answers every <see cref="UiFeedback"/> cue with its sound.
    /// </summary>
    public static class UiAudio
    {
        /// <summary>True silences every UI sound (photo runs, tests).</summary>
        public static bool Muted;

        /// <summary>How many UI sounds may overlap.</summary>
        public const int Voices = 6;

        static GameObject _host;
        static int _next;
        static readonly List<AudioSource> _voices = new List<AudioSource>(Voices);
        static readonly List<Pending> _pending = new List<Pending>(4);

        struct Pending
        {
            public SoundId Id;
            public float Pitch;
            public float GainDb;
            public float At;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Listen()
        {
            UiFeedback.Cue -= OnCue;
            UiFeedback.Cue += OnCue;
        }

        /// <summary>The sound a cue makes, if any.</summary>
        public static bool SoundFor(UiCue cue, out SoundId id)
        {
            switch (cue)
            {
                case UiCue.Hover: id = SoundId.UiHover; return true;
                case UiCue.FocusMove: id = SoundId.UiHover; return true;
                case UiCue.Click: id = SoundId.UiClick; return true;
                case UiCue.Confirm: id = SoundId.UiConfirmTail; return true;
                case UiCue.Back: id = SoundId.UiBack; return true;
                case UiCue.Denied: id = SoundId.UiDenied; return true;
                case UiCue.TabSwitch: id = SoundId.UiTab; return true;
                case UiCue.ToggleOn: id = SoundId.UiToggleOn; return true;
                case UiCue.ToggleOff: id = SoundId.UiToggleOff; return true;
                case UiCue.StepPrev:
                case UiCue.StepNext:
                case UiCue.SliderDetent: id = SoundId.UiNotch; return true;
                case UiCue.PageEnter: id = SoundId.UiPageIn; return true;
                case UiCue.ModalOpen: id = SoundId.UiPageIn; return true;
                case UiCue.ModalClose: id = SoundId.UiBack; return true;
                case UiCue.XpTick: id = SoundId.UiXpTick; return true;
                case UiCue.LevelUp: id = SoundId.UiLevelUp; return true;
                case UiCue.RankUp: id = SoundId.UiRankUp; return true;
                case UiCue.LobbyJoin: id = SoundId.UiLobbyJoin; return true;
                case UiCue.LobbyLeave: id = SoundId.UiLobbyLeave; return true;
                case UiCue.Ready: id = SoundId.UiReady; return true;
                case UiCue.MatchStart: id = SoundId.UiMatchStart; return true;
                case UiCue.JoinConnected: id = SoundId.UiConfirmTail; return true;
                case UiCue.JoinFailed: id = SoundId.UiDenied; return true;
                default: id = SoundId.UiClick; return false;
            }
        }

        static void OnCue(UiCue cue, float value)
        {
            SoundId id;
            if (!SoundFor(cue, out id)) return;
            UiLadderStep step;
            float db = UiSoundLadder.TryGet(id, out step) ? step.Db : 0f;
            // A cue with a position (a slider's, a tab's) rises in pitch along it.
            float pitch = 1f + 0.12f * Mathf.Clamp01(value);
            Play(id, pitch, db, 0f);
        }

        /// <summary>Play a UI sound at a pitch and gain, after a delay in seconds.</summary>
        public static void Play(SoundId id, float pitch, float gainDb, float delay)
        {
            if (Muted) return;
            if (delay > 0f)
            {
                _pending.Add(new Pending { Id = id, Pitch = pitch, GainDb = gainDb, At = Time.unscaledTime + delay });
                Host();
                return;
            }
            AudioClip clip = SoundBank.Shared.Pick(id);
            if (clip == null) return;
            AudioSource source = Free();
            source.clip = clip;
            source.pitch = pitch > 0f ? pitch : 1f;
            source.volume = Mathf.Clamp01(Mathf.Pow(10f, gainDb / 20f));
            source.Play();
        }

        /// <summary>A voice not playing now; a new one while fewer than <see cref="Voices"/> exist.</summary>
        static AudioSource Free()
        {
            Host();
            for (int i = 0; i < _voices.Count; i++)
                if (_voices[i] != null && !_voices[i].isPlaying) return _voices[i];
            if (_voices.Count < Voices) return AddVoice();
            _next = (_next + 1) % _voices.Count;
            return _voices[_next];
        }

        static AudioSource AddVoice()
        {
            AudioSource source = _host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            _voices.Add(source);
            return source;
        }

        static GameObject Host()
        {
            if (_host != null) return _host;
            _voices.Clear();
            _host = new GameObject("Ui Audio");
            Object.DontDestroyOnLoad(_host);
            _host.AddComponent<UiAudioClock>();
            return _host;
        }

        /// <summary>Plays the delayed sounds whose time came.</summary>
        internal static void Tick()
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime < _pending[i].At) continue;
                Pending p = _pending[i];
                _pending.RemoveAt(i);
                Play(p.Id, p.Pitch, p.GainDb, 0f);
            }
        }
    }

    /// <summary>Runs the delayed UI sounds on unscaled time.</summary>
    public sealed class UiAudioClock : MonoBehaviour
    {
        void Update()
        {
            UiAudio.Tick();
        }
    }
}
