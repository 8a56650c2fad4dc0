/*
 * Turns per-frame health readouts into the state a block-style health bar is drawn from, then lays
 * that state out as draw entries. Observe is called once per live frame. It tracks the body being
 * watched and fades visibility. When health drops it starts a chip overlay, and while health
 * regenerates it schedules when each block lands. Stage rebuilds the same state in one call from a
 * preview pose. FillBar then reads the model and writes base and overlay pieces into caller-owned
 * buffers. Reset clears everything, and Observe, Stage and invalid readouts all go through it.
 */
using UnityEngine;

namespace Solrivio.Game
{
	public sealed class HealthBlockModel
	{
		public const int MaxBlocks = 32;
		/// <summary>
		/// The base buffer needs at most two entries per block (an empty backing plus a partial lit
		/// fill), so 64 covers MaxBlocks blocks.
		/// </summary>
		public const int BaseCapacity = 64;

		public const int LiveCapacity = 64;

		public const float Epsilon = 0.001f;

		/// <summary>
		/// Sentinel in _landStart for a block with no landing scheduled; tests use
		/// float.IsNegativeInfinity rather than equality.
		/// </summary>
		private const float NotLanding = float.NegativeInfinity;

		public float Visibility { get; private set; }

		public int Hits { get; private set; }
		public int Landings { get; private set; }

		public static int Blocks
		{
			get
			{
				// The tuning value is clamped to 1..MaxBlocks because _landStart has only
				// MaxBlocks slots; 0 gives 1 and 40 gives 32.
				int n = HudCoreTuning.HealthBlocks;
				if (n < 1) n = 1;
				return n <= MaxBlocks ? n : MaxBlocks;
			}
		}

		private bool  _seen;
		/// <summary>
		/// Identity of the watched body; a change of body or of max health restarts tracking as if
		/// first seen.
		/// </summary>
		private int   _bodyId = int.MinValue;
		private float _max = 100f;

		private float _lastHealth;
		private bool  _lastAlive;
		private float _lastNow;

		private HudCoreMotion.ChipBar _chip;
		private HeartbeatClock        _beat;

		private bool  _regen;
		private float _regenBase;
		/// <summary>
		/// Per block, the time its landing animation starts; a landing completes UiMotion.Fill
		/// seconds after that time.
		/// </summary>
		private readonly float[] _landStart = new float[MaxBlocks];

		public HealthBlockModel()
		{
			Reset();
		}

		public HudCoreMotion.ChipBar Chip  { get { return _chip; } }
		public float                 BeatPhase { get { return _beat.Phase; } }
		public bool                  InRegen   { get { return _regen; } }
		public float                 RegenBase { get { return _regenBase; } }

		public void Reset()
		{
			_seen       = false;
			_bodyId     = int.MinValue;
			_max        = 100f;
			_lastHealth = 0f;
			_lastAlive  = false;
			_lastNow    = 0f;
			_chip.Clear();
			_beat.Phase = 0f;
			EndRegen();
			Visibility = 0f;
			Hits       = 0;
			Landings   = 0;
		}

		public static bool Wanted(in HudReadout r)
		{
			return r.Valid && r.Alive && r.Present && !r.MatchOver && !r.Hardcore;
		}

		private static float MaxOf(in HudReadout r)
		{
			return r.MaxHealth > 0f ? r.MaxHealth : 100f;
		}

		public void Observe(in HudReadout r)
		{
			float now = r.Now;

			if (!r.Valid)
			{
				Reset();
				return;
			}

			bool show = Wanted(r);
			float max = MaxOf(r);

			// A new body or a changed max reseeds the model and snaps visibility, so the first
			// frame never counts a hit, starts a chip or fades.
			if (!_seen || r.BodyId != _bodyId || max != _max)
			{
				Reset();
				_seen       = true;
				_bodyId     = r.BodyId;
				_max        = max;
				_lastHealth = r.Health;
				_lastAlive  = r.Alive;
				_lastNow    = now;
				Visibility  = show ? 1f : 0f;
				return;
			}

			float dt = now - _lastNow;
			// A negative, zero or NaN step becomes 0, so a clock that goes backwards never moves
			// anything.
			if (!(dt > 0f)) dt = 0f;
			_lastNow = now;

			float fade   = UiMotion.FadeSeconds(HealthBlockTuning.DeathFadeSeconds);
			float target = show ? 1f : 0f;
			// The fade step is capped at 0.1 s; with a 0.5 s fade, one 2 s hitch still moves
			// visibility by only 0.2.
			float fdt    = dt > 0.1f ? 0.1f : dt;
			Visibility = fade > 0f ? Mathf.MoveTowards(Visibility, target, fdt / fade) : target;

			// Photo mode passes zero severity to the beat clock.
			_beat.Advance(dt, BenchRunner.PhotoMode ? 0f : HealthBlockRules.Severity(r));

			int n = Blocks;
			float h = r.Health;

			// While dead there is no chip or regen, but the health is still recorded so the next
			// comparison starts from here.
			if (!r.Alive)
			{
				_chip.Clear();
				EndRegen();
				_lastHealth = h;
				_lastAlive  = false;
				return;
			}

			// The first alive frame after death only records health, so a respawn's jump up is
			// neither a hit nor a heal.
			if (!_lastAlive)
			{
				_lastHealth = h;
				_lastAlive  = true;
				return;
			}

			float prev = _lastHealth;

			if (h < prev - HealthBlockModel.Epsilon)
			{
				float from = prev;

				// Where the shell was when the hit landed - a drain on a live shell, the
				// next landing edge on one that was regenerating.
				if (_regen)
				{
					float shown = DisplayedHealth(now, n);
					if (h < shown) from = Mathf.Min(prev, shown);
				}

				// A hit cancels any regen before the chip starts, and the regen-start check below
				// fails this frame because health fell.
				EndRegen();
				_chip.Hit(from, h, now, max, n);
				Hits++;
			}
			else if (h > prev + HealthBlockModel.Epsilon && _chip.Showing)
			{
				// A heal that reaches the chip's top removes it; a smaller heal raises the chip's
				// lower edge so only the still-lost part shows.
				if (h >= _chip.From)
				{
					_chip.Showing = false;
				}
				else if (h > _chip.To)
				{
					_chip.To = h;
				}
			}

			_lastHealth = h;

			// A regen that began while we watched. The bar sits at `prev` until the first
			// landing.
			if (r.Regenerating && !_regen && h > prev - HealthBlockModel.Epsilon && h < max - HealthBlockModel.Epsilon)
			{
				_regen     = true;
				// The base is the lower of the two readings, so the bar holds its old fill until
				// the first block lands.
				_regenBase = prev < h ? prev : h;

				for (int i = 0; i < MaxBlocks; i++) _landStart[i] = NotLanding;
			}

			if (_regen)
			{
				if (r.Regenerating)
				{
					ScheduleLandings(h, r.RegenRate, now, max, n);
				}
				else if (!LandingInFlight(now, n))
				{
					EndRegen();
				}
			}
		}

		private void EndRegen()
		{
			_regen     = false;
			_regenBase = 0f;

			for (int i = 0; i < MaxBlocks; i++) _landStart[i] = NotLanding;
		}

		/// <summary>
		/// The last block tops out exactly at max, so rounding in the per-block size never leaves
		/// it short.
		/// </summary>
		private static float TopOf(int i, float max, int blocks)
		{
			return i >= blocks - 1 ? max : (i + 1) * HudCoreMotion.BlockBar.PerBlock(max, blocks);
		}

		/// <summary>
		/// Blocks are walked bottom-up. Full and already scheduled blocks are skipped, and each new
		/// block gets a start time that makes its landing end when health reaches its top.
		/// Scheduling stops at the first block too far off to begin landing yet.
		/// </summary>
		private void ScheduleLandings(float h, float rate, float now, float max, int blocks)
		{
			float land = UiMotion.Seconds(UiMotion.Fill);
			float prev = NotLanding;

			for (int i = 0; i < blocks; i++)
			{
				float top = TopOf(i, max, blocks);
				if (top <= _regenBase + HealthBlockModel.Epsilon) continue;

				if (!float.IsNegativeInfinity(_landStart[i]))
				{
					prev = _landStart[i];
					continue;
				}

				float start;

				if (h >= top - HealthBlockModel.Epsilon)
				{
					start = now;
				}
				else
				{
					float toArrive = HudCoreMotion.SecondsTo(h, top, rate);
					// A NaN or infinite arrival time also fails this test and stops the walk.
					if (!(toArrive <= land)) break;

					// With a land time of 0.3 s and arrival due in 0.1 s, the landing starts at
					// now - 0.2 and ends as health reaches the top.
					start = now - (land - toArrive);
				}

				// Landings run one after another: each starts no earlier than the previous one's
				// end, even if health got there sooner.
				if (!float.IsNegativeInfinity(prev) && start < prev + land) start = prev + land;

				_landStart[i] = start;
				prev          = start;
				Landings++;
			}
		}

		/// <summary>
		/// A start in the future also counts as in flight, since now - start is then negative.
		/// </summary>
		private bool LandingInFlight(float now, int blocks)
		{
			float land = UiMotion.Seconds(UiMotion.Fill);

			for (int i = 0; i < blocks; i++)
			{
				float start = _landStart[i];
				if (!float.IsNegativeInfinity(start) && now - start < land) return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the time the block's landing completes, or NaN when there is no regen, the index
		/// is out of range or the block is unscheduled.
		/// </summary>
		public float LandsAt(int block)
		{
			if (!_regen || block < 0 || block >= MaxBlocks || float.IsNegativeInfinity(_landStart[block])) return float.NaN;

			return _landStart[block] + UiMotion.Seconds(UiMotion.Fill);
		}

		/// <summary>
		/// During regen, the shown value is the base raised to the top of every block whose landing
		/// has finished; outside regen it is the last health seen.
		/// </summary>
		public float DisplayedHealth(float now, int blocks)
		{
			if (!_regen) return _lastHealth;

			float shown = _regenBase;
			float land  = UiMotion.Seconds(UiMotion.Fill);

			for (int i = 0; i < blocks; i++)
			{
				float start = _landStart[i];
				if (float.IsNegativeInfinity(start) || now - start < land) continue;

				float top = TopOf(i, _max, blocks);
				if (top > shown) shown = top;
			}

			return shown;
		}

		/// <summary>
		/// Rebuilds state for a preview frame: the model is seeded like a first observation, then a
		/// chip or one landing block is placed tSeconds in the past. Chip and landing never both
		/// get staged.
		/// </summary>
		public void Stage(in HudReadout r, in HudPose pose, float tSeconds)
		{
			Reset();
			if (!r.Valid) return;

			_seen       = true;
			_bodyId     = r.BodyId;
			_max        = MaxOf(r);
			_lastHealth = r.Health;
			_lastAlive  = r.Alive;
			_lastNow    = r.Now;

			Visibility = Wanted(r) ? 1f : 0f;
			if (Visibility <= 0f) return;

			float back = tSeconds > 0f ? tSeconds : 0f;
			float now  = r.Now - back;
			int   n    = Blocks;

			// Only the fractional part of the pose phase is kept.
			if (HealthBlockRules.Severity(r) > 0f) _beat.Phase = pose.HeartbeatPhase - Mathf.Floor(pose.HeartbeatPhase);

			if (pose.ChipFrom >= 0f && pose.ChipFrom > r.Health)
			{
				_chip = HudCoreMotion.ChipBar.Staged(Mathf.Min(pose.ChipFrom, _max), r.Health, now);
				Hits++;
				return;
			}

			if (!r.Regenerating) return;

			float per  = HudCoreMotion.BlockBar.PerBlock(_max, n);
			if (!(per > 0f)) return;

			// The tiny bias keeps a boundary value such as 75 over a 25 block from flooring to 2;
			// with block size 25, health 60 gives live 2, base 25 and block 1 landing.
			int live = Mathf.FloorToInt(r.Health / per + 0.0001f);
			if (live > n) live = n;
			if (live < 1) return;

			_regen     = true;
			_regenBase = (live - 1) * per;

			for (int i = 0; i < MaxBlocks; i++) _landStart[i] = NotLanding;

			_landStart[live - 1] = now;
			Landings++;
		}

		/// <summary>
		/// The output counts are set to zero first, so an invalid readout or a missing buffer draws
		/// nothing.
		/// </summary>
		public void FillBar(in HudReadout r, AmmoPipDraw[] baseOut, out int baseCount, AmmoPipDraw[] liveOut,
			out int liveCount)
		{
			baseCount = 0;
			liveCount = 0;

			if (!r.Valid || baseOut == null || liveOut == null) return;

			int   n   = Blocks;
			float max = MaxOf(r);
			float now = r.Now;

			int   fillW = Mathf.RoundToInt(HealthBlockLayout.BlockWidth(n));
			float bh    = HealthBlockTuning.BlockHeight;
			float dep   = HealthBlockTuning.BlockDepth;

			bool  low    = HealthBlockRules.Low(r);
			Color lit    = HealthBlockRules.LitFace(low);
			Color chip   = HealthBlockRules.ChipFaceFor(low);
			Color empty  = HealthBlockRules.EmptyFace;
			float land   = UiMotion.Seconds(UiMotion.Fill);
			// Once the body is dead, regen state is not used to draw, even before the next Observe
			// clears it.
			bool  regen  = _regen && r.Alive;

			for (int i = 0; i < n; i++)
			{
				float x = HealthBlockLayout.BlockX(i, n);

				int top;

				if (regen)
				{
					float blockTop = TopOf(i, max, n);
					float start    = _landStart[i];

					// Blocks under the regen base and blocks whose landing is done are drawn full;
					// the rest show only the base fill plus a moving full-width landing piece.
					if (blockTop <= _regenBase + HealthBlockModel.Epsilon)
					{
						top = fillW;
					}
					else if (!float.IsNegativeInfinity(start) && now - start >= land)
					{
						top = fillW;
					}
					else
					{
						top = HudCoreMotion.BlockBar.FillPixels(_regenBase, max, n, i, fillW);

						float age = now - start;

						// The landing piece is only drawn once its start time has passed and while
						// the overlay buffer has room.
						if (!float.IsNegativeInfinity(start) && age >= 0f && liveCount < liveOut.Length)
						{
							Vector2 land2 = UiMotion.OffsetAt(UiMotion.Fill, age);
							liveOut[liveCount++] = AmmoPipDraw.At(x, land2.y, fillW, bh, lit, dep, UiMotion.AlphaAt(UiMotion.Fill, age));
						}
					}
				}
				else
				{
					top = r.Alive ? HudCoreMotion.BlockBar.FillPixels(r.Health, max, n, i, fillW) : 0;
				}

				// A block is drawn only when both of its possible entries fit, so a nearly full
				// buffer never holds a half-drawn block.
				if (baseCount + 2 <= baseOut.Length)
				{
					if (top >= fillW)
					{
						baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, fillW, bh, lit, dep, 1f);
					}
					else
					{
						baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, fillW, bh, empty, 0f, 1f);

						if (top > 0) baseOut[baseCount++] = AmmoPipDraw.At(x, 0f, top, bh, lit, dep, 1f);
					}
				}

				if (_chip.Showing && liveCount < liveOut.Length)
				{
					float alpha = _chip.BlockAlpha(i, now, max, n);

					if (alpha > 0f)
					{
						int from = HudCoreMotion.BlockBar.FillPixels(_chip.From, max, n, i, fillW);
						int to   = HudCoreMotion.BlockBar.FillPixels(_chip.To, max, n, i, fillW);

						// The chip piece starts above whichever is higher, the chip's lower edge
						// or the current lit fill, so it never covers lit health.
						int keep = to > top ? to : top;
						if (from > keep)
						{
							float drop = _chip.BlockDrop(i, now, max, n);
							liveOut[liveCount++] = AmmoPipDraw.At(x + keep, drop, from - keep, bh, chip, dep, alpha);
						}
					}
				}
			}
		}
	}
}
