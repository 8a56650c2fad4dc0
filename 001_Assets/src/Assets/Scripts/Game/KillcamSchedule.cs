namespace Solrivio.Game
{
    /// <summary>
    /// The killcam's show, as a frame computed from its clocks.
    /// </summary>
    public sealed class KillcamSchedule
    {
        public bool Instant;
        public bool Reduced;

        KillcamStage _stage;
        bool _fresh;
        bool _beaten;
        bool _fade;
        bool _barsOut;
        float _cutAge;
        float _strikeAge;
        float _fadeAge;
        float _closeAge;
        float _dip;
        float _endBlack;

        // What the close starts from.
        float _closeBlack;
        float _closeReach;
        float _closeCard;
        float _closeHint;

        /// <summary>
        /// Whether the bars, card and hint leave during the close.
        /// </summary>
        public bool BarsLeave => _barsOut;

        public KillcamStage Stage => _stage;
        public float CutAge => _cutAge;
        public float StrikeAge => _strikeAge;
        public float FadeAge => _fadeAge;
        public float CloseAge => _closeAge;
        public float Dip => _dip;
        public bool Beaten => _beaten;
        public bool FadeWanted => _fade;

        /// <summary>
        /// Back to <see cref="KillcamStage.Idle"/> with every timestamp zeroed.
        /// </summary>
        public void Reset()
        {
            _stage = KillcamStage.Idle;
            _cutAge = _strikeAge = _fadeAge = _closeAge = 0f;
            _dip = 0f;
            _beaten = false;
            _fade = false;
            _barsOut = false;
            _fresh = false;
            _endBlack = 0f;
            _closeBlack = _closeReach = _closeCard = _closeHint = 0f;
        }

        /// <summary>
        /// Enter the dip.  The bars and card wait for
        /// <see cref="BeginReplay"/>.
        /// </summary>
        public void BeginDip()
        {
            Reset();
            _stage = KillcamStage.Dip;
        }

        /// <summary>
        /// Set the dip's blackness, clamped to 0..1.  A no-op outside the dip,
        /// and NaN is read as 0.
        /// </summary>
        public void SetDip(float dip01)
        {
            if (_stage != KillcamStage.Dip) return;
            _dip = float.IsNaN(dip01) ? 0f : dip01 < 0f ? 0f : dip01 > 1f ? 1f : dip01;
        }

        /// <summary>
        /// The replay's timeline starts: the timestamps read zero and
        /// <see cref="UiCue.KillcamIn"/> fires.
        /// </summary>
        public void BeginReplay()
        {
            _stage = KillcamStage.Replay;
            _cutAge = _strikeAge = _fadeAge = 0f;
            _beaten = false;
            _fresh = true;
            UiFeedback.Emit(UiCue.KillcamIn, 0f);
        }

        /// <summary>
        /// The kill beat: once per replay or ending, starts the strike clock
        /// and fires the strike cue.  Returns false when it did nothing.
        /// </summary>
        public bool Beat(bool headshot)
        {
            if (_beaten || _stage != KillcamStage.Replay && _stage != KillcamStage.Ending)
                return false;
            _beaten = true;
            _strikeAge = 0f;
            UiFeedback.Emit(UiCue.KillcamKill, headshot ? 1f : 0f);
            return true;
        }

        /// <summary>
        /// Wind the film down: when <paramref name="fade"/> is set, the black
        /// escalates from wherever it stands over
        /// <see cref="KillcamTiming.EndFadeSeconds"/>.  A later call during the
        /// ending can only turn the fade on.
        /// </summary>
        public void BeginEnding(bool fade)
        {
            if (_stage == KillcamStage.Ending)
            {
                if (fade && !_fade)
                {
                    _endBlack = Evaluate().Black;
                    _fade = true;
                    _fadeAge = 0f;
                }
                return;
            }

            if (_stage != KillcamStage.Replay) return;
            _endBlack = Evaluate().Black;
            _stage = KillcamStage.Ending;
            _fadeAge = 0f;
            _fade = fade;
        }

        /// <summary>
        /// Go straight to black from a replay or an ending.
        /// </summary>
        public void CutToBlack()
        {
            if (_stage != KillcamStage.Replay && _stage != KillcamStage.Ending)
                return;
            _stage = KillcamStage.Ending;
            _fade = true;
            _fadeAge = 0f;
            _endBlack = 1f;
        }

        /// <summary>
        /// The ending has nothing left to wait for: no fade was asked for, it
        /// is instant, already black, or the fade has run out.  Always true
        /// while closing, false in every other stage.
        /// </summary>
        public bool EndFadeDone => _stage switch
        {
            KillcamStage.Ending => !_fade || Instant || _endBlack >= 1f
                || _fadeAge >= KillcamTiming.EndFadeSeconds,
            KillcamStage.Closing => true,
            _ => false,
        };

        /// <summary>Input may land now (the cut thresholds).</summary>
        public bool SkipLive => (_stage == KillcamStage.Replay
            || _stage == KillcamStage.Ending) && KillcamTiming.SkipLive(_cutAge);

        /// <summary>
        /// Fade the black out from wherever it stands and, when
        /// <paramref name="barsLeave"/> is set, pull the bars, card and hint away.
        /// </summary>
        public void BeginClosing(bool barsLeave)
        {
            var f = Evaluate();
            _stage = KillcamStage.Closing;
            _closeAge = 0f;
            _barsOut = barsLeave;
            _fresh = true;
            _closeBlack = f.Black;
            _closeReach = barsLeave ? f.BarReach : 0f;
            _closeCard = barsLeave ? f.Card : 0f;
            _closeHint = barsLeave ? f.Hint : 0f;
        }

        /// <summary>
        /// The HUD may return once closing and any leaving bars have cleared.
        /// </summary>
        public bool HudMayReturn => _stage == KillcamStage.Closing
            && (!_barsOut || Instant || !(_closeReach > 0f) || _closeAge >= KillcamTiming.BarsOutSeconds);

        /// <summary>
        /// The close's timeline is spent, and with it this schedule may rest.
        /// Immediately true when idle or instant.
        /// </summary>
        public bool Closed
        {
            get
            {
                if (_stage == KillcamStage.Idle) return true;
                if (_stage != KillcamStage.Closing) return false;
                if (Instant) return true;
                var covered = 0f;
                if (_closeBlack > 0f && KillcamTiming.DipOutSeconds > covered)
                    covered = KillcamTiming.DipOutSeconds;
                if (_barsOut && _closeReach > 0f && KillcamTiming.BarsOutSeconds > covered)
                    covered = KillcamTiming.BarsOutSeconds;
                return _closeAge >= covered;
            }
        }

        /// <summary>
        /// Step the clocks by one displayed frame; the first frame after a
        /// stage starts is skipped.
        /// </summary>
        public void Advance(float seconds)
        {
            if (_fresh)
            {
                _fresh = false;
                return;
            }
            if (!(seconds > 0f)) return;

            switch (_stage)
            {
                case KillcamStage.Replay:
                    _cutAge += seconds;
                    if (_beaten) _strikeAge += seconds;
                    break;
                case KillcamStage.Ending:
                    _cutAge += seconds;
                    if (_beaten) _strikeAge += seconds;
                    _fadeAge += seconds;
                    break;
                case KillcamStage.Closing:
                    _closeAge += seconds;
                    break;
            }
        }

        public KillcamFrame Evaluate()
        {
            var frame = new KillcamFrame { BarsAlpha = 1f };

            switch (_stage)
            {
                case KillcamStage.Idle:
                    return frame;

                case KillcamStage.Dip:
                    frame.Black = Instant ? 0f : _dip;
                    return frame;

                case KillcamStage.Replay:
                case KillcamStage.Ending:
                    ReplayLook(ref frame);
                    if (_stage == KillcamStage.Ending && _fade)
                    {
                        var fade = Instant ? 1f
                            : UiMotion.InOutQuad(Ratio(_fadeAge, KillcamTiming.EndFadeSeconds));
                        frame.Black = fade > _endBlack ? fade : _endBlack;
                    }
                    break;

                default:
                    var dipOut = Instant ? 1f
                        : UiMotion.InOutQuad(Ratio(_closeAge, KillcamTiming.DipOutSeconds));
                    frame.Black = _closeBlack * (1f - dipOut);

                    if (!_barsOut) break;
                    var barsIn = Instant ? 0f
                        : 1f - UiMotion.InQuad(Ratio(_closeAge, KillcamTiming.BarsOutSeconds));
                    if (Reduced)
                    {
                        // Reduced motion fades the bars out instead of
                        // retracting them.
                        frame.BarReach = _closeReach;
                        frame.BarsAlpha = barsIn;
                    }
                    else frame.BarReach = _closeReach * barsIn;
                    frame.Card = _closeCard * barsIn;
                    frame.Hint = _closeHint * barsIn;
                    frame.Beat = _beaten;
                    frame.Strike = _beaten ? 1f : 0f;
                    break;
            }

            return frame;
        }

        void ReplayLook(ref KillcamFrame f)
        {
            var cut = _cutAge;
            var bar = KillcamTiming.BarHeight;

            if (Instant)
            {
                // Settled from the first frame.
                f.Black = 0f;
                f.BarReach = bar;
                f.Card = 1f;
                f.CardOffset = 0f;
                f.Hint = 1f;
            }
            else
            {
                f.Black = 1f - UiMotion.InOutQuad(Ratio(cut, KillcamTiming.DipOutSeconds));

                if (Reduced)
                {
                    // A fade where a descent was.
                    f.BarReach = bar;
                    f.BarsAlpha = UiMotion.Linear(Ratio(cut, 0.12f));
                }
                else f.BarReach = bar * UiMotion.OutQuint(Ratio(cut, KillcamTiming.BarsInSeconds));

                var cardStart = Reduced ? 0f : KillcamTiming.BarsInSeconds;
                var card = UiMotion.OutCubic(Ratio(cut - cardStart, KillcamTiming.CardSeconds));
                f.Card = card;
                f.CardOffset = Reduced ? 0f : -KillcamTiming.CardRise * (1f - card);

                f.Hint = KillcamTiming.SkipLive(cut)
                    ? UiMotion.OutCubic(Ratio(cut - 0.3f, KillcamTiming.HintInSeconds)) : 0f;
            }

            f.Beat = _beaten;
            f.Strike = _beaten
                ? (Instant ? 1f : UiMotion.OutCubic(Ratio(_strikeAge, KillcamTiming.StrikeSeconds)))
                : 0f;
        }

        static float Ratio(float t, float seconds) =>
            !(seconds > 0f) ? (t >= 0f ? 1f : 0f) : t / seconds;
    }
}
