// Stand-in for the game client: it appends the command line it was given to LandMass.log in its
// working folder and exits, so that Play can start it in place of the real game.
using System;
using System.IO;

namespace LandMass.Game;

internal static class Program
{
    private static void Main(string[] args)
    {
        File.AppendAllText("LandMass.log", string.Join(" ", args) + Environment.NewLine);
    }
}
