using UnityEngine;
using Solrivio.Sim;

namespace Solrivio.Game
{
/// <summary>
/// What the ammo block is to show on a frame — the pip colours (pending / lit /
/// spent / danger) and the rules that decide the face and the reload label. These
/// rules take a readout, never the snapshot.
/// </summary>
public static class AmmoBlockRules
{
    /// <summary>A pending pip's alpha: present but muted.</summary>
    public const float PipPendingAlpha = 0.4f;

    public const string ReloadingTag = "RELOADING";

    public static Color PipLit => BlockStyle.Text;
    public static Color PipSpent => BlockStyle.EmptyBlock;
    public static Color PipDanger => BlockStyle.Danger.Face;
    public static Color PipPending
        => new Color(BlockStyle.Text.r, BlockStyle.Text.g, BlockStyle.Text.b, PipPendingAlpha);

    /// <summary>The block reads danger when the mag is low, or on the last round of a
    /// gun holding more than one. A knife has no ammunition, so it never reads low.</summary>
    public static bool DangerFace(int mag, int magSize, bool knife)
    {
        if (knife || magSize <= 0) return false;
        if (LowAmmoRules.IsLow(mag, magSize)) return true;
        return mag == 1 && magSize > 1;
    }

    public static bool DangerFace(in HudReadout r)
        => !r.Reloading && DangerFace(r.Mag, r.MagSize, r.IsKnife);

    /// <summary>Block bottom status label: the reload tag while reloading, else the
    /// sight label.</summary>
    public static string LabelText(in HudReadout r)
    {
        if (r.Reloading && !r.IsKnife && r.MagSize > 0) return ReloadingTag;
        return r.SightLabel;
    }

    /// <summary>A staged (shell-by-shell) reload: reloading with a reload stage set.</summary>
    public static bool ShellReload(in HudReadout r)
        => r.Reloading && r.ReloadStage != Sim.ReloadStage.None;

    /// <summary>The round count a bulk reload is heading for: magSize (+1 chambered when
    /// a round is in the mag), capped by the rounds in hand, never below the current mag.
    /// Not reloading, or a shell reload, gives the current mag.</summary>
    public static int ReloadTarget(in HudReadout r)
    {
        if (!r.Reloading || r.IsKnife || r.MagSize <= 0 || ShellReload(in r)) return r.Mag;
        int cap = r.MagSize + (r.ChambersRound && r.Mag > 0 ? 1 : 0);
        int grow = r.Mag + (r.Reserve > 0 ? r.Reserve : 0);
        int t = cap < grow ? cap : grow;
        return t > r.Mag ? t : r.Mag;
    }

    /// <summary>When the reload's cascade begins: one reload stage (at least 0.01 s)
    /// before its end.</summary>
    public static float ReloadStart(in HudReadout r)
    {
        float stage = r.ReloadStageSeconds > 0.01f ? r.ReloadStageSeconds : 0.01f;
        return r.ReloadEnd - stage;
    }

    /// <summary>When block <paramref name="j"/> of <paramref name="count"/> lands, spread
    /// evenly between start and end; the last lands at end.</summary>
    public static float CascadeLand(int j, int count, float start, float end)
    {
        if (count <= 0) return end;
        if (j >= count - 1) return end;
        if (j < 0) j = 0;
        return start + (end - start) * (j + 1) / count;
    }

    /// <summary>Whether a pop may start at <paramref name="now"/>: never without a fire
    /// interval, always for the first, otherwise only once a fraction of the fire
    /// interval has passed since the last pop.</summary>
    public static bool PopAllowed(float now, float lastPop, float fireInterval)
    {
        if (!(fireInterval > 0f)) return false;
        if (float.IsNegativeInfinity(lastPop) || float.IsNaN(lastPop)) return true;
        return now - lastPop >= fireInterval * AmmoBlockTuning.PopMinGapFraction - 1e-5f;
    }

    /// <summary>The mag strip shows for non-hardcore guns with a magazine when the
    /// preference is on.</summary>
    public static bool StripShows(in HudReadout r, bool magStripPref)
        => !r.IsKnife && r.MagSize > 0 && !r.Hardcore && magStripPref;

    /// <summary>The numbers show on every non-hardcore magazine gun.</summary>
    public static bool NumbersShow(in HudReadout r)
        => !r.IsKnife && r.MagSize > 0 && !r.Hardcore;

    /// <summary>The reload row shows while reloading when this gun's reload cell is the
    /// row.</summary>
    public static bool ReloadRowShows(in HudReadout r, bool magStripPref)
        => r.Reloading && ReloadRowPlace(in r, magStripPref);

    /// <summary>Whether this gun's reload cell is the reload row — a magazine gun
    /// without the mag strip — regardless of reloading.</summary>
    public static bool ReloadRowPlace(in HudReadout r, bool magStripPref)
        => !r.IsKnife && r.MagSize > 0 && !StripShows(in r, magStripPref);

    /// <summary>Blocks the reload row lights: by reload fraction for a shell reload,
    /// else by the cascade's landing times. 0 when not reloading.</summary>
    public static int ReloadRowLit(in HudReadout r, int blocks)
    {
        if (!r.Reloading || r.IsKnife || r.MagSize <= 0 || blocks <= 0) return 0;
        int lit = 0;
        if (ShellReload(in r))
        {
            float f = r.ReloadFrac >= 0f ? r.ReloadFrac : 0f;
            for (int j = 0; j < blocks; j++)
                if (f >= (j + 1f) / blocks - 0.0001f) lit++;
            return lit;
        }
        float start = ReloadStart(in r);
        for (int j = 0; j < blocks; j++)
            if (r.SimTime >= CascadeLand(j, blocks, start, r.ReloadEnd)) lit++;
        return lit;
    }

    /// <summary>Whether the reload completed: a shell reload reached magSize (+1
    /// chambered when a round is in the mag) or ran out of reserve; a bulk reload grew
    /// the mag past where it started.</summary>
    public static bool ReloadFilled(in HudReadout r, int magBefore, bool shell)
    {
        if (r.IsKnife || r.MagSize <= 0) return false;
        if (shell)
        {
            int target = r.MagSize + (r.ChambersRound && r.Mag > 0 ? 1 : 0);
            return r.Mag >= target || !(r.Reserve > 0);
        }
        return r.Mag > magBefore;
    }
}
}
