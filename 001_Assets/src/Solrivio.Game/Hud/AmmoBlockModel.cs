using UnityEngine;
using UnityEngine.UI;
using Solrivio.Sim;

namespace Solrivio.Game
{
/// <summary>
/// The ammunition block's motion state: what makes the block move. Drawing is
/// done elsewhere; this type decides only what was added or spent since the last
/// observed frame, and how the block moves, so it does no Unity rendering and can
/// be pumped directly from a test.
///
/// A gun change arrives with a drop; a swap-out fades and slides the block away;
/// death or match end fades the whole block. A shot kicks the numeral and, when the
/// strip loses a pip, pops that pip. A finished reload leaves a fading tail on the
/// reload row.
/// </summary>
public sealed class AmmoBlockModel
{
    public const int MaxPops = 4;
    public const int BaseCapacity = 48;
    public const int LiveCapacity = 48;

    public HudPop Kick;
    public HudPop Silhouette;

    public float Visibility { get; private set; }
    public int Shots { get; private set; }
    public int Pops { get; private set; }
    public int Arrivals { get; private set; }

    private bool _seen;
    private int _bodyId = int.MinValue;
    private int _gun = int.MinValue;
    private int _slot = int.MinValue;
    private int _lastMag;
    private bool _lastSwappingOut;
    private float _lastNow;
    private bool _exiting;
    private float _exitStart;
    private float _enterStart = float.NegativeInfinity;
    private readonly int[] _popPip = new int[MaxPops];
    private readonly float[] _popStart = new float[MaxPops];
    private readonly bool[] _popDanger = new bool[MaxPops];
    private int _popNext;
    private float _lastPop = float.NegativeInfinity;
    private bool _wasReloading;
    private bool _wasShell;
    private int _tailLit;
    private float _tailStart = float.NegativeInfinity;

    public AmmoBlockModel() => Reset();

    public void Reset()
    {
        _seen = false;
        _bodyId = int.MinValue;
        _gun = int.MinValue;
        _slot = int.MinValue;
        _lastMag = 0;
        _lastSwappingOut = false;
        _lastNow = 0f;
        _exiting = false;
        _exitStart = 0f;
        _enterStart = float.NegativeInfinity;
        for (int i = 0; i < MaxPops; i++)
        {
            _popPip[i] = -1;
            _popStart[i] = float.NegativeInfinity;
            _popDanger[i] = false;
        }
        _popNext = 0;
        _lastPop = float.NegativeInfinity;
        _wasReloading = false;
        _wasShell = false;
        _tailLit = 0;
        _tailStart = float.NegativeInfinity;
        Kick.Clear();
        Silhouette.Clear();
        Visibility = 0f;
        Shots = 0;
        Pops = 0;
        Arrivals = 0;
    }

    /// <summary>The block shows while the local body lives and the match is open.</summary>
    public static bool Wanted(in HudReadout r)
        => r.Valid && r.Alive && r.Present && !r.MatchOver;

    /// <summary>Fold one drawn readout in. A first readout (or a new body) settles
    /// without motion. A gun or slot change arrives; a swap-out onset starts the exit,
    /// and its end arrives again. A mag drop outside a reload is a shot. The end of a
    /// reload opens the reload row's tail.</summary>
    public void Observe(in HudReadout r)
    {
        float now = r.Now;
        if (!r.Valid) { Reset(); return; }

        bool wanted = Wanted(in r);
        if (!_seen || r.BodyId != _bodyId)
        {
            Reset();
            _seen = true;
            _bodyId = r.BodyId;
            _gun = r.WeaponIndex;
            _slot = r.Slot;
            _lastMag = r.Mag;
            _lastSwappingOut = r.Phase == WeaponPhase.SwappingOut;
            _lastNow = now;
            Visibility = wanted ? 1f : 0f;
            NoteReload(in r);
            return;
        }

        float dt = now - _lastNow;
        if (!(dt > 0f)) dt = 0f;
        if (dt > 0.1f) dt = 0.1f;
        _lastNow = now;

        // The presentation fade towards shown or hidden.
        float fadeSeconds = UiMotion.FadeSeconds(AmmoBlockTuning.DeathFadeSeconds);
        float target = wanted ? 1f : 0f;
        Visibility = fadeSeconds > 0f
            ? Mathf.MoveTowards(Visibility, target, dt / fadeSeconds)
            : target;

        bool swapping = r.Phase == WeaponPhase.SwappingOut;
        if (r.WeaponIndex != _gun || r.Slot != _slot)
        {
            _gun = r.WeaponIndex;
            _slot = r.Slot;
            _lastMag = r.Mag;
            _exiting = false;
            if (Visibility > 0f && wanted)
                Arrive(now);
            _lastSwappingOut = swapping;
            _tailStart = float.NegativeInfinity;
            NoteReload(in r);
            return;
        }

        // Swap-out onset starts the exit; its end arrives the block again.
        if (swapping && !_lastSwappingOut && Visibility > 0f)
        {
            _exiting = true;
            _exitStart = now;
        }
        else if (!swapping && _exiting)
        {
            _exiting = false;
            Arrive(now);
        }
        _lastSwappingOut = swapping;

        // Mag decreases outside a reload are spent rounds.
        if (r.Mag < _lastMag && !r.Reloading && r.Alive && !r.IsKnife) Shot(in r, now);

        // The end of a reload opens the reload row's tail.
        if (_wasReloading && !r.Reloading)
        {
            _tailStart = now;
            if (AmmoBlockRules.ReloadFilled(in r, _lastMag, _wasShell))
                _tailLit = AmmoBlockTuning.ReloadRowBlocks;
        }

        NoteReload(in r);
        _lastMag = r.Mag;
    }

    private void NoteReload(in HudReadout r)
    {
        _wasReloading = r.Reloading;
        if (!r.Reloading) return;
        _wasShell = AmmoBlockRules.ShellReload(in r);
        _tailLit = AmmoBlockRules.ReloadRowLit(in r, AmmoBlockTuning.ReloadRowBlocks);
        // A running reload has no tail.
        _tailStart = float.NegativeInfinity;
    }

    // ---------- the reload row's tail ----------

    /// <summary>The reload row's alpha after the reload ends: opaque at the start,
    /// easing out to 0 over the tail time; 0 when no tail is open.</summary>
    public float ReloadTailAlpha(float now)
    {
        if (float.IsNegativeInfinity(_tailStart)) return 0f;
        float total = UiMotion.FadeSeconds(AmmoBlockTuning.ReloadTailSeconds);
        if (!(total > 0f)) return 0f;
        float elapsed = now - _tailStart;
        if (!(elapsed > 0f)) return 1f;
        if (elapsed >= total) return 0f;
        return 1f - UiMotion.InQuad(elapsed / total);
    }

    /// <summary>Blocks the row lights over its tail. FillReloadRow lights
    /// from it.</summary>
    public int ReloadTailLit => _tailLit;

    // ---------- presentation motion ----------

    private void Arrive(float now)
    {
        _enterStart = now;
        Silhouette.Fire(AmmoBlockTuning.SwapSilhouettePeak, now, UiMotion.Drop, 0f);
        Arrivals++;
    }

    /// <summary>A round spent: the numeral kicks, and when the strip lost a pip and a
    /// pop is allowed, that pip pops.</summary>
    private void Shot(in HudReadout r, float now)
    {
        Shots++;
        Kick.Fire(UiMotion.NumeralKick(r.FireInterval), now, UiMotion.NumeralKickRecipe, 0f);
        int before = r.MagStrip.Lit(_lastMag), after = r.MagStrip.Lit(r.Mag);
        if (after >= before) return;
        if (!AmmoBlockRules.PopAllowed(now, _lastPop, r.FireInterval)) return;

        StartPop(after, now, AmmoBlockRules.DangerFace(_lastMag, r.MagSize, r.IsKnife));
    }

    private void StartPop(int pip, float now, bool danger)
    {
        _popPip[_popNext] = pip;
        _popStart[_popNext] = now;
        _popDanger[_popNext] = danger;
        _popNext = (_popNext + 1) % MaxPops;
        _lastPop = now;
        Pops++;
    }

    /// <summary>Staging: show the readout settled. A nonzero
    /// <paramref name="tSeconds"/> places the motion that far in: the arrival for a
    /// swapping readout, otherwise the kick and pop of the last round spent.</summary>
    public void Stage(in HudReadout r, float tSeconds)
    {
        Reset();
        if (!r.Valid) return;
        _seen = true;
        _bodyId = r.BodyId;
        _gun = r.WeaponIndex;
        _slot = r.Slot;
        _lastMag = r.Mag;
        _lastNow = r.Now;
        Visibility = Wanted(in r) ? 1f : 0f;
        if (Visibility <= 0f || r.IsKnife) return;

        float age = tSeconds > 0f ? tSeconds : 0f;
        float enter = r.Now - age;
        if (r.SwapFrac >= 0f) { Arrive(enter); return; }

        if (!r.Reloading && r.MagSize > 0 && r.Mag < r.MagSize)
        {
            Shots++;
            Kick.Fire(UiMotion.NumeralKick(r.FireInterval), enter, UiMotion.NumeralKickRecipe, 0f);
            StartPop(r.MagStrip.Lit(r.Mag), enter,
                     AmmoBlockRules.DangerFace(r.Mag + 1, r.MagSize, false));
        }
    }

    // ---------- state for the builder ----------

    public bool Exiting => _exiting;

    public float SwapAlpha(float now)
    {
        if (_exiting)
            return 1f - Mathf.Clamp01(UiMotion.Progress(UiMotion.Fade, now - _exitStart));
        return UiMotion.AlphaAt(UiMotion.Drop, now - _enterStart);
    }

    public Vector2 SwapOffset(float now)
    {
        if (UiMotion.Reduced) return Vector2.zero;
        if (_exiting)
        {
            float drop = Mathf.Clamp01(UiMotion.Progress(UiMotion.Fade, now - _exitStart));
            return new Vector2(0f, -UiMotion.Drop.Offset.y * drop);
        }
        return UiMotion.OffsetAt(UiMotion.Drop, now - _enterStart);
    }

    public bool SwapMoving(float now)
        => _exiting || !UiMotion.Done(UiMotion.Drop, now - _enterStart);

    private bool PopLive(int i, float now)
        => _popPip[i] >= 0 && !UiMotion.Done(UiMotion.Pop, now - _popStart[i]);

    /// <summary>The strip's pips for this frame. The base layer holds the lit rounds
    /// (danger-coloured when low), the pips a reload is adding (spent until their
    /// landing, then pending) and spent pips beyond. The live layer holds the last
    /// round's flash, the landing fades of reload pips and the popping pips.</summary>
    public void FillStrip(in HudReadout r, float lastRoundAlpha,
                          AmmoPipDraw[] baseOut, out int baseCount,
                          AmmoPipDraw[] liveOut, out int liveCount)
    {
        baseCount = 0; liveCount = 0;
        if (r.IsKnife || r.MagSize <= 0) return;

        var strip = r.MagStrip;
        int target = AmmoBlockRules.ReloadTarget(in r);
        bool shell = AmmoBlockRules.ShellReload(in r);
        int magLit = strip.Lit(r.Mag);
        int targetLit = magLit;
        if (r.Reloading)
        {
            if (shell)
            {
                // A settling shell reload adds the one pip it still owes.
                int magSize = r.MagSize + (r.ChambersRound && r.Mag > 0 ? 1 : 0);
                if (r.ReloadStage == ReloadStage.Insert && r.Mag < magSize && r.Reserve > 0)
                    targetLit = magLit + 1;
            }
            else targetLit = strip.Lit(target);
        }

        int n = strip.CountFor(r.Mag > target ? r.Mag : target);
        if (targetLit > n) n = targetLit;
        if (n > baseOut.Length) n = baseOut.Length;

        int magPips = strip.Lit(r.Mag);
        bool danger = AmmoBlockRules.DangerFace(in r);
        // The last round of a multi-round gun flashes on the live layer.
        bool last = r.Mag == 1 && r.MagSize > 1 && !r.Reloading;
        float pipDepth = AmmoBlockTuning.PipDepth;
        float pipW = strip.PipWidth;
        float pipH = strip.PipHeight;
        Color face = danger ? AmmoBlockRules.PipDanger : AmmoBlockRules.PipLit;
        float simTime = r.SimTime;
        float fillDur = UiMotion.Seconds(UiMotion.Fill);
        float joinStart = AmmoBlockRules.ReloadStart(in r);
        int supplyGain = targetLit - magLit;   // rounds the reload is adding
        for (int i = 0; i < n; i++)
        {
            float x = strip.PipX(i);
            if (i < magPips)
            {
                if (last && i == magPips - 1)
                {
                    baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, pipW, pipH,
                                                          AmmoBlockRules.PipSpent, 0f, 1f);
                    if (liveCount < liveOut.Length)
                        liveOut[liveCount++] = AmmoPipDraw.At(x, 0f, pipW, pipH, face,
                                                              pipDepth, lastRoundAlpha);
                }
                else
                    baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, pipW, pipH, face, pipDepth, 1f);
            }
            else if (i >= magLit && i < targetLit)
            {
                // A pip the reload is adding: spent until it lands, fading in as
                // pending on the live layer, then pending on the base.
                float land = shell
                    ? r.ReloadEnd
                    : AmmoBlockRules.CascadeLand(i - magLit, supplyGain, joinStart, r.ReloadEnd);
                float local = simTime - (land - fillDur);
                if (local >= fillDur)
                {
                    baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, pipW, pipH,
                                                          AmmoBlockRules.PipPending, 0f, 1f);
                }
                else
                {
                    baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, pipW, pipH,
                                                          AmmoBlockRules.PipSpent, 0f, 1f);
                    if (local >= 0f && liveCount < liveOut.Length)
                    {
                        Vector2 fo = UiMotion.OffsetAt(UiMotion.Fill, local);
                        liveOut[liveCount++] = AmmoPipDraw.At(x, fo.y, pipW, pipH,
                                                              AmmoBlockRules.PipPending, 0f,
                                                              UiMotion.AlphaAt(UiMotion.Fill, local));
                    }
                }
            }
            else
            {
                baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, pipW, pipH,
                                                      AmmoBlockRules.PipSpent, 0f, 1f);
            }
        }

        // Popping pips ride the live layer above their spent places.
        float beat = r.Now;
        for (int k = 0; k < MaxPops; k++)
        {
            if (!PopLive(k, beat) || liveCount >= liveOut.Length) continue;
            int p = _popPip[k];
            if (p < magPips || p >= n) continue;
            float local = beat - _popStart[k];
            if (local < 0f) continue;
            Vector2 o = UiMotion.OffsetAt(UiMotion.Pop, local);
            Color popFace = _popDanger[k] ? AmmoBlockRules.PipDanger : AmmoBlockRules.PipLit;
            liveOut[liveCount++] = AmmoPipDraw.At(strip.PipX(p), o.y, pipW, pipH,
                                                  popFace, pipDepth,
                                                  UiMotion.AlphaAt(UiMotion.Pop, local));
        }
    }

    /// <summary>The reload row's blocks, packed from the row's left edge: while
    /// reloading they light by reload fraction (shell) or by cascade landing; after the
    /// reload the tail shows its lit blocks until it fades.</summary>
    public void FillReloadRow(in HudReadout r,
                              AmmoPipDraw[] baseOut, out int baseCount,
                              AmmoPipDraw[] liveOut, out int liveCount)
    {
        baseCount = 0; liveCount = 0;
        if (r.IsKnife || r.MagSize <= 0) return;
        bool reloading = r.Reloading;
        if (!reloading && !(ReloadTailAlpha(r.Now) > 0f)) return;
        int blocks = AmmoBlockTuning.ReloadRowBlocks;
        if (blocks <= 0) return;
        if (blocks > baseOut.Length) blocks = baseOut.Length;

        float w = AmmoBlockLayout.ReloadBlockWidth(blocks);
        float h = HudCoreTuning.PipHeight;
        float pitch = w + HudCoreTuning.PipGap;
        float depth = AmmoBlockTuning.PipDepth;
        if (!reloading)
        {
            // The tail after the reload ends.
            for (int i = 0; i < blocks; i++)
            {
                float x = i * pitch;
                baseOut[baseCount++] = i < _tailLit
                    ? AmmoPipDraw.At(x, 0f, w, h, AmmoBlockRules.PipLit, depth, 1f)
                    : AmmoPipDraw.At(x, 0f, w, h, AmmoBlockRules.PipSpent, 0f, 1f);
            }
        }
        else
        {
            // A shell reload lights by reload fraction; a bulk reload lights each
            // block as its cascade lands, fading in on the live layer.
            bool shell = AmmoBlockRules.ShellReload(in r);
            float join = AmmoBlockRules.ReloadStart(in r);
            float seg = UiMotion.Seconds(UiMotion.Fill);
            float frac = r.ReloadFrac >= 0f ? r.ReloadFrac : 0f;
            for (int i = 0; i < blocks; i++)
            {
                float x = i * pitch;
                if (shell)
                {
                    bool live = frac >= (i + 1f) / blocks - 0.0001f;
                    baseOut[baseCount++] = live
                        ? AmmoPipDraw.At(x, 0f, w, h, AmmoBlockRules.PipLit, depth, 1f)
                        : AmmoPipDraw.At(x, 0f, w, h, AmmoBlockRules.PipSpent, 0f, 1f);
                    continue;
                }
                float land = AmmoBlockRules.CascadeLand(i, blocks, join, r.ReloadEnd);
                float local = r.SimTime - (land - seg);
                if (local >= seg)
                {
                    baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, w, h, AmmoBlockRules.PipLit, depth, 1f);
                    continue;
                }
                baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, w, h, AmmoBlockRules.PipSpent, 0f, 1f);
                if (local < 0f || liveCount >= liveOut.Length) continue;
                Vector2 o = UiMotion.OffsetAt(UiMotion.Fill, local);
                liveOut[liveCount++] = AmmoPipDraw.At(x, o.y, w, h, AmmoBlockRules.PipLit, depth,
                                                      UiMotion.AlphaAt(UiMotion.Fill, local));
            }
            return;
        }
    }
}
}
