// Stand-in for the game, AssetOnline.exe, which is not part of this project: it records that it
// started, with its working folder and arguments, in started.txt beside itself. setup.sh builds it
// and signs it with the stand-in code-signing certificate.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args) =>
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"),
                           Environment.CurrentDirectory + "\n" + string.Join(" ", args) + "\n");
}
