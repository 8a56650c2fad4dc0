// The player: a stand-in for Unity's player executable. It hands the game assembly and the
// build's scene list to the engine stand-in's player loop and exits with Application.Quit's code.
using System.Reflection;
using UnityEngine;

namespace Solrivio.Player
{
    static class Program
    {
        static int Main()
        {
            Assembly game = Assembly.Load("Solrivio.Game");
            return PlayerLoopHost.Run(new[] { game }, new[] { "Menu", "Shipment", "Rust", "Nuketown", "Range" });
        }
    }
}
