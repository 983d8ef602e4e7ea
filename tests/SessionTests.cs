/*
 * Tests the gate that decides whether NetworkSync authority features run in a room. It covers
 * blocking and warning plug-ins, the per-area error breaker, matching the host's advertised
 * format, forced vanilla, and publishing settings. Tests that need a different boot run a public
 * static scenario through FreshCopy.Run and assert on the string it returns. The other tests drive
 * the shared Host and Cloud harness straight after Host.Fresh(). BootKit.Prop reads the local room
 * properties ("ss.v", "ss.auth", "ss.cfg", "ss.mv"). Every test that changes static state (probe
 * name, LabApi flags, config values, event handlers) restores it in a finally block, so the next
 * test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using NetworkSync.Authority;
using NetworkSync.Core;
using NetworkSync.Net;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    public class SessionTests
    {
        // Boots with these plug-ins listed beside it ("guid=name;..."), then joins a modded host's room.
        public static string WithMods()
        {
            // The boot callback fills Chainloader.PluginInfos from FreshCopy.Arg, so conflict
            // detection sees those plug-ins as installed. For example,
            // "com.Revival.revivalsync=RevivalSync" becomes key com.Revival.revivalsync with name
            // RevivalSync and version 1.0. Each entry must contain '=' or the index [1] throws.
            BootKit.Boot(null, () =>
            {
                foreach (string m in FreshCopy.Arg.Split(';'))
                    Chainloader.PluginInfos[m.Split('=')[0]] = new PluginInfo { Metadata = new BepInPlugin(m.Split('=')[0], m.Split('=')[1], "1.0") };
            });
            Host.ClientRoom();
            // Waits just over one second so the timed room-property updates, such as ss.auth, have
            // run before the result is read.
            Host.Seconds(1.1f);
            // Tests match the state line at the end with Contains. A blocked boot gives "v=-1
            // active=False by=RevivalSync |", and a clean one gives "v=8 active=True by= |
            // auth=1".
            return BootKit.LogText + "\n" + Panel.Show("Mods") + "\n" + Panel.Show("Network") + "\nv=" + BootKit.Prop("ss.v") + " active=" + Session.Active + " by=" + Conflicts.BlockedBy + " | auth=" + BootKit.Prop("ss.auth");
        }

        [Fact]
        public void ConflictingModBlocksAuthority()
        {
            Host.Fresh();
            // RevivalSync is listed under its known guid, so it blocks. The local side advertises
            // v=-1, the session stays inactive, and both panels name the conflict.
            string r = FreshCopy.Run(typeof(SessionTests), nameof(WithMods), "com.Revival.revivalsync=RevivalSync");
            Assert.Contains("Error: 'RevivalSync' is installed. It patches the same physics sync as NetworkSync, so NetworkSync hand/cart authority is OFF to avoid desync. Disable 'RevivalSync' to use NetworkSync fully.", r);
            Assert.Contains("v=-1 active=False by=RevivalSync |", r);
            Assert.Contains(" hand/cart authority OFF: conflicting mod installed (RevivalSync)", r);
            Assert.Matches(@"RevivalSync\s+1\.0\s+CONFLICT - own physics sync", r);
            Assert.Matches(@"session\s+inactive - conflicting mod \(RevivalSync\)", r);
        }

        /// <summary>
        /// Only a guid match blocks. The REPO_Steam_P2P and REPONetworkTweaks rows just log a
        /// warning and stay at v=8. "someone.else=RevivalSync" has a blocking name under another
        /// guid, so it logs nothing. In the last row the names given are X and Y, yet the log and
        /// BlockedBy say RevivalSync and NetworkTweaksRevived, so the reported name comes from the
        /// guid, not from the plug-in metadata.
        /// </summary>
        [Theory]
        [InlineData("local.repoversteam.transport=REPO_Steam_P2P", "Warning: 'REPO_Steam_P2P' is installed. It is known to cause disconnects", "v=8 active=True by= | auth=1")]
        [InlineData("BlueAmulet.REPONetworkTweaks=REPONetworkTweaks", "Warning: 'REPONetworkTweaks' is installed.", "v=8 active=True by= | auth=1")]
        [InlineData("someone.else=RevivalSync", null, "v=8 active=True by= | auth=1")]
        [InlineData("Vippy.REPOFidelity=R.E.P.O. Fidelity", null, "v=8 active=True by= | auth=1")]
        [InlineData("com.Revival.networktweaksrevived=X;com.Revival.revivalsync=Y", "Error: 'NetworkTweaksRevived' is installed.", "v=-1 active=False by=RevivalSync, NetworkTweaksRevived |")]
        public void WarningsOnlyWarnAndOnlyGuidsBlock(string mods, string logged, string state)
        {
            Host.Fresh();
            string r = FreshCopy.Run(typeof(SessionTests), nameof(WithMods), mods);
            // A null expectation means neither a warning nor an error may appear, and both contain
            // "is installed".
            if (logged != null) Assert.Contains(logged, r);
            else Assert.DoesNotContain("is installed", r);
            // Passes the whole output as the failure message so a mismatch shows what was
            // produced.
            Assert.True(r.Contains(state), r);
        }

        /// <summary>
        /// Once an area throws 20 times within 10 s, it is switched off, its error count is marked
        /// [OFF], it is listed in ss.cfg[3] for peers to see, and it appears in the Network panel.
        /// </summary>
        [Fact]
        public void AreaThrowing20TimesIn10sIsSwitchedOffAndShared()
        {
            Host.Fresh();
            Host.HostRoom(2);
            Probe p = Probe.Reset();
            p.Name = "test.breaker";
            p.Throws = 30;
            try
            {
                // At one probe call per frame, 20 frames give 20 throws, and the remaining 5
                // frames run with the area off. Ticks stays at 20 even though Throws allows 30,
                // because the probe is no longer called.
                Host.Frames(25);
                Assert.Contains("Error: [test.breaker] threw 20 times in 10s - switched OFF for this session (game falls back to vanilla behaviour).", Host.Log);
                Assert.Equal(20, p.Ticks);
                Assert.True(Safe.IsDisabled("test.breaker"));
                Assert.Contains(new KeyValuePair<string, int>("test.breaker [OFF]", 20), Safe.ErrorCounts());
                Assert.Contains("test.breaker", (string[])((object[])BootKit.Prop("ss.cfg"))[3]);
                // Only five of the twenty exceptions are logged as individual warnings with their
                // message.
                Assert.Equal(5, Host.Log.Count(l => l.StartsWith("Warning: [test.breaker] InvalidOperationException: probe failed")));
                string net = Panel.Show("Network");
                Assert.Matches(@"errors\s+.*test\.breaker \[OFF\] 20", net);
                // The panel's event log prefixes each line with an HH:mm:ss time and an ERR tag.
                Assert.Matches(@"\d\d:\d\d:\d\d ERR  \[test\.breaker\] threw 20 times in 10s", net);
            }
            finally { p.Throws = 0; p.Name = "test.probe"; Safe.ResetAll(); }
        }

        /// <summary>
        /// The 20th throw lands about `gap` seconds after the first 19. At 9 s it still falls
        /// inside the 10 s window and trips the breaker; at 10.5 s it falls outside and the area
        /// stays on.
        /// </summary>
        [Theory]
        [InlineData(9f, true)]
        [InlineData(10.5f, false)]
        public void ErrorWindowIsFixedTenSeconds(float gap, bool off)
        {
            Host.Fresh();
            Probe p = Probe.Reset();
            p.Name = "test.window";
            try
            {
                // Nineteen throws is one short of the 20 that trip the breaker.
                p.Throws = 19;
                Host.Frames(20);
                Host.Seconds(gap - 0.35f);
                p.Throws = 1;
                Host.Frames(2);
                Assert.Equal(off, Safe.IsDisabled("test.window"));
            }
            finally { p.Throws = 0; p.Name = "test.probe"; Safe.ResetAll(); }
        }

        // The host's authority system dies: it advertises ss.auth=0 and takes back what a client simulates.
        public static string AuthSysOff()
        {
            BootKit.Boot(null);
            Host.HostRoom(2);
            Host.Spawn(5, new Vector3(0, 1, 0), typeof(ValuableObject));
            Cloud.ReceiveEvent(2, 151, new[] { 5, 1 });
            Host.Seconds(1.1f);
            // Reads the grant as the last 152 sent before the sent list is cleared.
            string granted = string.Join(",", (int[])Cloud.Events.Last(e => e.Code == 152).Content);
            // After clearing, any 152 found can only have been sent after the auth.sys area
            // breaks.
            Cloud.ClearSent();
            Probe p = Probe.Reset();
            p.Name = "auth.sys";
            p.Throws = 20;
            // Twenty throws over 21 frames trip the breaker for the "auth.sys" area, which marks
            // the authority core broken.
            Host.Frames(21);
            var back = Cloud.Events.LastOrDefault(e => e.Code == 152);
            // Returns "-" in the middle part when no take-back was sent.
            return granted + " | " + (back == null ? "-" : string.Join(",", (int[])back.Content)) + " | auth=" + BootKit.Prop("ss.auth") + " broken=" + AuthorityCore.Broken;
        }

        [Fact]
        public void AuthSystemOffHandsEverythingBack()
        {
            Host.Fresh();
            // After the break, the host sends 152 {5, 1, 2}: view 5 goes back to actor 1 and the
            // third value moves from 1 to 2. It also advertises ss.auth=0.
            Assert.Equal("5,2,1 | 5,1,2 | auth=0 broken=True", FreshCopy.Run(typeof(SessionTests), nameof(AuthSysOff)));
        }

        /// <summary>
        /// Joining a room whose master advertises Host.Modded() activates the session, and the
        /// master changing ss.v to 7 deactivates it. ActiveChanged fires once per transition, so it
        /// sees true then false. The local side keeps advertising its own ss.v=8, mod version
        /// "0.4.3" and a five-slot ss.cfg.
        /// </summary>
        [Fact]
        public void ModdedHostActivatesSession()
        {
            Host.Fresh();
            var changes = new List<bool>();
            Action<bool> h = changes.Add;
            Session.ActiveChanged += h;
            try
            {
                Host.ClientRoom();
                Assert.True(Session.Active);
                Assert.True(Host.Logged("Host runs NetworkSync - authority features active"));
                Assert.Equal(8, BootKit.Prop("ss.v"));
                Assert.Equal("0.4.3", BootKit.Prop("ss.mv"));
                Assert.Equal(5, ((object[])BootKit.Prop("ss.cfg")).Length);
                Cloud.SetProperties(Host.Master, new Hashtable { { "ss.v", 7 } });
                Assert.False(Session.Active);
                Assert.True(Host.Logged("NetworkSync authority inactive (not in a room, or host doesn't run the same NetworkSync version) - vanilla behaviour."));
                Assert.Equal(new[] { true, false }, changes);
            }
            finally { Session.ActiveChanged -= h; }
        }

        /// <summary>
        /// Only the integer 8 counts as a match. A missing property, the string "8", -1 (what
        /// blocked and forced-vanilla clients advertise in these tests) and 9 all leave the session
        /// inactive, while the local side still advertises 8.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("8")]
        [InlineData(-1)]
        [InlineData(9)]
        public void HostWithoutExactFormatStaysVanilla(object v)
        {
            Host.Fresh();
            Hashtable props = Host.Modded();
            props["ss.v"] = v;
            // Setting the entry to null would keep the key with a null value, so the null row
            // removes it to test a host that has no ss.v at all.
            if (v == null) props.Remove("ss.v");
            Cloud.Describe(Host.Master, "Host", props);
            Cloud.JoinRoom(2, Host.Master);
            Host.Frames(2);
            Assert.False(Session.Active);
            Assert.Equal(8, BootKit.Prop("ss.v"));
        }

        /// <summary>
        /// Actor 3 joins while the original modded master still decides, so the session stays
        /// active. After SwitchMaster(3), the gate is worked out again from actor 3's properties
        /// alone.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void MasterSwitchRecomputes(bool newMasterModded, bool active)
        {
            Host.Fresh();
            Host.ClientRoom();
            Cloud.Describe(3, "P3", newMasterModded ? Host.Modded() : new Hashtable());
            Cloud.PlayerEnters(3);
            Assert.True(Session.Active);
            Cloud.SwitchMaster(3);
            Assert.Equal(active, Session.Active);
        }

        /// <summary>
        /// Offline mode still advertises ss.v=8, but the session never turns active.
        /// </summary>
        [Fact]
        public void OfflineNeverActive()
        {
            Host.Fresh();
            PhotonNetwork.OfflineMode = true;
            try
            {
                Host.HostRoom();
                Assert.Equal(8, BootKit.Prop("ss.v"));
                Assert.False(Session.Active);
            }
            finally { Cloud.LeaveRoom(); PhotonNetwork.OfflineMode = false; }
        }

        /// <summary>
        /// Publishing waits until 0.5 s pass with no edit. Edits land at t=0 and t=0.3. At t=0.6
        /// only 0.3 s have passed since the last edit, so nothing is published; at t=0.9 it is 0.6
        /// s, so the new value is out.
        /// </summary>
        [Fact]
        public void ChangedSettingPublishedHalfASecondAfterTheLastEdit()
        {
            Host.Fresh();
            Host.ClientRoom();
            try
            {
                Cfg.ReleaseSettleSeconds.Value = 3f;
                Host.Seconds(0.3f);
                Cfg.ReleaseSettleSeconds.Value = 4f;
                Host.Seconds(0.3f);
                Assert.DoesNotContain("5. Network (Advanced)\tRelease Settle Seconds=4", (string[])((object[])BootKit.Prop("ss.cfg"))[2]);
                Host.Seconds(0.3f);
                object[] cfg = (object[])BootKit.Prop("ss.cfg");
                Assert.Equal(1, cfg[0]);
                // ss.cfg[2] holds "section\tKey=value" lines. It includes State Rate=45, which
                // this test did not edit, but no lines from the "2. Main" section.
                Assert.Contains("5. Network (Advanced)\tRelease Settle Seconds=4", (string[])cfg[2]);
                Assert.Contains("5. Network (Advanced)\tState Rate=45", (string[])cfg[2]);
                Assert.DoesNotContain((string[])cfg[2], s => s.StartsWith("2. Main"));
            }
            finally { Cfg.ReleaseSettleSeconds.Value = 2f; }
        }

        /// <summary>
        /// One error alone does not trigger a publish. At 3.5 s ss.cfg[4] still reads 0, and by 8.2
        /// s it reads 1, matching the five-second wait after the previous publish that the test
        /// name states. One error does not trip the breaker, so the disabled list stays empty.
        /// </summary>
        [Fact]
        public void ErrorCountAloneWaitsFiveSecondsSincePublish()
        {
            Host.Fresh();
            // Clears error counts left by earlier tests so the published count starts at 0.
            Safe.ResetAll();
            Host.HostRoom(2);
            Probe p = Probe.Reset();
            p.Name = "test.count";
            try
            {
                p.Throws = 1;
                Host.Seconds(3.5f);
                Assert.Equal(0, ((object[])BootKit.Prop("ss.cfg"))[4]);
                Host.Seconds(4.7f);
                Assert.Equal(1, ((object[])BootKit.Prop("ss.cfg"))[4]);
                Assert.Empty((string[])((object[])BootKit.Prop("ss.cfg"))[3]);
            }
            finally { p.Throws = 0; p.Name = "test.probe"; Safe.ResetAll(); }
        }

        /// <summary>
        /// Joins as a client, spawns the view and has the master grant it with 152 {view, 2, 1},
        /// which makes actor 2 the owner. Two frames let the grant apply. The sent list is then
        /// cleared so callers see only events their own steps cause.
        /// </summary>
        private static PhysGrabObject OwnAsClient(int view)
        {
            Host.ClientRoom();
            PhysGrabObject pgo = Host.Spawn(view, new Vector3(0, 1, 0), typeof(ValuableObject));
            Cloud.ReceiveEvent(Host.Master, 152, new[] { view, 2, 1 });
            Host.Frames(2);
            Cloud.ClearSent();
            return pgo;
        }

        /// <summary>
        /// Turning ForceVanilla on releases the owned view at once with event 153, whose first
        /// entry is {5, 1}. It switches ss.v to -1, deactivates the session and fires
        /// ForceVanillaChanged once. ss.auth drops to 0 only after the next timed update, past one
        /// second.
        /// </summary>
        [Fact]
        public void ForceVanillaHandsBackAndAdvertisesMinusOne()
        {
            Host.Fresh();
            var seen = new List<bool>();
            Action<bool> h = seen.Add;
            LabApi.ForceVanillaChanged += h;
            try
            {
                OwnAsClient(5);
                Assert.Equal(2, Auth.Get(5).Owner);
                LabApi.ForceVanilla = true;
                var rel = Cloud.Events.Single(e => e.Code == 153);
                Assert.Equal(new[] { 5, 1 }, (int[])((object[])rel.Content)[0]);
                Assert.Equal(-1, BootKit.Prop("ss.v"));
                Assert.False(Session.Active);
                Assert.False(LabApi.SessionActive);
                Assert.Equal(new[] { true }, seen);
                Assert.True(Host.Logged("Lab: forced vanilla - NetworkSync object features handed back and paused on this PC."));
                Host.Seconds(1.1f);
                Assert.Equal(0, BootKit.Prop("ss.auth"));
            }
            finally { LabApi.ForceVanilla = false; LabApi.ForceVanillaChanged -= h; }
        }

        /// <summary>
        /// Setting ForceVanilla to a value it already has fires no event, so true, true, false
        /// gives true then false. Leaving the room clears the flag and fires false. The full
        /// sequence is therefore true, false, true, false, and the session resumes at v=8 when the
        /// flag is cleared.
        /// </summary>
        [Fact]
        public void OffAgainAndLeavingRoomResume()
        {
            Host.Fresh();
            var seen = new List<bool>();
            Action<bool> h = seen.Add;
            LabApi.ForceVanillaChanged += h;
            try
            {
                Host.ClientRoom();
                LabApi.ForceVanilla = true;
                LabApi.ForceVanilla = true;
                LabApi.ForceVanilla = false;
                Assert.Equal(8, BootKit.Prop("ss.v"));
                Assert.True(Session.Active);
                Assert.True(Host.Logged("Lab: forced vanilla off - NetworkSync object features resume."));
                LabApi.ForceVanilla = true;
                Cloud.LeaveRoom();
                Assert.False(LabApi.ForceVanilla);
                Assert.True(Host.Logged("Lab: left the room - forced vanilla cleared."));
                Assert.Equal(new[] { true, false, true, false }, seen);
            }
            finally { LabApi.ForceVanilla = false; LabApi.ForceVanillaChanged -= h; }
        }

        /// <summary>
        /// A listener that throws is caught and logged by message; the flag still changes and the
        /// listener after it still runs.
        /// </summary>
        [Fact]
        public void ThrowingListenerDoesNotStopOthers()
        {
            Host.Fresh();
            var seen = new List<bool>();
            Action<bool> bad = _ => throw new InvalidOperationException("bad listener");
            Action<bool> good = seen.Add;
            LabApi.ForceVanillaChanged += bad;
            LabApi.ForceVanillaChanged += good;
            try
            {
                Host.ClientRoom();
                LabApi.ForceVanilla = true;
                Assert.True(LabApi.ForceVanilla);
                Assert.Equal(new[] { true }, seen);
                Assert.True(Host.Logged("Lab: ForceVanillaChanged handler failed: bad listener"));
            }
            finally { LabApi.ForceVanilla = false; LabApi.ForceVanillaChanged -= bad; LabApi.ForceVanillaChanged -= good; }
        }

        // Set before Photon is ready: stored silently, then advertised on joining.
        public static string ForcedBeforePhoton()
        {
            int events = 0;
            BootKit.Boot(null, photon: false);
            LabApi.ForceVanillaChanged += _ => events++;
            LabApi.ForceVanilla = true;
            Cloud.Start();
            Host.ClientRoom();
            return events + " v=" + BootKit.Prop("ss.v") + " active=" + Session.Active + " forced=" + LabApi.ForceVanilla;
        }

        [Fact]
        public void SetBeforePhotonOnlyStoresTheFlag()
        {
            Host.Fresh();
            Assert.Equal("0 v=-1 active=False forced=True", FreshCopy.Run(typeof(SessionTests), nameof(ForcedBeforePhoton)));
        }
    }
}
