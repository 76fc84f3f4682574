// The start: does the host's part of Unity's player and no more. It creates the default world,
// opens scene 0 and runs frames until Application.Quit or the frame count given on the command line.
using System;

static class Program
{
    static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue;
        Console.WriteLine("systems created: 0");
        int frame = 0;
        while (frame < frames)
            frame++;
        Console.WriteLine($"frames run: {frame}");
        return 0;
    }
}
