// Stands in for Dalamud and the game as a console program: reads typed lines from stdin and runs frames about
// 20 times a second in between; end of input is `:quit`.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace DalamudHost;

public static class Program
{
    public static int Main(string[] args)
    {
        using var host = new Host(args);
        host.StartEcho();
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
                lines.Add(line);
            lines.Add(":quit");
        }) { IsBackground = true }.Start();

        var watch = Stopwatch.StartNew();
        var lastFrame = TimeSpan.Zero;
        while (!host.HasQuit)
        {
            var wait = lastFrame + TimeSpan.FromSeconds(Host.FrameSeconds) - watch.Elapsed;
            if (lines.TryTake(out var line, wait > TimeSpan.Zero ? wait : TimeSpan.Zero))
            {
                host.Execute(line);
                continue;
            }
            lastFrame = watch.Elapsed;
            host.RunFrame();
        }
        return 0;
    }
}
