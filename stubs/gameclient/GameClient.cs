// Game-client stand-in (not the game): built as GrandFantasia.exe, the config's game exe. The
// launcher starts it like the real client; it writes what it was given to gameclient.txt in its
// working folder (the arguments, as received, after "args:", then the launch token from
// TORDARA_LAUNCH_TOKEN and the folder) and stays up a few seconds, as a starting client would.
using System;
using System.IO;
using System.Threading;

public static class GameClient
{
    public static int Main(string[] args)
    {
        string token = Environment.GetEnvironmentVariable("TORDARA_LAUNCH_TOKEN") ?? string.Empty;
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "gameclient.txt"),
            "args: " + string.Join(" ", args) + "\n" +
            "token: " + token + "\n" +
            "cwd: " + Environment.CurrentDirectory + "\n");
        Thread.Sleep(TimeSpan.FromSeconds(5));
        return 0;
    }
}
