// The player: a stand-in for Unity's player executable. It hands the game assembly and the
// build's scene list to the engine stand-in's player loop and ends the process with
// Application.Quit's exit code, as a Unity player does.
using System;
using System.Reflection;
using UnityEngine;

namespace Solrivio.Player
{
    static class Program
    {
        static void Main()
        {
            Assembly game = Assembly.Load("Solrivio.Game");
            int code = PlayerLoopHost.Run(new[] { game }, new[] { "Menu", "Shipment", "Rust", "Nuketown", "Range" });
            Environment.Exit(code);
        }
    }
}
