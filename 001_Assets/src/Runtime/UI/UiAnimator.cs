/*
 * Runs tweens of scale, anchored position, CanvasGroup alpha, Graphic color and Image fill from a
 * fixed array of 64 slots on each host object. Each slot holds the start and end values, start
 * time, delay, duration and recipe. Every public starter goes through Begin, and scale and move go
 * through Geometry first; Begin reuses any slot already animating the same target and kind, writes
 * the starting value at once and enables the component. LateUpdate, or a manual Tick, samples each
 * live slot from its elapsed time and HudAnim progress, and completes the slot once HudAnim
 * reports it done. The component disables itself whenever no slot is live.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Solrivio.Game
{
    // Every menu animation runs here, clocked by FrameClock.
    [DisallowMultipleComponent]
    public sealed class UiAnimator : MonoBehaviour
    {
        /// <summary>
        /// Maximum number of tweens running at once on one host; when all slots are taken, FreeSlot
        /// evicts one.
        /// </summary>
        public const int Capacity = 64;

        /// <summary>
        /// A slot whose Id is 0 is empty, and every loop skips it; cleared slots are reset to
        /// default so they hold no stale references.
        /// </summary>
        readonly Slot[] _slots = new Slot[Capacity];
        /// <summary>
        /// Number of slots with a nonzero Id; Begin increments it only for a newly taken slot, and
        /// Clear decrements it with a floor of zero.
        /// </summary>
        int _live;
        int _nextId;

        /// <summary>
        /// Time source used both for starting and for ticking; assigning a real number to PinnedNow
        /// freezes it, so Tick can step animations by hand.
        /// </summary>
        public float Now => float.IsNaN(PinnedNow) ? FrameClock.Now : PinnedNow;
        public int LiveCount => _live;
        public bool Busy => _live > 0;
        /// <summary>
        /// Counts how many times FreeSlot had to finish the oldest tween early because every slot
        /// was in use.
        /// </summary>
        public int Evictions { get; private set; }

        // NaN disables the pin.
        public float PinnedNow = float.NaN;

        /// <summary>
        /// Returns null for a null canvas; otherwise returns the animator on the canvas's own
        /// GameObject, created if absent.
        /// </summary>
        public static UiAnimator On(Canvas canvas)
        {
            if (canvas == null)
            {
                return null;
            }
            return Host(canvas.gameObject);
        }

        /// <summary>
        /// Hosts on the nearest parent Canvas, including inactive ones, and falls back to the
        /// transform root; so all elements under one canvas share one animator.
        /// </summary>
        public static UiAnimator For(Component target)
        {
            if (target == null)
            {
                return null;
            }
            var canvas = target.GetComponentInParent<Canvas>(true);
            return Host(canvas != null ? canvas.gameObject : target.transform.root.gameObject);
        }

        /// <summary>
        /// A newly added animator starts disabled, so LateUpdate does nothing until Begin enables
        /// it for a real tween.
        /// </summary>
        static UiAnimator Host(GameObject go)
        {
            var animator = go.GetComponent<UiAnimator>();
            if (animator == null)
            {
                animator = go.AddComponent<UiAnimator>();
                animator.enabled = false;
            }
            return animator;
        }

        // from -> to over the given seconds.
        public int Scale(RectTransform rt, float from, float to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Geometry(UiTweenKind.Scale, rt, new Vector4(from, 0, 0, 0), new Vector4(to, 0, 0, 0), false, recipe, seconds, delay);

        // Scales from the current scale.
        public int ScaleTo(RectTransform rt, float to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Geometry(UiTweenKind.Scale, rt, Vector4.zero, new Vector4(to, 0, 0, 0), true, recipe, seconds, delay);

        /// <summary>
        /// Positions are anchoredPosition values, packed into x and y of the Vector4.
        /// </summary>
        public int Move(RectTransform rt, Vector2 from, Vector2 to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Geometry(UiTweenKind.Move, rt, new Vector4(from.x, from.y, 0, 0), new Vector4(to.x, to.y, 0, 0), false, recipe, seconds, delay);

        public int MoveTo(RectTransform rt, Vector2 to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Geometry(UiTweenKind.Move, rt, Vector4.zero, new Vector4(to.x, to.y, 0, 0), true, recipe, seconds, delay);

        /// <summary>
        /// Fades go straight to Begin and skip the reduced-motion handling that Geometry gives to
        /// scale and move.
        /// </summary>
        public int Fade(CanvasGroup group, float from, float to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Begin(UiTweenKind.Alpha, group, new Vector4(from, 0, 0, 0), new Vector4(to, 0, 0, 0), false, recipe, seconds, delay);

        public int FadeTo(CanvasGroup group, float to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Begin(UiTweenKind.Alpha, group, Vector4.zero, new Vector4(to, 0, 0, 0), true, recipe, seconds, delay);

        /// <summary>
        /// Packs r, g, b and a into x through w; Write clamps each channel to 0..1.
        /// </summary>
        public int Tint(Graphic graphic, Color from, Color to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Begin(UiTweenKind.Color, graphic, new Vector4(from.r, from.g, from.b, from.a), new Vector4(to.r, to.g, to.b, to.a), false, recipe, seconds, delay);

        public int TintTo(Graphic graphic, Color to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Begin(UiTweenKind.Color, graphic, Vector4.zero, new Vector4(to.r, to.g, to.b, to.a), true, recipe, seconds, delay);

        /// <summary>
        /// Drives fillAmount, which Write clamps to 0..1.
        /// </summary>
        public int Fill(Image image, float from, float to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Begin(UiTweenKind.Fill, image, new Vector4(from, 0, 0, 0), new Vector4(to, 0, 0, 0), false, recipe, seconds, delay);

        public int FillTo(Image image, float to, UiRecipe recipe, float seconds = 0f, float delay = 0f)
            => Begin(UiTweenKind.Fill, image, Vector4.zero, new Vector4(to, 0, 0, 0), true, recipe, seconds, delay);

        /// <summary>
        /// Zero, unknown or already ended handles are ignored; the target keeps whatever value it
        /// shows at that moment.
        /// </summary>
        public void Cancel(int handle)
        {
            var i = IndexOf(handle);
            if (i >= 0)
            {
                Clear(i);
            }
        }

        // Also matches any tween on the target's GameObject.
        public void Cancel(UnityEngine.Object target)
        {
            // ReferenceEquals rejects only a true null, so a destroyed target still matches its
            // slots here and they get cleared.
            if (ReferenceEquals(target, null))
            {
                return;
            }
            // With the GameObject in hand, a tween on another component of the same object also
            // matches; for example, cancelling an Image also stops a scale tween on its
            // RectTransform.
            var go = GameObjectOf(target);
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id != 0 && Matches(ref _slots[i], target, go))
                {
                    Clear(i);
                }
            }
        }

        // Finish snaps to the end value; Cancel leaves the current one.
        public void Finish(int handle)
        {
            // Complete writes the slot's end value if the target still exists, then frees the
            // slot.
            var i = IndexOf(handle);
            if (i >= 0)
            {
                Complete(i);
            }
        }

        public void Finish(UnityEngine.Object target)
        {
            if (ReferenceEquals(target, null))
            {
                return;
            }
            var go = GameObjectOf(target);
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id != 0 && Matches(ref _slots[i], target, go))
                {
                    Complete(i);
                }
            }
        }

        /// <summary>
        /// Writes each live slot's end value and frees it; the last Clear disables the component.
        /// </summary>
        public void FinishAll()
        {
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id != 0)
                {
                    Complete(i);
                }
            }
        }

        /// <summary>
        /// Frees every slot without writing, so targets stay partway through.
        /// </summary>
        public void CancelAll()
        {
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id != 0)
                {
                    Clear(i);
                }
            }
        }

        /// <summary>
        /// False for 0 and for a handle whose tween has ended; each Begin issues a fresh Id, so an
        /// old handle does not match the tween that replaced it.
        /// </summary>
        public bool IsLive(int handle) => IndexOf(handle) >= 0;

        // Any tween on the target, whatever its kind.
        public bool IsAnimating(UnityEngine.Object target)
        {
            if (ReferenceEquals(target, null))
            {
                return false;
            }
            var go = GameObjectOf(target);
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id != 0 && Matches(ref _slots[i], target, go))
                {
                    return true;
                }
            }
            return false;
        }

        // Only a tween of this kind on exactly this target.
        public bool IsAnimating(UnityEngine.Object target, UiTweenKind kind) => Find(target, kind) >= 0;

        /// <summary>
        /// Ticks once per frame, but only while enabled, and the component stays disabled while no
        /// tween is live.
        /// </summary>
        void LateUpdate() => Tick(Now);

        public void Tick() => Tick(Now);

        /// <summary>
        /// Each slot's elapsed time is measured against the Start it took from Now when it began;
        /// passing now explicitly lets a caller drive time by hand.
        /// </summary>
        public void Tick(float now)
        {
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id == 0)
                {
                    continue;
                }
                // A destroyed target is not animatable and not worth a crash.
                if (_slots[i].Target == null)
                {
                    Clear(i);
                    continue;
                }
                // Example: a slot started at 2.0 and ticked at now 2.5 has elapsed 0.5, and that
                // figure still includes its delay.
                var elapsed = now - _slots[i].Start;
                var recipe = _slots[i].Recipe;
                // HudAnim decides completion before any sampling, so the last frame writes the
                // exact end value and not a sampled one.
                if (HudAnim.Done(recipe, _slots[i].Seconds, _slots[i].Delay, elapsed))
                {
                    Complete(i);
                    continue;
                }
                // Still in the delay: hold the from value, which Write already set.
                if (elapsed < _slots[i].Delay + UiMotion.HoldSeconds(recipe))
                {
                    continue;
                }
                // HudAnim turns elapsed time into progress p using the same recipe, duration and
                // delay, and Sample maps p between From and To.
                var p = HudAnim.Progress(recipe, _slots[i].Seconds, _slots[i].Delay, elapsed);
                Write(_slots[i].Kind, _slots[i].Target, Sample(ref _slots[i], p));
            }
            // Also covers a manual Tick with nothing live, a case in which Clear never ran.
            if (_live == 0)
            {
                enabled = false;
            }
        }

        // Under reduced motion geometry snaps instead of moving: an exit stays
        // where it is, an entry lands at its target, and a fading recipe fades
        // the element's CanvasGroup instead.
        int Geometry(UiTweenKind kind, RectTransform rt, Vector4 from, Vector4 to, bool fromCurrent, UiRecipe recipe, float seconds, float delay)
        {
            // Falls through to plain Begin without reduced motion, and also with a null target, no
            // recipe, the instant setting or a non-finite end value.
            if (!UiMotion.Reduced || rt == null || recipe == null || UiMotion.Instant || !Finite(to))
            {
                return Begin(kind, rt, from, to, fromCurrent, recipe, seconds, delay);
            }
            // As in Begin, an existing tween of this kind on the target is replaced, and the
            // target's current value is read as the start.
            var existing = Find(rt, kind);
            var now = (existing >= 0 || fromCurrent || !Finite(from)) ? Read(kind, rt) : from;
            if (existing >= 0)
            {
                Clear(existing);
            }
            // The snap: an exit recipe leaves the element where it is now, and anything else lands
            // on the end value; with no fade the result is 0, meaning no handle.
            Write(kind, rt, recipe.Exit ? now : to);
            if (!recipe.Fades)
            {
                return 0;
            }
            // Adds a CanvasGroup when there is none so the fade has something to drive; the group
            // stays on the object afterwards.
            var group = rt.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = rt.gameObject.AddComponent<CanvasGroup>();
            }
            // A fade already running on the group is left alone, and no new handle is returned.
            if (Find(group, UiTweenKind.Alpha) >= 0)
            {
                return 0;
            }
            var alpha = group.alpha;
            if (recipe.Exit)
            {
                return Begin(UiTweenKind.Alpha, group, new Vector4(alpha, 0, 0, 0), Vector4.zero, false, recipe, seconds, delay);
            }
            // An entry fades from 0 to the group's alpha, or to 1 when that alpha is below one
            // 8-bit step (1/255); for example, alpha 0 gives a 0→1 fade rather than 0→0.
            var shown = alpha >= 1f / 255f ? alpha : 1f;
            return Begin(UiTweenKind.Alpha, group, Vector4.zero, new Vector4(shown, 0, 0, 0), false, recipe, seconds, delay);
        }

        int Begin(UiTweenKind kind, UnityEngine.Object target, Vector4 from, Vector4 to, bool fromCurrent, UiRecipe recipe, float seconds, float delay)
        {
            // Unity's == also treats a destroyed target as null; such a target, or a non-finite
            // end value, returns 0 without touching any slot.
            if (target == null || !Finite(to))
            {
                return 0;
            }
            // A negative or NaN delay becomes 0.
            if (delay < 0f || float.IsNaN(delay))
            {
                delay = 0f;
            }
            var existing = Find(target, kind);
            // When a live tween is being replaced, or the caller asked to start from the current
            // value, or from is not finite, the start is read from the target; a tween replaced
            // mid-flight therefore continues from where it visibly is.
            var now = (existing >= 0 || fromCurrent || !Finite(from)) ? Read(kind, target) : from;

            // With no recipe, or one that HudAnim already calls done at elapsed 0, the value snaps
            // straight to the end and any earlier tween of this kind is dropped.
            if (recipe == null || HudAnim.Done(recipe, seconds, delay, 0f))
            {
                if (existing >= 0)
                {
                    Clear(existing);
                }
                Write(kind, target, to);
                return 0;
            }
            if (existing < 0)
            {
                existing = FreeSlot();
                _live++;
            }
            // Even a reused slot gets a new Id, so the handle of the replaced tween stops
            // matching.
            _slots[existing].Id = NextId();
            _slots[existing].Kind = kind;
            _slots[existing].Target = target;
            _slots[existing].Go = GameObjectOf(target);
            _slots[existing].From = now;
            _slots[existing].To = to;
            // Start is taken from Now, not from any time that was passed to Tick.
            _slots[existing].Start = Now;
            _slots[existing].Delay = delay;
            _slots[existing].Seconds = seconds;
            _slots[existing].Recipe = recipe;
            // A delayed tween starts AT its from value, not wherever it was.
            Write(kind, target, now);
            enabled = true;
            return _slots[existing].Id;
        }

        // Fixed slab: a free slot, else the oldest snaps to its end.
        int FreeSlot()
        {
            // The oldest slot is the one with the lowest Id, since Ids increase with each start.
            var oldest = -1;
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id == 0)
                {
                    return i;
                }
                if (oldest < 0 || _slots[i].Id < _slots[oldest].Id)
                {
                    oldest = i;
                }
            }
            // Complete snaps the evicted tween to its end and lowers _live; Begin then takes the
            // slot and raises _live again.
            Evictions++;
            Complete(oldest);
            return oldest;
        }

        /// <summary>
        /// Never returns 0 or a negative number, because 0 marks an empty slot and means "no
        /// tween"; if the counter wraps to 0 or below, it restarts at 1.
        /// </summary>
        int NextId()
        {
            _nextId++;
            if (_nextId <= 0)
            {
                _nextId = 1;
            }
            return _nextId;
        }

        int IndexOf(int handle)
        {
            // Handle 0 is what the starters return when no tween was created, so it never names a
            // slot.
            if (handle == 0)
            {
                return -1;
            }
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id == handle)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Unlike Matches, this requires the exact stored target and kind; another component on the
        /// same GameObject does not count.
        /// </summary>
        int Find(UnityEngine.Object target, UiTweenKind kind)
        {
            if (ReferenceEquals(target, null))
            {
                return -1;
            }
            for (var i = 0; i < Capacity; i++)
            {
                if (_slots[i].Id != 0 && _slots[i].Kind == kind && ReferenceEquals(_slots[i].Target, target))
                {
                    return i;
                }
            }
            return -1;
        }

        // The stored target itself, or any tween on the same GameObject.
        static bool Matches(ref Slot s, UnityEngine.Object target, GameObject go)
            => ReferenceEquals(s.Target, target) || (go != null && ReferenceEquals(s.Go, go));

        /// <summary>
        /// A GameObject maps to itself and a Component to its gameObject; any other Object gives
        /// null, so Matches can only match it as the exact target.
        /// </summary>
        static GameObject GameObjectOf(UnityEngine.Object target)
        {
            var go = target as GameObject;
            if (go != null)
            {
                return go;
            }
            var c = target as Component;
            if (c == null)
            {
                return null;
            }
            return c.gameObject;
        }

        void Complete(int i)
        {
            // A destroyed target is skipped for the write, but its slot is still freed.
            if (_slots[i].Target != null)
            {
                Write(_slots[i].Kind, _slots[i].Target, _slots[i].To);
            }
            Clear(i);
        }

        void Clear(int i)
        {
            // Does nothing for an empty slot, so repeated calls cannot push _live down twice.
            if (_slots[i].Id == 0)
            {
                return;
            }
            _slots[i] = default;
            _live--;
            if (_live <= 0)
            {
                _live = 0;
                enabled = false;
            }
        }

        // Scale and move may overshoot; everything else stays between its ends.
        static Vector4 Sample(ref Slot s, float p)
        {
            // Example: scale from 1 to 1.2 with p 1.1 gives 1.22; the other kinds use Lerp, which
            // clamps p to 0..1 and so stays between the two ends.
            if (s.Kind == UiTweenKind.Scale || s.Kind == UiTweenKind.Move)
            {
                return Vector4.LerpUnclamped(s.From, s.To, p);
            }
            return Vector4.Lerp(s.From, s.To, p);
        }

        static Vector4 Read(UiTweenKind kind, UnityEngine.Object target)
        {
            // Each cast follows the kind, and the default branch is Fill; scale reads only x,
            // since Write always sets x and y together.
            switch (kind)
            {
                case UiTweenKind.Scale:
                {
                    var s = ((Transform)target).localScale;
                    return new Vector4(s.x, 0, 0, 0);
                }
                case UiTweenKind.Alpha:
                    return new Vector4(((CanvasGroup)target).alpha, 0, 0, 0);
                case UiTweenKind.Move:
                {
                    var a = ((RectTransform)target).anchoredPosition;
                    return new Vector4(a.x, a.y, 0, 0);
                }
                case UiTweenKind.Color:
                {
                    var c = ((Graphic)target).color;
                    return new Vector4(c.r, c.g, c.b, c.a);
                }
                default:
                    return new Vector4(((Image)target).fillAmount, 0, 0, 0);
            }
        }

        // Writes only on change, so a settled value leaves the canvas untouched.
        static void Write(UiTweenKind kind, UnityEngine.Object target, Vector4 v)
        {
            switch (kind)
            {
                case UiTweenKind.Scale:
                {
                    var t = (Transform)target;
                    var s = t.localScale;
                    // Scale is uniform: v.x goes to both x and y, and z is kept.
                    if (s.x != v.x || s.y != v.x)
                    {
                        t.localScale = new Vector3(v.x, v.x, s.z);
                    }
                    break;
                }
                case UiTweenKind.Alpha:
                {
                    var g = (CanvasGroup)target;
                    // Alpha is clamped, so an overshooting value still lands in 0..1.
                    var a = Mathf.Clamp01(v.x);
                    if (g.alpha != a)
                    {
                        g.alpha = a;
                    }
                    break;
                }
                case UiTweenKind.Move:
                {
                    var rt = (RectTransform)target;
                    var cur = rt.anchoredPosition;
                    if (cur.x != v.x || cur.y != v.y)
                    {
                        rt.anchoredPosition = new Vector2(v.x, v.y);
                    }
                    break;
                }
                case UiTweenKind.Color:
                {
                    var g = (Graphic)target;
                    var c = new Color(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y), Mathf.Clamp01(v.z), Mathf.Clamp01(v.w));
                    var cur = g.color;
                    if (cur.r != c.r || cur.g != c.g || cur.b != c.b || cur.a != c.a)
                    {
                        g.color = c;
                    }
                    break;
                }
                default:
                {
                    var img = (Image)target;
                    var f = Mathf.Clamp01(v.x);
                    if (img.fillAmount != f)
                    {
                        img.fillAmount = f;
                    }
                    break;
                }
            }
        }

        // NaN compares false both ways, so a `v < 0` guard lets it through.
        static bool Finite(Vector4 v) => Finite(v.x) && Finite(v.y) && Finite(v.z) && Finite(v.w);
        /// <summary>
        /// Infinities are rejected as well, because they would spread through interpolation.
        /// </summary>
        static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);

        /// <summary>
        /// A value type kept in the array, so fields are changed through _slots[i] in place;
        /// Matches and Sample take it by ref, because a copy would not change the stored slot.
        /// </summary>
        struct Slot
        {
            public int Id;
            public UiTweenKind Kind;
            public UnityEngine.Object Target;
            // The target's GameObject, kept beside Target for matching by GameObject.
            public GameObject Go;
            /// <summary>
            /// Scale, alpha and fill use only x, move uses x and y, and color uses all four.
            /// </summary>
            public Vector4 From, To;
            public float Start;
            public float Delay;
            public float Seconds;
            public UiRecipe Recipe;
        }
    }
}
