// Stand-in for the launcher that the updater downloads and starts: it reports the arguments it was started with.
internal static class Launcher
{
    private static void Main(string[] args) => System.Console.WriteLine("launcher started: " + string.Join(" ", args));
}
