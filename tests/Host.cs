// The host's part for the tests: boots the plug-in once per run as the example does (BepInEx loads it,
// Photon's handler wakes) and plays the other peers through the Photon stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using NuageRoles;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The plug-in, its hosts and the game keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetworkSync.Tests
{
    internal static partial class Host
    {
        public const int Master = 1;

        /// <summary>Every line the plug-ins logged, as "Level: text".</summary>
        public static readonly List<string> Log = new List<string>();
        public static string ConfigDir;
        private static bool booted;
        private static readonly List<GameObject> Spawned = new List<GameObject>();

        private sealed class Capture : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                lock (Log) Log.Add(e.Level + ": " + e.Data);
            }

            public void Dispose() { }
        }

        /// <summary>Once per run (and per Fresh copy): a config left by an older version, the plug-ins
        /// loaded, Photon started, one frame.</summary>
        public static void Boot()
        {
            if (booted) return;
            booted = true;
            ConfigDir = Path.Combine(Path.GetTempPath(), "networksync-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
            File.WriteAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg"),
                "[1. Main]\nCart Authority = true\n\n[2. Network]\nState Rate = 45\n\n[3. Debug]\nOverlay = true\n");
            Logger.Listeners.Add(new Capture());
            var manager = new GameObject("BepInEx_Manager");
            HostLoader.Load<NajRolesPlugin>(manager);
            HostLoader.Load<Plugin>(manager);
            Cloud.Start();
            Engine.RunFrame();
        }

        /// <summary>Boots, then leaves any room, destroys what earlier tests spawned and forgets what
        /// was sent, so each test starts outside a room.</summary>
        public static void Fresh()
        {
            Boot();
            Cloud.LeaveRoom();
            foreach (GameObject go in Spawned) if (go) UnityEngine.Object.Destroy(go);
            Spawned.Clear();
            Engine.RunFrame();
            Cloud.ClearSent();
            lock (Log) Log.Clear();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.RunFrame();
        }

        /// <summary>Runs frames of virtual time.</summary>
        public static void Seconds(float s)
        {
            Frames(Mathf.CeilToInt(s / Engine.FrameSeconds));
        }

        public static bool Logged(string part)
        {
            lock (Log) return Log.Exists(l => l.Contains(part));
        }

        /// <summary>The properties a peer running NetworkSync publishes (all features on).</summary>
        public static Hashtable Modded(int feat = 1023)
        {
            return new Hashtable { { "ss.v", 8 }, { "ss.mv", Plugin.Version }, { "ss.auth", 1 }, { "ss.cart", 1 }, { "ss.feat", feat } };
        }

        /// <summary>This peer hosts (actor 1); the others join running NetworkSync.</summary>
        public static void HostRoom(params int[] others)
        {
            foreach (int a in others) Cloud.Describe(a, "P" + a, Modded());
            Cloud.JoinRoom(Master, Master, others);
            Frames(2);
        }

        /// <summary>This peer joins as a client of a master (actor 1) that runs NetworkSync.</summary>
        public static void ClientRoom(int local = 2, params int[] others)
        {
            Cloud.Describe(Master, "Host", Modded());
            foreach (int a in others) Cloud.Describe(a, "P" + a, Modded());
            Cloud.JoinRoom(local, Master, others);
            Frames(2);
        }

        /// <summary>A networked grab object as the game's prefabs come: body, view, transform view,
        /// impact detector, grab object, plus any extra scripts (added before the grab object wakes).</summary>
        public static PhysGrabObject Spawn(int viewId, Vector3 at, params Type[] scripts)
        {
            var go = new GameObject("Prop" + viewId);
            Spawned.Add(go);
            go.transform.position = at;
            go.AddComponent<Rigidbody>();
            go.AddComponent<PhotonView>().ViewID = viewId;
            go.AddComponent<PhotonTransformView>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            foreach (Type t in scripts) go.AddComponent(t);
            PhysGrabObject pgo = go.AddComponent<PhysGrabObject>();
            Frames(1);
            return pgo;
        }

        /// <summary>Keeps a GameObject the test made so the next Fresh destroys it.</summary>
        public static T Keep<T>(T go) where T : UnityEngine.Object
        {
            GameObject g = go as GameObject ?? (go as Component)?.gameObject;
            if (g) Spawned.Add(g);
            return go;
        }
    }

    /// <summary>
    /// A fresh copy of the plug-in, its hosts and this assembly in a load context of its own, for the
    /// boot paths (late hook, failed hooks) that the shared boot has already passed. The scenario is a
    /// public static method returning a string, run inside that copy.
    /// </summary>
    internal sealed class FreshCopy : AssemblyLoadContext
    {
        private static readonly string[] Own =
            { "UnityEngine", "BepInEx", "PhotonUnityNetworking", "Assembly-CSharp", "NajRoles", "NetworkSync", "NetworkSync.Tests" };

        /// <summary>The text given to Run, for the scenario to read.</summary>
        public static string Arg => (string)AppContext.GetData("fresh-copy.arg");

        // Each copy gets a module id of its own: Harmony finds patch methods by module id and token,
        // so copies sharing the file's id would get each other's patch methods.
        protected override Assembly Load(AssemblyName name)
        {
            if (Array.IndexOf(Own, name.Name) < 0) return null;
            byte[] b = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
            byte[] id;
            using (var pe = new PEReader(new MemoryStream(b)))
            {
                MetadataReader md = pe.GetMetadataReader();
                id = md.GetGuid(md.GetModuleDefinition().Mvid).ToByteArray();
            }
            byte[] fresh = Guid.NewGuid().ToByteArray();
            for (int i = 0; i + 16 <= b.Length; i++)
                if (b.AsSpan(i, 16).SequenceEqual(id)) fresh.CopyTo(b, i);
            return LoadFromStream(new MemoryStream(b));
        }

        public static string Run(Type scenario, string method, string arg = null)
        {
            AppContext.SetData("fresh-copy.arg", arg);
            Assembly tests = new FreshCopy().LoadFromAssemblyName(new AssemblyName("NetworkSync.Tests"));
            try
            {
                return (string)tests.GetType(scenario.FullName).GetMethod(method).Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
