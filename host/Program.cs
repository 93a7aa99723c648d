// The start: does what the engine does when it opens the game's first scene, then runs frames.
// Usage: dotnet run --project host [-- --data DIR] [--frames N] [--preset NAME] [--room-editor]
//   --data DIR     the save folder (Application.persistentDataPath); default ADVR_DATA or ~/.local/share/vr-dungeon
//   --frames N     frames to run after the game reports initialized (default: until stopped)
//   --preset NAME  the controller preset the player picks when the first start asks for one (default "index")
//   --room-editor  starts the room editor (its own program) instead of the game
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        string data = Environment.GetEnvironmentVariable("ADVR_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "vr-dungeon");
        int frames = -1;
        string preset = "index";
        bool roomEditor = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data") data = args[++i];
            else if (args[i] == "--frames") frames = int.Parse(args[++i]);
            else if (args[i] == "--preset") preset = args[++i];
            else if (args[i] == "--room-editor") roomEditor = true;
        }
        GameHandler game = roomEditor ? FirstScene.LoadRoomEditor(FirstScene.FindStreamingAssets(), data, preset) : FirstScene.Load(FirstScene.FindStreamingAssets(), data, preset);
        if (!FirstScene.RunUntilInitialized(game))
        {
            Console.Error.WriteLine("The game did not finish its startup.");
            return 1;
        }
        Console.WriteLine("Game initialized.");
        for (int i = 0; frames < 0 || i < frames; i++)
        {
            PlayerLoopRunner.Frame();
            if (PlayerLoopRunner.quitRequested) break;
            if (frames < 0) System.Threading.Thread.Sleep((int)(PlayerLoopRunner.frameDeltaTime * 1000)); // until stopped: at the frame rate
        }
        return 0;
    }
}
