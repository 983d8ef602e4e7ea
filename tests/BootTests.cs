/*
 * Boots the NetworkSync plug-in under BepInEx and checks what the boot leaves behind: the written
 * config file, range clamping, migration of older section layouts, Harmony patch application, the
 * Photon hook state and per-frame system ticking. Each scenario that needs its own boot is a
 * public static method that returns a string. The facts and theories run these through
 * FreshCopy.Run, passing one argument string that the method splits on '|', and then assert on the
 * returned log text. BootKit supplies the boot sequence and log capture, and Probe supplies a
 * countable system. CleanLog is one clean-boot log that several facts share.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using NetworkSync.Core;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    /// <summary>Boot helpers: boots for fresh copies, a probe system, the panel as drawn.</summary>
    internal static class BootKit
    {
        /// <summary>
        /// Captures every BepInEx log event into Host.Log as "Level: data", which BootKit.LogText
        /// joins later. The lock serialises additions to the shared list.
        /// </summary>
        private sealed class LogTo : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) { lock (Host.Log) Host.Log.Add(e.Level + ": " + e.Data); }
            public void Dispose() { }
        }

        /// <summary>In a fresh copy: a config file (or none), steps before BepInEx loads the plug-in, then Photon.</summary>
        public static void Boot(string cfg, Action before = null, bool photon = true)
        {
            // Each boot gets its own directory under the temp path, named with a GUID, so config
            // files from earlier boots never show up in this one. Paths.ConfigPath is pointed
            // there before the plug-in loads and binds its settings.
            Host.ConfigDir = Path.Combine(Path.GetTempPath(), "ns-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Host.ConfigDir);
            Paths.ConfigPath = Host.ConfigDir;
            // A null cfg leaves the directory empty, so the plug-in writes its defaults. Otherwise
            // the text is written to the plug-in's .cfg path, which lets the migration and
            // clamping tests seed old or out-of-range entries.
            if (cfg != null) File.WriteAllText(CfgPath, cfg);
            // The listener is added before the plug-in loads, so boot-time lines such as the
            // loaded banner and the patch counts are captured.
            Logger.Listeners.Add(new LogTo());
            // The hook runs after config and logging are in place but before the plug-in loads.
            // Tests use it to patch a method first under another Harmony ID, or to start Photon
            // early.
            before?.Invoke();
            HostLoader.Load<Plugin>(new GameObject("BepInEx_Manager"));
            // With photon false the caller starts Cloud itself later, for example after removing a
            // patch or adding a throwing listener.
            if (photon) Cloud.Start();
            Engine.RunFrame();
        }

        /// <summary>
        /// The same path the plug-in's config is read from: the boot directory plus Plugin.Guid and
        /// ".cfg".
        /// </summary>
        public static string CfgPath => Path.Combine(Host.ConfigDir, Plugin.Guid + ".cfg");
        public static string LogText => string.Join("\n", Host.Log);
        /// <summary>
        /// Returns null when the local player has no such custom property instead of throwing.
        /// CriticalMissing reads "ss.auth" this way.
        /// </summary>
        public static object Prop(string key) =>
            PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(key, out object v) ? v : null;

        /// <summary>
        /// Sets the entry in place and returns the same table, so entries can be added inline
        /// inside an expression.
        /// </summary>
        public static Hashtable With(Hashtable h, string key, object value) { h[key] = value; return h; }
    }

    /// <summary>A system registered with the plug-in's Runner: counts its ticks, throws on demand.</summary>
    internal sealed class Probe : ISystem
    {
        /// <summary>
        /// Single shared instance. Reset re-registers it and zeroes its counters, so each test
        /// reads counts from zero.
        /// </summary>
        public static readonly Probe I = new Probe();
        public string Name = "test.probe";
        /// <summary>
        /// Ticks, Fixed and Late count calls of Tick, FixedTick and LateTick. Throws is the number
        /// of upcoming Tick calls that will throw.
        /// </summary>
        public int Ticks, Fixed, Late, Throws;
        public string Area => Name;
        /// <summary>
        /// The tick is counted before the throw, so a failing tick still shows in Ticks. With
        /// Throws = 2, the next two ticks throw and the third returns normally.
        /// </summary>
        public void Tick() { Ticks++; if (Throws > 0) { Throws--; throw new InvalidOperationException("probe failed"); } }
        public void FixedTick() => Fixed++;
        public void LateTick() => Late++;
        public static Probe Reset() { Runner.Register(I); I.Ticks = I.Fixed = I.Late = I.Throws = 0; return I; }
    }

    public class BootTests
    {
        /// <summary>
        /// The factory runs once, on the first read of CleanLog.Value. Every fact that reads it
        /// therefore asserts on the same single clean boot.
        /// </summary>
        private static readonly Lazy<string> CleanLog = new Lazy<string>(() => FreshCopy.Run(typeof(BootTests), nameof(CleanBoot)));

        public static string CleanBoot()
        {
            // Returns the captured log followed by a "state=" line holding Bootstrap.State and its
            // status text, which PhotonHandlerWakeHooksIn matches against.
            Host.Boot();
            return BootKit.LogText + "\nstate=" + Bootstrap.State + " " + Bootstrap.StatusText;
        }

        [Fact]
        public void ConfigFileHasEverySectionAndKey()
        {
            Host.Fresh();
            string file = File.ReadAllText(Path.Combine(Host.ConfigDir, Plugin.Guid + ".cfg"));
            // Multiline makes ^ and $ anchor at each line, so only whole-line headers match.
            // Comparing the arrays also checks that the sections are written in numbered order.
            string[] sections = Regex.Matches(file, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "1. Experimental", "2. Main", "3. Smoothing", "4. Debug", "5. Network (Advanced)" }, sections);
            foreach (string line in new[] { "Instant Guns (Experimental) = false", "Instant Tumble = true", "Delay Min = 0.06",
                         "Overlay Key = F10", "Overlay Navigation Keys = true", "Release Settle Seconds = 2", "Interpolation Delay Max = 0.25" })
                Assert.Contains(line, file);
            // Carriage returns are stripped so the range comment and the State Rate key line match
            // on either line-ending style.
            Assert.Contains("# Acceptable value range: From 10 to 60\nState Rate = ", file.Replace("\r", ""));
            Assert.Contains("NetworkSync 0.4.3 loaded (protocol 8). Waiting for Photon.", CleanLog.Value);
        }

        /// <summary>
        /// The argument is "section|key|value". It is written as a one-entry config before boot,
        /// and the method returns the serialized value the plug-in kept after binding.
        /// </summary>
        public static string BindValue()
        {
            string[] a = FreshCopy.Arg.Split('|');
            BootKit.Boot("[" + a[0] + "]\n" + a[1] + " = " + a[2] + "\n", photon: false);
            // Cfg.HandAuthority's ConfigFile is the plug-in's own file, so any bound entry can be
            // read through it.
            return Cfg.HandAuthority.ConfigFile[new BepInEx.Configuration.ConfigDefinition(a[0], a[1])].GetSerializedValue();
        }

        /// <summary>
        /// Each row writes a value beyond a bound and expects the nearest bound back. For example,
        /// State Rate 99 becomes 60 and 1 becomes 10, matching the 10 to 60 range asserted in
        /// ConfigFileHasEverySectionAndKey.
        /// </summary>
        [Theory]
        [InlineData("5. Network (Advanced)", "State Rate", "99", "60")]
        [InlineData("5. Network (Advanced)", "State Rate", "1", "10")]
        [InlineData("5. Network (Advanced)", "Release Settle Seconds", "50", "10")]
        [InlineData("5. Network (Advanced)", "Interpolation Delay Max", "0", "0.05")]
        [InlineData("3. Smoothing", "Delay Min", "0.001", "0.02")]
        public void ValuesOutsideTheirRangeAreClamped(string section, string key, string written, string kept)
        {
            Host.Fresh();
            Assert.Equal(kept, FreshCopy.Run(typeof(BootTests), nameof(BindValue), section + "|" + key + "|" + written));
        }

        [Fact]
        public void OldEntriesCarriedToRenamedKeys()
        {
            Host.Fresh();
            string file = File.ReadAllText(Path.Combine(Host.ConfigDir, Plugin.Guid + ".cfg"));
            Assert.Equal(45, Cfg.StateRate.Value);
            Assert.True(Cfg.Overlay.Value);
            Assert.False(Cfg.CartAuthority.Value);
            // The old section headers must be gone from the rewritten file, and the shared
            // clean-boot log must report exactly two carried settings.
            Assert.DoesNotContain("[1. Main]", file);
            Assert.DoesNotContain("[2. Network]", file);
            Assert.DoesNotContain("[3. Debug]", file);
            Assert.Contains("Config: carried 2 setting(s) over to the new layout.", CleanLog.Value);
        }

        /// <summary>
        /// The argument is "config|section|key", and literal \n sequences in the config text become
        /// newlines. The result is "value|bool|log".
        /// </summary>
        public static string Migrate()
        {
            string[] a = FreshCopy.Arg.Split('|');
            BootKit.Boot(a[0].Replace("\\n", "\n"), photon: false);
            var f = Cfg.HandAuthority.ConfigFile;
            // Counts the non-comment "key = value" lines on disk. Equality with f.Count shows the
            // file holds exactly the bound entries, with nothing left from the old layout beside
            // them.
            int lines = File.ReadAllLines(BootKit.CfgPath).Count(l => l.Contains(" = ") && !l.StartsWith("#"));
            return f[new BepInEx.Configuration.ConfigDefinition(a[1], a[2])].GetSerializedValue() + "|" + (lines == f.Count) + "|" + BootKit.LogText;
        }

        /// <summary>
        /// Each row gives the old text, the new section and key, the expected value after boot, and
        /// a log fragment, or null when nothing may be reported as carried. "[1. Main] Cart
        /// Authority = true" is not carried, so the default false stays. "State Rate = lots" cannot
        /// be read, so only Release Settle Seconds = 4 survives, and the log names the rejected
        /// entry.
        /// </summary>
        [Theory]
        [InlineData(@"[1. Carts]\nCart Authority (Experimental) = true", "1. Experimental", "Cart Authority (Experimental)", "true", "carried 1")]
        [InlineData(@"[1. Main]\nHand Authority = false", "2. Main", "Hand Authority", "false", "carried 1")]
        [InlineData(@"[1. Main]\nCart Authority = true", "1. Experimental", "Cart Authority (Experimental)", "false", null)]
        [InlineData(@"[3. Debug]\nVerbose Logging = true", "4. Debug", "Verbose Logging", "true", "carried 1")]
        [InlineData(@"[4. Smoothing]\nDelay Max = 0.3", "3. Smoothing", "Delay Max", "0.3", "carried 1")]
        [InlineData(@"[2. Main]\nOld Switch = true\n[9. Gone]\nState Rate = 12", "5. Network (Advanced)", "State Rate", "30", null)]
        [InlineData(@"[2. Network]\nState Rate = lots\nRelease Settle Seconds = 4", "5. Network (Advanced)", "Release Settle Seconds", "4", "Old setting [2. Network] State Rate not carried over")]
        public void MapsEachOldSectionOrDropsIt(string old, string section, string key, string value, string logged)
        {
            Host.Fresh();
            string[] r = FreshCopy.Run(typeof(BootTests), nameof(Migrate), old + "|" + section + "|" + key).Split('|');
            Assert.Equal(value, r[0]);
            // r[1] is the lines == f.Count result printed by bool.ToString, hence "True".
            Assert.Equal("True", r[1]);
            if (logged != null) Assert.Contains(logged, r[2]);
            else Assert.DoesNotContain("carried", r[2]);
        }

        [Fact]
        public void EveryPatchClassApplied()
        {
            Host.Fresh();
            // Counts plug-in types that carry HarmonyPatch directly (inherit false). The clean log
            // must report that many applied and none failed.
            int classes = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            Assert.True(CleanLog.Value.Contains("Patches applied: " + classes + " ok, 0 failed."), CleanLog.Value);
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(PhysGrabObject), "GrabStarted"));
            // GrabStarted must list the plug-in's Harmony ID among the owners of its patches.
            Assert.Contains(Plugin.Guid, info.Owners);
            Assert.False(Authority.AuthorityCore.Broken);
        }

        /// <summary>
        /// Returns the same value as IsMasterClient, so the foreign patch changes the method's
        /// instructions but not what it computes.
        /// </summary>
        public static bool ForeignIsMaster() => PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Rewrites each call to the IsMasterClient getter into a call to ForeignIsMaster and
        /// passes every other instruction through unchanged.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<CodeInstruction> ForeignTranspiler(System.Collections.Generic.IEnumerable<CodeInstruction> code)
        {
            var getter = AccessTools.PropertyGetter(typeof(PhotonNetwork), "IsMasterClient");
            foreach (var c in code)
            {
                if (c.Calls(getter)) c.operand = AccessTools.Method(typeof(BootTests), nameof(ForeignIsMaster));
                yield return c;
            }
        }

        // Another mod rewrote the impact detector's master check first: only that feature goes off.
        public static string ForeignPatchFirst()
        {
            // Applied in the pre-load hook under another Harmony ID, so this transpiler is already
            // on FixedUpdate when the plug-in applies its own patches.
            BootKit.Boot(null, () => new Harmony("other.mod").Patch(
                AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "FixedUpdate"),
                transpiler: new HarmonyMethod(typeof(BootTests), nameof(ForeignTranspiler))));
            return BootKit.LogText + "\nstate=" + Bootstrap.State;
        }

        [Fact]
        public void AFailingPatchTurnsOffOnlyItsFeature()
        {
            Host.Fresh();
            int classes = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            string log = FreshCopy.Run(typeof(BootTests), nameof(ForeignPatchFirst));
            Assert.Contains("Patch PgoidFixedGatePatch failed (that feature is off): ", log);
            // Exactly one patch class may fail. The ok count drops by one from the class count
            // while the authority core still starts and the bootstrap still reaches Hooked.
            Assert.True(log.Contains("Patches applied: " + (classes - 1) + " ok, 1 failed."), log);
            Assert.Contains("[impact] impact patches missing (game update?)", log);
            Assert.Contains("[auth] authority core ready.", log);
            Assert.Contains("state=Hooked", log);
        }

        /// <summary>
        /// The argument names a PhysGrabObject method. The plug-in's patches on it are removed
        /// after boot, then Photon starts, a client room is joined and 1.1 s passes before ss.auth
        /// and Broken are read.
        /// </summary>
        public static string CriticalMissing()
        {
            BootKit.Boot(null, photon: false);
            // Passing Plugin.Guid as the owner ID removes only the plug-in's patches from that
            // method. The Harmony instance's own ID plays no part in this.
            new Harmony("other.mod").Unpatch(AccessTools.Method(typeof(PhysGrabObject), FreshCopy.Arg), HarmonyPatchType.All, Plugin.Guid);
            Cloud.Start();
            Host.ClientRoom();
            Host.Seconds(1.1f);
            return BootKit.LogText + "\nauth=" + BootKit.Prop("ss.auth") + " broken=" + Authority.AuthorityCore.Broken;
        }

        [Theory]
        [InlineData("GrabEnded")]
        [InlineData("FixedUpdate")]
        public void MissingCriticalPatchBreaksHandAuthority(string method)
        {
            Host.Fresh();
            string log = FreshCopy.Run(typeof(BootTests), nameof(CriticalMissing), method);
            // A missing critical patch must disable hand authority on this PC only, advertise 0 in
            // ss.auth and set Broken.
            Assert.Contains("[auth] Hand authority disabled on this PC: critical patch missing: PhysGrabObject." + method + ". Everything stays vanilla.", log);
            Assert.Contains("[auth] authority core loaded but BROKEN", log);
            Assert.Contains("auth=0 broken=True", log);
        }

        [Fact]
        public void PhotonHandlerWakeHooksIn()
        {
            Host.Fresh();
            Assert.Contains("Info: Photon ready - NetworkSync networking hooked.", CleanLog.Value);
            Assert.Contains("state=Hooked hooked at ", CleanLog.Value);
            Assert.Equal(Bootstrap.BootState.Hooked, Bootstrap.State);
        }

        public static string EarlyPhoton()
        {
            // Photon is started inside the pre-load hook, so it is already running when the
            // plug-in loads. The state and HandlerExistedAtLoad are captured before one more frame
            // lets the late hook happen.
            BootKit.Boot(null, () => Cloud.Start(), photon: false);
            string before = Bootstrap.State + " " + Bootstrap.HandlerExistedAtLoad;
            Host.Frames(1);
            return before + "\n" + BootKit.LogText + "\nstate=" + Bootstrap.State + " " + Bootstrap.StatusText;
        }

        [Fact]
        public void PhotonStartedEarlyHooksLate()
        {
            Host.Fresh();
            string r = FreshCopy.Run(typeof(BootTests), nameof(EarlyPhoton));
            Assert.Contains("Photon was already started by another mod while it loaded - NetworkSync will hook in on the first Photon frame instead.", r);
            Assert.Contains("Photon ready - NetworkSync networking hooked (late: Photon was already started by another mod while it loaded).", r);
            Assert.Contains("state=HookedLate hooked late (Photon was started early by another mod)", r);
        }

        /// <summary>
        /// Throws on Info events from the NetworkSync source while Left is positive, one throw per
        /// event, so the bootstrap's own Info logging fails a set number of times.
        /// </summary>
        private sealed class Thrower : ILogListener
        {
            public int Left;
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (Left > 0 && e.Level == LogLevel.Info && e.Source.SourceName == "NetworkSync") { Left--; throw new InvalidOperationException("listener broke"); }
            }
            public void Dispose() { }
        }

        // A broken log listener makes each bootstrap try throw until its budget is used up.
        public static string FailingInits()
        {
            var t = new Thrower();
            // The thrower is added after boot so the load banner does not use up its budget. Left
            // is set before Cloud.Start triggers the first hook try.
            BootKit.Boot(null, photon: false);
            Logger.Listeners.Add(t);
            t.Left = int.Parse(FreshCopy.Arg);
            Cloud.Start();
            string first = Bootstrap.StatusText;
            // Seven seconds leaves room for the retries. A modded host is then described and
            // player 2 joins its room, so Net.Session.Active shows whether the session comes up
            // beside it.
            Host.Seconds(7f);
            Cloud.Describe(1, "Host", Host.Modded());
            Cloud.JoinRoom(2, 1);
            return first + "\n" + BootKit.LogText + "\nstate=" + Bootstrap.State + " " + Bootstrap.Attempts + " " + Bootstrap.StatusText + "\nactive=" + Net.Session.Active;
        }

        /// <summary>
        /// With 4 throws, every try fails: the state is Failed after 4 attempts and the session
        /// stays inactive. With 2 throws, the first two tries fail and the third succeeds, giving
        /// Attempts 3 and state HookedLate.
        /// </summary>
        [Theory]
        [InlineData("4", "state=Failed 4 FAILED after 4 tries: InvalidOperationException: listener broke", "Error: NetworkSync could not hook into Photon after 4 tries - it stays inactive (vanilla game). Last error: InvalidOperationException: listener broke", false)]
        [InlineData("2", "state=HookedLate 3 hooked late", "Info: Photon ready - NetworkSync networking hooked", true)]
        public void ThrowingInitsRetriedEveryTwoSecondsUpToFourTries(string throws, string state, string line, bool active)
        {
            Host.Fresh();
            string r = FreshCopy.Run(typeof(BootTests), nameof(FailingInits), throws);
            Assert.StartsWith("not hooked yet (1 tries, last error: InvalidOperationException: listener broke)", r);
            Assert.True(r.Contains(state), r);
            Assert.Contains(line, r);
            Assert.Contains("Warning: [bootstrap] InvalidOperationException: listener broke", r);
            // A failed hook keeps the vanilla game even beside a modded host.
            Assert.EndsWith("active=" + active, r);
        }

        [Fact]
        public void SystemsTickOncePerFrameAndStepHoweverManyHandlers()
        {
            Host.Fresh();
            Probe p = Probe.Reset();
            // A second PhotonHandler is added. Ticks must still count once per frame, not once per
            // handler.
            Host.Keep(new GameObject("SecondPhoton")).AddComponent<PhotonHandler>();
            double fixedStart = Time.fixedTimeAsDouble;
            Host.Frames(60);
            // Expected fixed steps come from elapsed fixed time. For example, 1.0 s at a 0.02 s
            // fixedDeltaTime gives 50, and rounding absorbs floating-point error in the division.
            int steps = (int)Math.Round((Time.fixedTimeAsDouble - fixedStart) / Time.fixedDeltaTime);
            Assert.Equal(60, p.Ticks);
            Assert.Equal(60, p.Late);
            Assert.Equal(steps, p.Fixed);
            Assert.Equal(Bootstrap.BootState.Hooked, Bootstrap.State);
        }
    }
}
