// Stand-in for the game executable RacerRevengePC.exe: it records that it was started by writing
// its arguments and working directory to started.txt in its own folder, then ends.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), string.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
    }
}
