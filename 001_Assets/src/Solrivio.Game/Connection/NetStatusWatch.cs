namespace Solrivio.Game;

/// <summary>The connection watch (<see cref="NetStatusTuning"/>) as a testable state machine, for a
/// client only. Each frame <see cref="Step"/> turns the state channel's snapshot and resync counters,
/// the clock and the surroundings into one answer: show, or not. A snapshot older than
/// <see cref="NetStatusTuning.StaleAfterSeconds"/> is one reason; a resync counter that stepped within
/// <see cref="NetStatusTuning.ResyncHoldSeconds"/> is the other. A resync counted on a frame that was a
/// local hitch (<see cref="LocalHitchSeconds"/>) is tallied in <see cref="LocalHitchResyncs"/> instead.</summary>
public sealed class NetStatusWatch
{
    /// <summary>A frame longer than this is the renderer stuttering, not the link.</summary>
    public const float LocalHitchSeconds = 0.25f;

    private bool _armed;
    private float _lastArrival;
    private float _lastResync = float.NegativeInfinity;
    private float _lastNow;
    private int _snapshots;
    private int _resyncs;

    /// <summary>A frame over <see cref="LocalHitchSeconds"/> — the renderer, not the link.</summary>
    public static bool IsLocalHitch(float frameSeconds) => frameSeconds > LocalHitchSeconds;

    public bool Showing { get; private set; }
    public NetStatusReason Reason { get; private set; }
    public float SnapshotAge { get; private set; }

    /// <summary>Hidden→shown transitions.</summary>
    public int Shows { get; private set; }
    /// <summary>Summed seconds spent shown.</summary>
    public float ShownSeconds { get; private set; }

    /// <summary>Resyncs counted on a local hitch frame; they do not show the warning.</summary>
    public int LocalHitchResyncs { get; private set; }

    public bool Armed => _armed;

    public void Reset()
    {
        _armed = false;
        _lastResync = float.NegativeInfinity;
        Showing = false;
        Reason = NetStatusReason.None;
        SnapshotAge = 0f;
    }

    /// <summary>Feed one frame; returns the render decision. A non-finite <paramref name="now"/> reuses
    /// the last one. <paramref name="snapshots"/> and <paramref name="resyncs"/> are the state channel's
    /// counters. <paramref name="localHitch"/> marks this client's last frame as a local hitch.</summary>
    public bool Step(float now, NetStatusRole role, int snapshots, int resyncs,
        bool photo, bool holding, bool linkClosed, bool matchOver, bool localHitch = false)
    {
        if (float.IsNaN(now) || float.IsInfinity(now)) now = _lastNow;
        if (role != NetStatusRole.Client)
        {
            Reset();
            _lastNow = now;
            return false;
        }
        if (!_armed)
        {
            _armed = true;
            _lastArrival = now;
            _snapshots = snapshots;
            _resyncs = resyncs;
            _lastResync = float.NegativeInfinity;
        }
        else
        {
            if (now < _lastArrival) _lastArrival = now;
            if (snapshots != _snapshots)
            {
                _snapshots = snapshots;
                _lastArrival = now;
            }
            if (resyncs > _resyncs)
            {
                if (localHitch) LocalHitchResyncs += resyncs - _resyncs;
                else _lastResync = now;
            }
            _resyncs = resyncs;
        }
        float age = now - _lastArrival;
        SnapshotAge = age;

        var reason = NetStatusReason.None;
        if (age > NetStatusTuning.StaleAfterSeconds) reason |= NetStatusReason.Stale;
        if (now >= _lastResync && now - _lastResync < NetStatusTuning.ResyncHoldSeconds)
            reason |= NetStatusReason.Resync;
        Reason = reason;

        bool show = reason != NetStatusReason.None && !photo && !holding && !linkClosed && !matchOver;
        if (show)
        {
            if (Showing) ShownSeconds += global::System.Math.Max(0f, now - _lastNow);
            else Shows++;
        }
        Showing = show;
        _lastNow = now;
        return show;
    }
}
