using System;
using UnityEngine.InputSystem;

namespace Solrivio.Game
{
    /// A key-bind refused or changed (pure; exercised by the harness).
    ///   Refusal, when not None, says why the bind was refused and nothing changed.
    ///   A swap is a normal rebind whose target key already drove another bound action:
    ///   Displaced names that other action so the UI can say what moved.
    ///   CtrlHeld records that a Ctrl was down when the key was read.
    public struct Rebind
    {
        public string Action;
        public Key Key;
        public Key Previous;
        public string Displaced;
        public BindRefusal Refusal;
        public bool CtrlHeld;

        public bool Ok => Refusal == BindRefusal.None;
        public bool Changed => Ok && Key != Previous;
        public bool Swapped => Changed && Displaced != null;
    }
}
