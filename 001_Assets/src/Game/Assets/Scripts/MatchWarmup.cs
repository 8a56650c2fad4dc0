using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// Starts a runner's match clock once the new scene has settled: after a
    /// run of steady frames, or at the latest after MaxWaitSeconds, so a long
    /// first frame (scene build, shader upload) is never owed to the sim.
    public sealed class MatchWarmup : MonoBehaviour
    {
        /// A frame no longer than this counts as steady.
        public const float SteadyFrameSeconds = 0.1f;
        /// Steady frames in a row before the clock starts.
        public const int SteadyFramesNeeded = 3;
        /// The clock starts after this long whatever the frames did.
        public const float MaxWaitSeconds = 2f;

        GameRunner _runner;
        int _steady;
        float _waited;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            GameRunner.OnRunnerCreated += r =>
            {
                if (r.GetComponent<MatchWarmup>() == null) r.gameObject.AddComponent<MatchWarmup>();
            };
        }

        void Awake()
        {
            _runner = GetComponent<GameRunner>();
        }

        void Update()
        {
            if (_runner == null || _runner.ClockGate.Started)
            {
                enabled = false;
                return;
            }
            float dt = Time.unscaledDeltaTime;
            _waited += dt;
            _steady = dt <= SteadyFrameSeconds ? _steady + 1 : 0;
            if (_steady >= SteadyFramesNeeded || _waited >= MaxWaitSeconds)
            {
                _runner.ClockGate.Start();
                enabled = false;
            }
        }
    }
}
