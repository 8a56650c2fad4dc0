using System;
using System.Collections.Generic;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// The one table of every HUD lane: which corner or edge of the screen
    /// the block owns and how big that lane is allowed to grow. Every
    /// rectangle a HUD element can occupy, at every HUD scale and canvas,
    /// stays inside the canvas and clear of every other block.
    /// </summary>
    public static class HudLanes
    {
        /// <summary>The fourteen lanes, each one set of screen space. The
        /// lower centre lanes come first, then the top centre ones.</summary>
        public enum Lane
        {
            /// <summary>Teammate name: the lower centre band closest under
            /// the screen centre.</summary>
            TeammateName,
            /// <summary>Medal strip: left of centre in the kill card band.</summary>
            Medals,
            /// <summary>Kill-confirm card: lower centre band.</summary>
            KillCard,
            /// <summary>Pickup prompt: the lower centre band below the kill
            /// card.</summary>
            Pickup,
            /// <summary>Score block: top centre.</summary>
            ScoreBlock,
            /// <summary>Mode tag, directly under the score block.</summary>
            ModeTag,
            /// <summary>Banner lane: top centre, under the mode tag.</summary>
            Banner,
            /// <summary>Health plate: bottom left.</summary>
            HealthPlate,
            /// <summary>Ammo plate: bottom right.</summary>
            AmmoPlate,
            /// <summary>Tile row: bottom right, over the ammo plate.</summary>
            TileRow,
            /// <summary>Streak pips: bottom right, over the tile row.</summary>
            StreakPips,
            /// <summary>Minimap: top left.</summary>
            Minimap,
            /// <summary>Kill feed: top right.</summary>
            KillFeed,
            /// <summary>KC tag moment: right side, in its own band.</summary>
            KcMoment,
        }

        /// <summary>One block's placed rectangle and the cluster it belongs
        /// to.</summary>
        public struct Placed
        {
            public Lane Lane;
            public string Name;
            public Rect Rect;
            public int Cluster;
        }

        /// <summary>Reference canvas and block sizes, in canvas units.</summary>
        public const float ReferenceWidth = 1920f;
        public const float ReferenceHeight = 1080f;
        public const float Frame = 40f;
        public const float TopMargin = 24f;
        public const float ClusterGap = 12f;
        public const float HealthWidth = 318f;
        public const float HealthHeight = 72f;
        public const float AmmoWidth = 318f;
        public const float AmmoHeight = 120f;
        public const float TileRowGap = 12f;
        public const float TileRowWidth = 276f;
        public const float TileRowHeight = 48f;
        public const float TileRowY = Frame + AmmoHeight + ClusterGap;
        public const float StreakPipsGap = 6f;
        public const float StreakPipSize = 6f;
        public const float StreakPipsWidth = 105f;
        public const float StreakPipsY = 226f;
        public const float MinimapSize = 248f;
        public const float FeedRowHeight = 30f;
        public const float FeedRowStep = 36f;
        public const int FeedMaxRows = 5;
        public const float FeedMaxWidth = 620f;
        public const float FeedMinRowWidth = 350f;
        public const float FeedUnderScoreGap = 16f;
        public const float ScorePlateHeight = 60f;
        public const float ScoreProgressGap = 3f;
        public const float ScoreProgressHeight = 6f;
        public const float ScoreBlockWidth = 400f;
        public const float ModeTagWidth = 400f;
        public const float BannerMaxWidth = 760f;
        public const float BannerMinWidth = 420f;
        public const float TeammateNameWidth = 480f;
        public const float MedalStripWidth = 144f;
        public const float ViewmodelSightX = 118f;
        public const float ViewmodelGap = 28f;
        public const float KillCardWidth = 390f;
        public const float KillCardHeight = 44f;
        public const float KillCardRightX = 90f;
        public const float KillCardCentreX = -105f;
        public const float KillCardLeftX = -300f;
        public const float MedalCardGap = 12f;
        public const float MedalLineMaxWidth = 480f;
        public const float MedalLineLeftX = -390f;
        public const float MedalCentreX = -384f;
        public const float PickupWidth = 640f;
        public const float CalloutLaneY = -260f;
        public const float CalloutRightX = -Frame;
        public const float KcMomentHeight = 42f;
        public const float KcMomentWidth = 620f;
        /// <summary>Clusters a placed block belongs to; blocks of different
        /// clusters keep a gap between them.</summary>
        public const int ClusterBottomLeft = 0;
        public const int ClusterBottomRight = 1;
        public const int ClusterTopLeft = 2;
        public const int ClusterTopRight = 3;
        public const int ClusterTopCentre = 4;
        public const int ClusterCentre = 5;
        public const int ClusterKcMoment = 6;

        /// <summary>Vertical bands the centre and top centre lanes may paint
        /// into.</summary>
        public static readonly HudBand TeammateNameBand = new HudBand(56f, 80f);
        public static readonly HudBand KillCardBand = new HudBand(166f, 210f);
        public static readonly HudBand MedalBand = KillCardBand;
        public static readonly HudBand PickupBand = new HudBand(236f, 270f);
        public static readonly HudBand ScoreBand = new HudBand(24f, 93f);
        public static readonly HudBand ModeTagBand = new HudBand(96f, 114f);
        public static readonly HudBand BannerBand = new HudBand(140f, 204f);
        public static readonly HudBand KcMomentBand = new HudBand(338f, 380f);
        /// <summary>First kill feed row that reaches down into the banner
        /// band; rows from here on sit beside the banner.</summary>
        public static readonly int FirstFeedRowBesideBanner = ComputeFirstFeedRowBesideBanner();

        /// <summary>The gap between clusters, shrunk with a HUD scale under
        /// 100 %.</summary>
        public static float ClusterGapAt(float scale) => ClusterGap * Mathf.Min(1f, SafeScale(scale));

        public static bool IsLowerCentre(Lane lane) => lane <= Lane.Pickup || lane == Lane.KcMoment;

        public static bool IsTopCentre(Lane lane) => lane >= Lane.ScoreBlock && lane <= Lane.Banner;

        /// <summary>Everything this block may paint into.</summary>
        public static HudBand Band(Lane lane)
        {
            switch (lane)
            {
                case Lane.TeammateName: return TeammateNameBand;
                case Lane.Medals: return MedalBand;
                case Lane.KillCard: return KillCardBand;
                case Lane.Pickup: return PickupBand;
                case Lane.ScoreBlock: return ScoreBand;
                case Lane.ModeTag: return ModeTagBand;
                case Lane.Banner: return BannerBand;
                case Lane.KcMoment: return KcMomentBand;
                default: return new HudBand(0f, 0f);
            }
        }

        /// <summary>Placement and maximum size for a block, as its
        /// RectTransform sets them.</summary>
        public static HudSlot Slot(Lane lane)
        {
            var l = new Vector2(0f, 0f);
            var r = new Vector2(1f, 0f);
            var t = new Vector2(0f, 1f);
            var tr = new Vector2(1f, 1f);
            var mid = new Vector2(.5f, .5f);
            switch (lane)
            {
                case Lane.HealthPlate: return new HudSlot(l, l, new Vector2(Frame, Frame), new Vector2(HealthWidth, HealthHeight), true);
                case Lane.AmmoPlate: return new HudSlot(r, r, new Vector2(CalloutRightX, Frame), new Vector2(AmmoWidth, AmmoHeight), true);
                case Lane.TileRow: return new HudSlot(r, r, new Vector2(CalloutRightX, TileRowY), new Vector2(TileRowWidth, TileRowHeight), true);
                case Lane.StreakPips: return new HudSlot(r, r, new Vector2(CalloutRightX, StreakPipsY), new Vector2(StreakPipsWidth, StreakPipSize), true);
                case Lane.Minimap: return new HudSlot(t, t, new Vector2(Frame, -TopMargin), new Vector2(MinimapSize, MinimapSize), true);
                case Lane.KillFeed: return new HudSlot(tr, tr, new Vector2(CalloutRightX, -TopMargin), new Vector2(FeedMaxWidth, FeedRowsHeight(FeedMaxRows)), true);
                case Lane.ScoreBlock: return TopCentreSlot(ScoreBand, ScoreBlockWidth);
                case Lane.ModeTag: return TopCentreSlot(ModeTagBand, ModeTagWidth);
                case Lane.Banner: return TopCentreSlot(BannerBand, BannerMaxWidth);
                case Lane.TeammateName: return CentreSlot(TeammateNameBand, 0f, TeammateNameWidth);
                case Lane.Medals: return CentreSlot(MedalBand, MedalCentreX, MedalStripWidth);
                case Lane.KillCard: return CentreSlot(KillCardBand, KillCardCentreX, KillCardWidth);
                case Lane.Pickup: return CentreSlot(PickupBand, 0f, PickupWidth);
                case Lane.KcMoment: return new HudSlot(mid, tr, new Vector2(CalloutRightX, -KcMomentBand.Top), new Vector2(KcMomentWidth, KcMomentBand.Height), false);
                default: return new HudSlot(mid, mid, Vector2.zero, Vector2.zero, false);
            }
        }

        private static HudSlot TopCentreSlot(HudBand band, float width) => new HudSlot(new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -band.Top), new Vector2(width, band.Height), true);

        private static HudSlot CentreSlot(HudBand band, float centreX, float width) => new HudSlot(new Vector2(.5f, .5f), new Vector2(.5f, 1f), new Vector2(centreX, -band.Top), new Vector2(width, band.Height), false);

        /// <summary>Total vertical extent of a kill feed stack that has
        /// <paramref name="rows"/> lines at <see cref="FeedRowStep"/>
        /// spacing.</summary>
        public static float FeedRowsHeight(int rows) => rows <= 0 ? 0f : (rows - 1) * FeedRowStep + FeedRowHeight;

        /// <summary>How many leading feed rows end above the banner band.</summary>
        private static int ComputeFirstFeedRowBesideBanner()
        {
            int row;
            for (row = 0; row < FeedMaxRows; row++)
                if (TopMargin + row * FeedRowStep + FeedRowHeight > BannerBand.Top)
                    break;
            return row;
        }

        public static float FrameWidth(float canvasWidth, float scale) => canvasWidth / SafeScale(scale);

        /// <summary>The widest a kill feed row may run beside the score
        /// block.</summary>
        public static float FeedWidth(float canvasWidth, float scale)
        {
            var frame = FrameWidth(canvasWidth, scale);
            var bound = frame * .5f - Frame - ScoreBlockWidth * .5f - FeedUnderScoreGap;
            return Mathf.Min(FeedMaxWidth, bound);
        }

        /// <summary>How many feed rows show at this scale and canvas: all of
        /// them while the banner beside the full feed keeps its floor and is
        /// no narrower on screen than at 100 %, otherwise only the rows above
        /// the banner.</summary>
        public static int FeedRows(float canvasWidth, float scale)
        {
            var applied = SafeScale(scale);
            var room = BannerBesideFullFeed(FrameWidth(canvasWidth, applied));
            if (room < BannerMinWidth - Slack) return FirstFeedRowBesideBanner;
            if (applied <= 1f) return FeedMaxRows;
            if (room * applied < BannerWidth(canvasWidth, 1f) - Slack) return FirstFeedRowBesideBanner;
            return FeedMaxRows;
        }

        /// <summary>Banner width that leaves room for feed rows of their
        /// minimum width on either side.</summary>
        private static float BannerBesideFullFeed(float frameWidth) => Mathf.Min(BannerMaxWidth, frameWidth - 2f * (Frame + FeedMinRowWidth + ClusterGap));

        private static float BannerBesideMinimap(float frameWidth) => Mathf.Min(BannerMaxWidth, frameWidth - 2f * (Frame + MinimapSize + ClusterGap));

        /// <summary>The banner lane width at this scale, in unscaled
        /// units.</summary>
        public static float BannerWidth(float canvasWidth, float scale) => BannerOnScreen(canvasWidth, scale) / SafeScale(scale);

        /// <summary>The banner's width in screen pixels at this scale: above
        /// 100 % the smallest room at this or any larger percent up to
        /// <see cref="MaxHudScale"/>, so it never shrinks as the scale
        /// grows.</summary>
        public static float BannerOnScreen(float canvasWidth, float scale)
        {
            var applied = SafeScale(scale);
            var width = BannerRoomOnScreen(canvasWidth, applied);
            if (applied <= 1f) return width;
            var last = Mathf.FloorToInt(MaxHudScale * 100f + .5f);
            for (int pct = Mathf.FloorToInt(applied * 100f + .01f) + 1; pct <= last; pct++) width = Mathf.Min(width, BannerRoomOnScreen(canvasWidth, pct / 100f));
            return width;
        }

        private static float BannerRoomOnScreen(float canvasWidth, float scale)
        {
            var frame = FrameWidth(canvasWidth, scale);
            return (FeedRows(canvasWidth, scale) >= FeedMaxRows ? BannerBesideFullFeed(frame) : BannerBesideMinimap(frame)) * scale;
        }

        /// <summary>Width of the feed rows beside the banner; zero when those
        /// rows are not shown.</summary>
        public static float FeedWidthBesideBanner(float canvasWidth, float scale)
        {
            if (FeedRows(canvasWidth, scale) < FeedMaxRows) return 0f;
            var bound = FrameWidth(canvasWidth, scale) * .5f - Frame - BannerWidth(canvasWidth, scale) * .5f - ClusterGap;
            return Mathf.Min(FeedWidth(canvasWidth, scale), bound);
        }

        /// <summary>One stack row's maximum width: the full front width for
        /// the rows above the banner, the reduced width for the rows beside
        /// it. Zero where the row is not drawn.</summary>
        public static float FeedRowWidth(int row, float canvasWidth, float scale)
        {
            if (row < 0 || row >= FeedRows(canvasWidth, scale)) return 0f;
            return row < FirstFeedRowBesideBanner ? FeedWidth(canvasWidth, scale) : FeedWidthBesideBanner(canvasWidth, scale);
        }

        /// <summary>The canvas size CanvasScaler lays out for this screen
        /// against the 1920x1080 reference, with WidthOrHeight at
        /// <paramref name="match"/>.</summary>
        public static Vector2 CanvasSize(float screenWidth, float screenHeight, float match = 1f)
        {
            if (!(screenWidth > 0f) || !(screenHeight > 0f)) return new Vector2(ReferenceWidth, ReferenceHeight);
            var logW = Mathf.Log(screenWidth / ReferenceWidth, 2f);
            var logH = Mathf.Log(screenHeight / ReferenceHeight, 2f);
            var scale = Mathf.Pow(2f, Mathf.Lerp(logW, logH, Mathf.Clamp01(match)));
            if (!(scale > 0f) || float.IsInfinity(scale)) scale = 1f;
            return new Vector2(screenWidth / scale, screenHeight / scale);
        }

        private static float SafeScale(float scale) => scale > .01f && !float.IsInfinity(scale) ? scale : 1f;

        /// <summary>Where every lane's rectangle sits at this canvas size and
        /// HUD scale. Writes into <paramref name="into"/>, cleared
        /// first.</summary>
        public static void Layout(Vector2 canvas, float scale, List<Placed> into, float sideInset)
        {
            if (into == null) return;
            into.Clear();
            var applied = SafeScale(scale);
            var inset = SafeInset(canvas, sideInset);
            var frame = canvas.x - inset * 2f;
            into.Add(new Placed { Lane = Lane.HealthPlate, Name = "health plate", Rect = Slot(Lane.HealthPlate).RectIn(canvas, applied, inset), Cluster = ClusterBottomLeft });
            into.Add(new Placed { Lane = Lane.AmmoPlate, Name = "ammo plate", Rect = Slot(Lane.AmmoPlate).RectIn(canvas, applied, inset), Cluster = ClusterBottomRight });
            into.Add(new Placed { Lane = Lane.TileRow, Name = "tile row", Rect = Slot(Lane.TileRow).RectIn(canvas, applied, inset), Cluster = ClusterBottomRight });
            into.Add(new Placed { Lane = Lane.StreakPips, Name = "streak pips", Rect = Slot(Lane.StreakPips).RectIn(canvas, applied, inset), Cluster = ClusterBottomRight });
            into.Add(new Placed { Lane = Lane.Minimap, Name = "minimap", Rect = Slot(Lane.Minimap).RectIn(canvas, applied, inset), Cluster = ClusterTopLeft });
            var feedSlot = Slot(Lane.KillFeed);
            var rows = FeedRows(frame, applied);
            var besideBanner = Mathf.Min(FirstFeedRowBesideBanner, rows);
            if (besideBanner > 0)
            {
                var front = feedSlot.WithWidth(FeedWidth(frame, applied));
                var lowered = front.Lowered(0f, FeedRowsHeight(besideBanner));
                Add(into, Lane.KillFeed, "kill feed (rows above the banner)", lowered.RectIn(canvas, applied, inset), ClusterTopRight);
            }
            if (rows > besideBanner)
            {
                var reduced = feedSlot.WithWidth(FeedWidthBesideBanner(frame, applied));
                var lowered = reduced.Lowered(besideBanner * FeedRowStep, FeedRowsHeight(rows - besideBanner));
                Add(into, Lane.KillFeed, "kill feed (rows beside the banner)", lowered.RectIn(canvas, applied, inset), ClusterTopRight);
            }
            into.Add(new Placed { Lane = Lane.ScoreBlock, Name = "score block", Rect = Slot(Lane.ScoreBlock).RectIn(canvas, applied, inset), Cluster = ClusterTopCentre });
            into.Add(new Placed { Lane = Lane.ModeTag, Name = "mode tag", Rect = Slot(Lane.ModeTag).RectIn(canvas, applied, inset), Cluster = ClusterTopCentre });
            var bannerSlot = Slot(Lane.Banner);
            bannerSlot = bannerSlot.WithWidth(BannerWidth(frame, applied));
            into.Add(new Placed { Lane = Lane.Banner, Name = "banner lane", Rect = bannerSlot.RectIn(canvas, applied, inset), Cluster = ClusterTopCentre });
            into.Add(new Placed { Lane = Lane.TeammateName, Name = "teammate name", Rect = Slot(Lane.TeammateName).RectIn(canvas, applied), Cluster = ClusterCentre });
            into.Add(new Placed { Lane = Lane.Medals, Name = "medal strip", Rect = Slot(Lane.Medals).RectIn(canvas, applied), Cluster = ClusterCentre });
            into.Add(new Placed { Lane = Lane.KillCard, Name = "kill card", Rect = Slot(Lane.KillCard).RectIn(canvas, applied), Cluster = ClusterCentre });
            into.Add(new Placed { Lane = Lane.Pickup, Name = "pickup prompt", Rect = Slot(Lane.Pickup).RectIn(canvas, applied), Cluster = ClusterCentre });
            into.Add(new Placed { Lane = Lane.KcMoment, Name = "KC tag moment", Rect = Slot(Lane.KcMoment).RectIn(canvas, applied), Cluster = ClusterKcMoment });
        }

        /// <summary>Same layout without a viewport inset.</summary>
        public static void Layout(Vector2 canvas, float scale, List<Placed> into) => Layout(canvas, scale, into, 0f);

        private static float SafeInset(Vector2 canvas, float sideInset) => sideInset > 0f && !float.IsInfinity(sideInset) ? Mathf.Min(sideInset, canvas.x * .25f) : 0f;

        private static void Add(List<Placed> into, Lane lane, string name, Rect rect, int cluster) => into.Add(new Placed { Lane = lane, Name = name, Rect = rect, Cluster = cluster });

        /// <summary>Null while everything fits and stays apart at this canvas
        /// size and HUD scale, otherwise a reason that can be printed as
        /// is.</summary>
        public static string Conflict(Vector2 canvas, float scale, float sideInset)
        {
            var applied = SafeScale(scale);
            var inset = SafeInset(canvas, sideInset);
            var frameWidth = canvas.x - inset * 2f;
            var band = BannerWidth(frameWidth, applied);
            if (band < BannerMinWidth - Slack) return "banner lane " + band.ToString("0.#") + " units is under its " + BannerMinWidth + " floor";
            var rows = FeedRows(frameWidth, applied);
            for (int row = 0; row < rows; row++)
            {
                var width = FeedRowWidth(row, frameWidth, applied);
                if (width < FeedMinRowWidth - Slack) return "kill feed row " + row + " " + width.ToString("0.#") + " units is under its " + FeedMinRowWidth + " floor";
            }
            if (applied > 1f && BannerOnScreen(frameWidth, applied) < BannerOnScreen(frameWidth, 1f) - Slack) return "banner lane " + BannerOnScreen(frameWidth, applied).ToString("0.#") + " px on screen at " + applied + " is narrower than its " + BannerOnScreen(frameWidth, 1f).ToString("0.#") + " at 100 %";
            Layout(canvas, applied, _scratch, inset);
            var carrier = new Rect(0f, 0f, canvas.x, canvas.y);
            for (int i = 0; i < _scratch.Count; i++)
            {
                var rect = _scratch[i].Rect;
                if (rect.xMin < carrier.xMin - Slack || rect.yMin < carrier.yMin - Slack || rect.xMax > carrier.xMax + Slack || rect.yMax > carrier.yMax + Slack) return _scratch[i].Name + " " + rect + " leaves the canvas " + carrier;
            }
            for (int i = 0; i < _scratch.Count; i++)
            {
                for (int j = i + 1; j < _scratch.Count; j++)
                {
                    var a = _scratch[i];
                    var b = _scratch[j];
                    var gap = a.Cluster == b.Cluster ? 0f : ClusterGapAt(applied);
                    if (!Separated(a.Rect, b.Rect, gap)) return a.Name + " " + a.Rect + " and " + b.Name + " " + b.Rect + (gap > 0f ? " are closer than " + gap + " px" : " overlap");
                }
            }
            return null;
        }

        public static string Conflict(Vector2 canvas, float scale) => Conflict(canvas, scale, 0f);

        public static bool Fits(Vector2 canvas, float scale, float sideInset) => Conflict(canvas, scale, sideInset) == null;
        public static bool Fits(Vector2 canvas, float scale) => Conflict(canvas, scale, 0f) == null;

        /// <summary>Whether two rectangles are at least <paramref name="gap"/>
        /// apart on either axis.</summary>
        public static bool Separated(Rect a, Rect b, float gap)
        {
            var along = Mathf.Max(a.xMin - b.xMax, b.xMin - a.xMax);
            var across = Mathf.Max(a.yMin - b.yMax, b.yMin - a.yMax);
            return along >= gap - Slack || across >= gap - Slack;
        }

        /// <summary>The HUD scale every element should apply: the request
        /// clamped to the slider range, then backed down a percent at a time,
        /// not below 100 %, until the layout fits.</summary>
        public static float EffectiveScale(Vector2 canvas, float requested, float sideInset)
        {
            if (float.IsNaN(requested) || float.IsInfinity(requested) || !(requested > 0f)) return 1f;
            var clamped = Mathf.Clamp(requested, MinHudScale, MaxHudScale);
            if (Fits(canvas, clamped, sideInset)) return clamped;
            var start = Mathf.FloorToInt(clamped * 100f + .5f);
            var floor = Mathf.Min(100, start);
            for (int percent = start - 1; percent >= floor; percent--) if (Fits(canvas, percent / 100f, sideInset)) return percent / 100f;
            return floor / 100f;
        }

        public static float EffectiveScale(Vector2 canvas, float requested) => EffectiveScale(canvas, requested, 0f);

        /// <summary>The HUD scale slider's range.</summary>
        public const float MinHudScale = 0.8f;
        public const float MaxHudScale = 1.3f;

        /// <summary>Exclusive ownership of one lane until an unscaled
        /// deadline. A Unity object owner that has been destroyed reads as
        /// released.</summary>
        public static bool Claim(Lane lane, object owner, float untilUnscaled) => Claim(lane, owner, untilUnscaled, Time.unscaledTime);

        public static bool Claim(Lane lane, object owner, float untilUnscaled, float nowUnscaled)
        {
            int i = (int)lane;
            if (owner == null || i < 0 || i >= LaneCount) return false;
            var holder = Holder(lane, nowUnscaled);
            if (holder != null && holder != owner) return false;
            _owner[i] = owner;
            _until[i] = untilUnscaled;
            return true;
        }

        public static void Release(Lane lane, object owner)
        {
            int i = (int)lane;
            if (i < 0 || i >= LaneCount || owner == null) return;
            if (_owner[i] == owner)
            {
                _owner[i] = null;
                _until[i] = 0f;
            }
        }

        public static void ReleaseAll()
        {
            for (int i = 0; i < LaneCount; i++)
            {
                _owner[i] = null;
                _until[i] = 0f;
            }
        }

        /// <summary>The owner still holding the lane, cleared in place once its
        /// deadline is past or it has been destroyed.</summary>
        public static object Holder(Lane lane, float nowUnscaled)
        {
            int i = (int)lane;
            if (i < 0 || i >= LaneCount) return null;
            var owner = _owner[i];
            if (owner == null) return null;
            if (!(_until[i] > nowUnscaled) || !Alive(owner))
            {
                _owner[i] = null;
                _until[i] = 0f;
                return null;
            }
            return owner;
        }

        public static bool IsClaimed(Lane lane) => Holder(lane, Time.unscaledTime) != null;
        public static bool IsClaimed(Lane lane, float nowUnscaled) => Holder(lane, nowUnscaled) != null;

        public static bool IsClaimedByOther(Lane lane, object me, float nowUnscaled)
        {
            var holder = Holder(lane, nowUnscaled);
            return holder != null && holder != me;
        }

        private static bool Alive(object o) => !(o is UnityEngine.Object u) || u != null;

        /// <summary>At range the banner lane stays empty.</summary>
        public static bool BannersAllowed
        {
            get
            {
                var rr = GameRunner.Instance;
                return BannersAllowedOn(rr != null && rr.IsRange);
            }
        }

        /// <summary>Same rule as <see cref="BannersAllowed"/>, testable
        /// without an instance.</summary>
        public static bool BannersAllowedOn(bool isRange) => !isRange;

        public static bool BannerMayShow(object who, float nowUnscaled, bool isRange) =>
            BannersAllowedOn(isRange) && !IsClaimedByOther(Lane.Banner, who, nowUnscaled);

        public static bool BannerMayShow(object who) => BannerMayShow(who, Time.unscaledTime, !BannersAllowed);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => ReleaseAll();

        private static readonly List<Placed> _scratch = new List<Placed>(20);
        private static readonly object[] _owner = new object[LaneCount];
        private static readonly float[] _until = new float[LaneCount];
        private const float Slack = .01f;
        private const int LaneCount = 14;
    }

    /// <summary>
    /// The medal strip's animation timings as live-tunable fields, with their defaults.
    /// </summary>
    public static class MedalStripTuning
    {
        public const float DefaultStaggerSeconds = 0.07f;
        public const float DefaultPopSeconds = 0.16f;
        public const float DefaultPopPeak = 1.25f;
        public const float DefaultAlphaInSeconds = 0.06f;
        public const float DefaultShiftSeconds = 0.12f;
        public const float DefaultHoldSeconds = 2.2f;
        public const float DefaultFadeSeconds = 0.3f;
        public const float DefaultLeaveSeconds = 0.12f;

        public static float StaggerSeconds = DefaultStaggerSeconds;
        public static float PopSeconds = DefaultPopSeconds;
        public static float PopPeak = DefaultPopPeak;
        public static float AlphaInSeconds = DefaultAlphaInSeconds;
        public static float ShiftSeconds = DefaultShiftSeconds;
        public static float HoldSeconds = DefaultHoldSeconds;
        public static float FadeSeconds = DefaultFadeSeconds;
        public static float LeaveSeconds = DefaultLeaveSeconds;

        public static void Reset()
        {
            StaggerSeconds = DefaultStaggerSeconds;
            PopSeconds = DefaultPopSeconds;
            PopPeak = DefaultPopPeak;
            AlphaInSeconds = DefaultAlphaInSeconds;
            ShiftSeconds = DefaultShiftSeconds;
            HoldSeconds = DefaultHoldSeconds;
            FadeSeconds = DefaultFadeSeconds;
            LeaveSeconds = DefaultLeaveSeconds;
        }

        /// <summary>
        /// Delay before the first medal: the callout's delay after a kill, never negative.
        /// </summary>
        public static float FirstDelaySeconds => Mathf.Max(0f, HitAudioTuning.CalloutAfterKillSeconds);

        /// <summary>
        /// The pop's back-swing that reaches PopPeak, cached against PopPeak so it is not
        /// recomputed every frame.
        /// </summary>
        public static float PopBackS
        {
            get
            {
                if (PopPeak != _cachedPeak) { _cachedS = BackSFor(PopPeak); _cachedPeak = PopPeak; }
                return _cachedS;
            }
        }

        private static float _cachedS;
        private static float _cachedPeak = float.NaN;

        /// <summary>
        /// The smallest back-swing whose OutBack peak reaches <paramref name="peak"/>, found by
        /// bisection; the upper bound itself when even that falls short.
        /// </summary>
        public static float BackSFor(float peak)
        {
            var target = peak - 1f;
            if (!(target > 0f)) return 0f;
            var lo = 0f;
            var hi = 50f;
            if (UiMotion.OutBackPeak(hi) < target) return hi;
            for (int i = 0; i < 40; i++)
            {
                var mid = 0.5f * (lo + hi);
                if (UiMotion.OutBackPeak(mid) < target) lo = mid;
                else hi = mid;
            }
            return 0.5f * (lo + hi);
        }
    }
}
