using System;
using UnityEngine;

namespace Solrivio.Game
{
    /// <summary>
    /// A connect in progress: three block cubes in a row, lit one after another while it runs, counting
    /// the whole seconds since it began. A failed connect leaves the cubes standing in the danger colour.
    /// </summary>
    public sealed class BlockSpinner : MonoBehaviour
    {
        public const int Cubes = 3;
        public const float CubeSize = 12f;
        public const float CubeGap = 6f;
        public const float CubeDepth = 3f;
        /// <summary>Seconds each cube stays lit.</summary>
        public const float StepSeconds = 0.2f;

        /// <summary>The row's width: every cube and the gaps between.</summary>
        public static float Width
        {
            get { return Cubes * CubeSize + (Cubes - 1) * CubeGap; }
        }

        public bool Running { get; private set; }
        public bool Failed { get; private set; }
        public bool Shown
        {
            get { return gameObject.activeSelf; }
        }

        /// <summary>Whole seconds since the connect began.</summary>
        public int WholeSeconds
        {
            get { return Mathf.FloorToInt(_age); }
        }

        /// <summary>Raised each time another whole second has passed while running.</summary>
        public event Action<int> SecondChanged;

        readonly BlockPlate[] _cubes = new BlockPlate[Cubes];
        float _age;
        int _lit = -1;

        public static BlockSpinner Make(MenuUi ui, RectTransform parent, string name)
        {
            RectTransform root = ui.MakeGroup(parent, name);
            var spinner = root.gameObject.AddComponent<BlockSpinner>();
            for (int i = 0; i < Cubes; i++)
            {
                RectTransform cube = ui.MakeGroup(root, "Cube " + i);
                MenuUi.At(cube, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                    new Vector2(i * (CubeSize + CubeGap), 0f), new Vector2(CubeSize, CubeSize));
                var plate = cube.gameObject.AddComponent<BlockPlate>();
                plate.raycastTarget = false;
                spinner._cubes[i] = plate;
            }
            spinner.Paint();
            root.gameObject.SetActive(false);
            return spinner;
        }

        /// <summary>Show the row and start counting from zero.</summary>
        public void Begin()
        {
            _age = 0f;
            _lit = -1;
            Failed = false;
            Running = true;
            gameObject.SetActive(true);
            Paint();
        }

        /// <summary>The connect ended well: the row goes.</summary>
        public void Stop()
        {
            Running = false;
            gameObject.SetActive(false);
        }

        /// <summary>The connect failed: the count stops and the cubes stand in the danger colour.</summary>
        public void Fail()
        {
            Running = false;
            Failed = true;
            gameObject.SetActive(true);
            Paint();
        }

        /// <summary>Put the row away without an outcome.</summary>
        public void Hide()
        {
            Running = false;
            Failed = false;
            gameObject.SetActive(false);
        }

        void Update()
        {
            if (!Running) return;
            int before = WholeSeconds;
            _age += Time.unscaledDeltaTime;
            Paint();
            if (WholeSeconds != before && SecondChanged != null) SecondChanged(WholeSeconds);
        }

        void Paint()
        {
            int lit = Running && !UiTheme.InstantTransitions ? Mathf.FloorToInt(_age / StepSeconds) % Cubes : -1;
            if (lit == _lit && Running) return;
            _lit = lit;
            for (int i = 0; i < _cubes.Length; i++)
            {
                if (_cubes[i] == null) continue;
                BlockSwatch swatch = Failed ? BlockStyle.Danger : (i == lit || !Running ? BlockStyle.Accent : BlockStyle.SlateMenu);
                _cubes[i].Set(swatch, i == lit ? CubeDepth : CubeDepth * 0.5f, 1f);
            }
        }
    }
}
