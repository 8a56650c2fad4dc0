using System;
using System.Reflection;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// Reaches the title intro and the backdrop's parallax by name, and by nothing else.
    /// </summary>
    /// <remarks>
    /// The composer looks for <c>Solrivio.Game.StartIntro</c> and <c>Solrivio.Game.StartIntroTargets</c>
    /// by their full names and uses them if they are there, and wires the backdrop's
    /// <c>Parallax.PointerPixels</c> the same way, so the trailer runs whether or not they exist.
    /// </remarks>
    public static class FilmMenuMoments
    {
        /// <summary>The intro's full type name.</summary>
        public const string IntroTypeName = "Solrivio.Game.StartIntro";

        /// <summary>The intro targets' full type name.</summary>
        public const string TargetsTypeName = "Solrivio.Game.StartIntroTargets";

        private const BindingFlags StaticPublic = BindingFlags.Public | BindingFlags.Static;
        private const BindingFlags InstancePublic = BindingFlags.Public | BindingFlags.Instance;

        private static MethodInfo _step;
        private static PropertyInfo _running;

        /// <summary>The intro's type, or null when this build has none.</summary>
        public static Type IntroType
        {
            get { return typeof(FilmMenuMoments).Assembly.GetType(IntroTypeName, false); }
        }

        /// <summary>The intro targets' type, or null when this build has none.</summary>
        public static Type TargetsType
        {
            get { return typeof(FilmMenuMoments).Assembly.GetType(TargetsTypeName, false); }
        }

        /// <summary>`StartIntro.Play(MenuUi, StartIntroTargets)`, or null.</summary>
        public static MethodInfo PlayMethod()
        {
            var t = IntroType;
            var targets = TargetsType;
            if (t == null || targets == null) return null;
            return t.GetMethod("Play", StaticPublic, null, new[] { typeof(MenuUi), targets }, null);
        }

        /// <summary>`StartIntroTargets.From(StartPage)`, or null.</summary>
        public static MethodInfo TargetsMethod()
        {
            var targets = TargetsType;
            if (targets == null) return null;
            return targets.GetMethod("From", StaticPublic, null, new[] { typeof(StartPage) }, null);
        }

        /// <summary><c>StartIntro.Step(float, bool)</c>, or null.</summary>
        public static MethodInfo StepMethod()
        {
            var t = IntroType;
            if (t == null) return null;
            return t.GetMethod("Step", InstancePublic, null, new[] { typeof(float), typeof(bool) }, null);
        }

        /// <summary>Starts the title intro on a menu and its start page, and says in <paramref name="note"/> whether it could.</summary>
        public static Behaviour StartBuildIn(MenuUi ui, StartPage start, out string note)
        {
            if (IntroType == null || TargetsType == null)
            {
                note = "absent (no " + IntroTypeName + " in this build)";
                return null;
            }
            var play = PlayMethod();
            var targets = TargetsMethod();
            if (play == null || targets == null || StepMethod() == null)
            {
                note = "absent (StartIntro.Play(MenuUi, StartIntroTargets), StartIntroTargets.From(StartPage) or StartIntro.Step(float, bool) is missing)";
                return null;
            }
            object w = targets.Invoke(null, new object[] { start });
            var intro = play.Invoke(null, new object[] { ui, w }) as Behaviour;
            note = intro != null ? "yes" : "absent (StartIntro.Play made nothing: no canvas)";
            return intro;
        }

        /// <summary>
        /// Advances the intro by <paramref name="dt"/>, and answers whether it is still running.
        /// </summary>
        public static bool StepBuildIn(Behaviour intro, float dt)
        {
            if (intro == null) return false;
            if (_step == null || _step.DeclaringType != intro.GetType())
            {
                _step = StepMethod();
                _running = IntroType != null ? IntroType.GetProperty("Running", InstancePublic) : null;
            }
            if (_step == null) return false;
            StepArgs[0] = dt;
            StepArgs[1] = false;
            _step.Invoke(intro, StepArgs);
            if (intro == null) return false;
            return _running == null || (bool)_running.GetValue(intro, null);
        }

        private static readonly object[] StepArgs = new object[2];

        /// <summary>
        /// Hands the backdrop's parallax a pointer source, and says in <paramref name="note"/> whether it could.
        /// </summary>
        public static bool WireParallax(MenuBackdrop backdrop, Func<Vector2?> pointer, out string note)
        {
            if (backdrop == null)
            {
                note = "absent (no backdrop)";
                return false;
            }
            FieldInfo pointerField;
            object p = Parallax(backdrop, out pointerField);
            if (p == null || pointerField == null)
            {
                note = "absent (MenuBackdrop has no Parallax.PointerPixels of type Func<Vector2?>)";
                return false;
            }
            pointerField.SetValue(p, pointer);
            note = "yes";
            return true;
        }

        /// <summary>The backdrop's parallax, boxed, and its <c>PointerPixels</c> field, each by its readable name.</summary>
        public static object Parallax(MenuBackdrop backdrop, out FieldInfo pointerField)
        {
            pointerField = null;
            if (backdrop == null) return null;
            var property = backdrop.GetType().GetProperty("Parallax", InstancePublic);
            object p = property != null ? property.GetValue(backdrop, null) : null;
            if (p == null) return null;
            var field = p.GetType().GetField("PointerPixels", InstancePublic);
            if (field != null && field.FieldType == typeof(Func<Vector2?>)) pointerField = field;
            return p;
        }
    }
}
