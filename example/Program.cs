// The host's part, on the stand-ins: BepInEx loads the plug-in, the game starts Photon and joins a room,
// and the engine runs frames. Each line on standard input names a key pressed in the next frame (e.g. F10);
// what the GUI drew is printed whenever it changes.
//
//   dotnet run --project example [-- --client] [--najroles] [--frames N]
//     --client     join as a client whose master (actor 1) runs NetworkSync; otherwise host alone
//     --najroles   load the NajRoles stand-in beside it
//     --frames N   stop after N frames (default 600, 10 s at 60 fps)
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using NetworkSync;
using NuageRoles;
using Photon.Pun;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        bool client = Array.IndexOf(args, "--client") >= 0;
        bool najRoles = Array.IndexOf(args, "--najroles") >= 0;
        int at = Array.IndexOf(args, "--frames");
        int frames = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 600;

        // As BepInEx does: the log goes to the console, then each plug-in is added to the manager
        // object, which runs its Awake and lists it in Chainloader.PluginInfos. The config file is
        // BepInEx/config/networksync.repo.cfg under the current folder.
        Logger.Listeners.Add(new ConsoleLogListener());
        var manager = new GameObject("BepInEx_Manager");
        if (najRoles) HostLoader.Load<NajRolesPlugin>(manager);
        HostLoader.Load<Plugin>(manager);

        // As the game does: Photon starts (its PhotonHandler wakes, where the plug-in hooks in), then
        // the room is joined.
        Cloud.Start();
        if (client)
        {
            // What a master running NetworkSync with default settings publishes: the format and
            // version, authority and carts on, and every feature bit it can serve.
            Cloud.Describe(1, "Host", new Hashtable
            {
                { "ss.v", 8 }, { "ss.mv", Plugin.Version }, { "ss.auth", 1 }, { "ss.cart", 1 }, { "ss.feat", 1023 },
            });
            Cloud.JoinRoom(2, 1);
        }
        else
            Cloud.JoinRoom(1, 1);

        // Keys come from a reader thread so frames keep running while nobody types; the run ends
        // when the frames are done or standard input has ended and every key was pressed.
        var keys = new ConcurrentQueue<string>();
        bool ended = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) keys.Enqueue(line.Trim());
            Volatile.Write(ref ended, true);
        }) { IsBackground = true }.Start();

        string shown = "";
        for (int frame = 1; frame <= frames; frame++)
        {
            bool done = Volatile.Read(ref ended);
            string name;
            if (keys.TryDequeue(out name))
            {
                KeyCode key;
                if (Enum.TryParse(name, true, out key)) Engine.PressKey(key);
                else if (name.Length > 0) Console.WriteLine("unknown key: " + name);
            }
            Engine.RunFrame();
            string drawn = Regex.Replace(string.Join("\n", GUI.Drawn), "<[^>]*>", "");
            if (drawn != shown)
            {
                shown = drawn;
                Console.WriteLine("--- frame " + frame + (drawn.Length == 0 ? ": panel hidden" : ":\n" + drawn));
            }
            if (done && keys.IsEmpty) break;
            Thread.Sleep((int)(Engine.FrameSeconds * 1000f));
        }
        return 0;
    }
}
