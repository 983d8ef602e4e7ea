/*
 * Drives the in-game info panel through simulated key presses and frames, then checks the plain
 * text it draws. Panel opens the overlay if needed, steps pages with the right arrow until the
 * wanted page title is bold, and waits before reading what the GUI drew. The tests first build
 * rooms, peers and their adverts through Host, Cloud and BootKit. Several tests change shared
 * static settings (navigation keys, verbose logging, instant guns, forced vanilla, offline mode,
 * ping) and put them back in finally blocks, so later tests start from the usual values.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using NetworkSync.Core;
using NetworkSync.Diag;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace NetworkSync.Tests
{
    /// <summary>The info panel as the player sees it.</summary>
    internal static class Panel
    {
        /// <summary>Opens the panel if hidden, turns to the page and returns what was drawn, tags removed.</summary>
        public static string Show(string page)
        {
            // F10 toggles the panel, so checking Visible first keeps an already open panel from
            // being closed.
            if (!Overlay.Visible) Press(KeyCode.F10);
            // The current page's title is the only bold one. At most five right-arrow presses are
            // tried, one per page, so a page name that never appears ends the loop instead of
            // cycling forever.
            for (int i = 0; i < 5 && !Overlay.Text.Contains("<b>" + page + "</b>"); i++) Press(KeyCode.RightArrow);
            return Drawn();
        }

        public static void Press(KeyCode key)
        {
            Engine.PressKey(key);
            // One frame after the key lets the overlay handle the press before anything reads its
            // state.
            Host.Frames(1);
        }

        public static string Drawn()
        {
            // Advances 0.6 seconds of host time before reading what was drawn.
            Host.Seconds(0.6f);
            // Lines are joined with newlines so multi-line patterns can span them, and every tag
            // is removed, so "<b>Players</b>" reads as "Players".
            return Regex.Replace(string.Join("\n", GUI.Drawn), "<[^>]*>", "");
        }
    }

    public class PanelTests
    {
        /// <summary>
        /// The nickname and properties are described before the enter event, so the player already
        /// has them when they arrive.
        /// </summary>
        private static void Peer(int actor, string nick, Hashtable props)
        {
            Cloud.Describe(actor, nick, props);
            Cloud.PlayerEnters(actor);
        }

        /// <summary>
        /// This PC's own settings payload; index 1 is the layout hash that the settings tests copy
        /// or change.
        /// </summary>
        private static object[] OwnCfg => (object[])BootKit.Prop("ss.cfg");

        [Fact]
        public void F10ShowsPagesWithThePlayers()
        {
            Host.Fresh();
            Host.HostRoom(2);
            // Event 151 from actor 2 has the same shape as the claim in the verbose auth test; the
            // 1 in the row for #2 is expected after it.
            Cloud.ReceiveEvent(2, 151, new[] { 77, 1 });
            try
            {
                string players = Panel.Show("Players");
                Assert.Contains("Players (2) - you host", players);
                // Row columns: actor, nickname, mod version, two on/off flags, then two count
                // columns.
                Assert.Matches(@"#2\s+P2\s+0\.4\.3\s+on\s+on\s+1\s+-", players);
                Assert.Contains("features: doors, special items, guns, gun shots", players);
                Panel.Press(KeyCode.F10);
                Assert.False(Overlay.Visible);
                // A hidden panel draws nothing at all.
                Assert.Equal("", Panel.Drawn());
                Panel.Press(KeyCode.F10);
                // The header lists every page in order and the key hints for the default
                // navigation setting.
                Assert.Contains("NetworkSync 0.4.3  Players | Settings | Network | Coverage | Mods  F10: hide  Left/Right: page", Panel.Drawn());
                Assert.Matches(@"boot\s+hooked at \d+\.\ds, protocol 8\n session\s+active \(host runs NetworkSync\), you host", Panel.Show("Network"));
            }
            finally { if (!Overlay.Visible) Panel.Press(KeyCode.F10); }
        }

        private static int PageNow()
        {
            string[] names = { "Players", "Settings", "Network", "Coverage", "Mods" };
            // Index of the page whose bold title is showing, in header order, or -1 if none is.
            // From Players (0), one right step gives 1 and one left step wraps to 4.
            return Array.FindIndex(names, n => Overlay.Text.Contains("<b>" + n + "</b>"));
        }

        [Fact]
        public void ClientCountsEachNewGrantFromTheHost()
        {
            Host.Fresh();
            Host.ClientRoom(2, 3);
            // The carts column reads this client's own advert, which goes out at most once a second:
            // an earlier test's advert may still stand right after joining.
            Host.Seconds(1);
            // Triples of object, actor and flag from the host. Object 801 is granted to actor 3
            // twice, yet #3 shows 1, so a repeated grant is counted once.
            Cloud.ReceiveEvent(Host.Master, 152, new[] { 801, 3, 1, 802, 2, 1, 801, 3, 1, 803, 1, 1 });
            // The same shape sent by actor 3 rather than the host leaves #3's count at 1.
            Cloud.ReceiveEvent(3, 152, new[] { 804, 3, 1 });
            string players = Panel.Show("Players");
            Assert.Matches(@"#1\s+Host \(host\)\s+0\.4\.3\s+on\s+on\s+-\s+0\s", players);
            // The own row is marked "(you)", and its second flag reads off.
            Assert.Matches(@"#2\s+\S*\s*\(you\)\s+0\.4\.3\s+on\s+off\s+-\s+1\s", players);
            Assert.Matches(@"#3\s+P3\s+0\.4\.3\s+on\s+on\s+-\s+1\s", players);
        }

        /// <summary>
        /// With navigation keys on, the arrows move one page and wrap (left from 0 gives 4). With
        /// them off, the arrows do nothing and only Shift+F10 pages; in both modes Shift+F10 moves
        /// forward and keeps the panel open.
        /// </summary>
        [Theory]
        [InlineData(true, KeyCode.RightArrow, false, 1)]
        [InlineData(true, KeyCode.LeftArrow, false, 4)]
        [InlineData(true, KeyCode.F10, true, 1)]
        [InlineData(false, KeyCode.RightArrow, false, 0)]
        [InlineData(false, KeyCode.F10, true, 1)]
        public void PageKeysFollowNavigationSetting(bool nav, KeyCode key, bool shift, int by)
        {
            Host.Fresh();
            Panel.Show("Players");
            // Set after the panel is on Players, so every case starts from page 0.
            OverlayCfg.NavigationKeys.Value = nav;
            Engine.HoldKey(KeyCode.LeftShift, shift);
            try
            {
                Panel.Press(key);
                Assert.True(Overlay.Visible);
                Assert.Equal(by, PageNow());
                Assert.Contains(nav ? "F10: hide  Left/Right: page" : "F10: hide  Shift+F10: next page", Panel.Drawn());
            }
            finally { Engine.HoldKey(KeyCode.LeftShift, false); OverlayCfg.NavigationKeys.Value = true; }
        }

        /// <summary>
        /// An older mod version is marked inactive, no properties shows none, and auth=0 turns the
        /// first flag off. Tags and a newline in a nickname are drawn with parentheses and a space,
        /// so tag stripping can't eat them.
        /// </summary>
        [Theory]
        [InlineData("Old", "ss.mv=0.3.9;ss.v=7", @"#3\s+Old\s+0\.3\.9 \(inactive\)\s+off\s+off")]
        [InlineData("Plain", "", @"#3\s+Plain\s+none\s+off\s+off")]
        [InlineData("NoAuth", "ss.mv=0.4.3;ss.v=8;ss.auth=0", @"#3\s+NoAuth\s+0\.4\.3\s+off\s+off")]
        [InlineData("<b>Bold</b>\nX", "", @"#3\s+\(b\)Bold\(/b\) X\s+none")]
        public void PlayersPageShowsEachPeersModState(string nick, string props, string line)
        {
            Host.Fresh();
            Host.HostRoom(2);
            var h = new Hashtable();
            // Parses "key=value;key=value". Numeric values are stored as ints and the rest as
            // strings; an empty string adds nothing.
            foreach (string kv in props.Split(';', StringSplitOptions.RemoveEmptyEntries))
                h[kv.Split('=')[0]] = int.TryParse(kv.Split('=')[1], out int i) ? i : (object)kv.Split('=')[1];
            Peer(3, nick, h);
            Assert.Matches(line, Panel.Show("Players"));
        }

        /// <summary>
        /// Local State Rate is 45 against the peer's 20. A different layout hash turns the peer's
        /// known values into '?'. Entries only the peer has are listed. Malformed payloads put P3
        /// with P2 under "no settings from".
        /// </summary>
        [Theory]
        [InlineData("same", @"State Rate\s+45\s+20\s*\n")]
        [InlineData("same", @"Hand Authority\s+on\s+on\s*\n")]
        [InlineData("other", @"Hand Authority\s+on\s+\?\s*\n[\s\S]*P3 runs another settings layout - '\?' = unknown")]
        [InlineData("same", @"only at P3: 9\. Future/Thing = 1")]
        [InlineData("junk", @"no settings from: P2, P3 \(no NetworkSync or an older version\)")]
        [InlineData("format0", @"no settings from: P2, P3")]
        [InlineData("short", @"no settings from: P2, P3")]
        public void SettingsPageComparesEachPeersPayload(string payload, string shown)
        {
            Host.Fresh();
            Host.HostRoom(2);
            // Matching this hash makes the peer's payload count as the same layout; hash + 1 makes
            // it another layout.
            int hash = (int)OwnCfg[1];
            // Each entry is a category, a tab, then name=value. "no tab=1" and "" are malformed,
            // and the page is still expected to draw the valid entries around them.
            var pairs = new[] { "5. Network (Advanced)\tState Rate=20", "9. Future\tThing=1", "no tab=1", "" };
            // Payload layout: format, hash, entries, a string array and a number. "junk" is not an
            // array, "format0" carries format 0, and "short" stops after the hash.
            object cfg = payload == "junk" ? "junk"
                : payload == "format0" ? new object[] { 0, hash, pairs }
                : payload == "short" ? new object[] { 1, hash }
                : new object[] { 1, payload == "same" ? hash : hash + 1, pairs, new string[0], 3 };
            Peer(3, "P3", BootKit.With(Host.Modded(), "ss.cfg", cfg));
            Assert.Matches(shown, Panel.Show("Settings"));
        }

        [Theory]
        [InlineData("DownArrow", 2)]
        [InlineData("PageDown", -1)]
        [InlineData("PageDown,PageUp", 1)]
        [InlineData("UpArrow", 1)]
        [InlineData("DownArrow,DownArrow,Home", 1)]
        public void LongPagesScrollWithinTheirLines(string keys, int first)
        {
            Host.Fresh();
            Host.HostRoom(2);
            // Forty extra entries make the page longer than one 63-line view.
            var pairs = Enumerable.Range(0, 40).Select(i => "9. Future\tThing " + i + "=1").ToArray();
            Peer(3, "P3", BootKit.With(Host.Modded(), "ss.cfg", new object[] { 1, OwnCfg[1], pairs, new string[0], 0 }));
            Panel.Show("Settings");
            Panel.Press(KeyCode.Home);
            string top = Panel.Drawn();
            int total = int.Parse(Regex.Match(top, @"lines 1-63 of (\d+) - Up/Down, PageUp/PageDown, Home").Groups[1].Value);
            foreach (string k in keys.Split(','))
                Panel.Press(Enum.Parse<KeyCode>(k));
            // A view shows 63 lines, from expect to expect + 62. A negative case means the last
            // view: PageDown from the top reaches the end, so with 100 lines it shows 38-100.
            // PageDown then PageUp, UpArrow at the top, and Down twice then Home all come back to
            // 1; one Down gives 2.
            int expect = first < 0 ? total - 62 : first;
            Assert.Contains(" lines " + expect + "-" + (expect + 62) + " of " + total, Panel.Drawn());
        }

        [Theory]
        [InlineData("out", @"session\s+inactive - not in a room\n")]
        [InlineData("unmodded", @"session\s+inactive - host has no NetworkSync / another version, client, ping 42 ms")]
        [InlineData("forced", @"session\s+inactive - forced vanilla by another tool, client")]
        [InlineData("offline", @"session\s+inactive - singleplayer, you host")]
        [InlineData("client", @"session\s+active \(host runs NetworkSync\), client, ping 42 ms")]
        public void NetworkPageNamesWhySessionIsInactive(string how, string shown)
        {
            Host.Fresh();
            // The 42 ms ping should appear only where the player is a client.
            Cloud.PingMs = 42;
            try
            {
                // A host with no properties stands for one without NetworkSync; the player joins
                // as actor 2.
                if (how == "unmodded") { Cloud.Describe(Host.Master, "Host", new Hashtable()); Cloud.JoinRoom(2, Host.Master); }
                if (how == "forced" || how == "client") Host.ClientRoom();
                if (how == "forced") LabApi.ForceVanilla = true;
                // Offline mode with a hosted room is reported as singleplayer.
                if (how == "offline") { PhotonNetwork.OfflineMode = true; Host.HostRoom(); }
                Assert.Matches(shown, Panel.Show("Network"));
            }
            finally { LabApi.ForceVanilla = false; Cloud.LeaveRoom(); PhotonNetwork.OfflineMode = false; Cloud.PingMs = 0; }
        }

        [Fact]
        public void ModsPageLabelsKnownMods()
        {
            Host.Fresh();
            string mods = Panel.Show("Mods");
            Assert.Matches(@"NajRoles\s+0\.4\.3\s+supported  cargo: hooked", mods);
            Assert.Matches(@"NetworkSync\s+0\.4\.3\s+\(this mod\)", mods);
            // A newline is appended so the expected text, which ends in a newline, still matches
            // when the list is the last drawn line.
            Assert.Contains("R.E.P.O. Fidelity (supported), MapValueTracker (supported), REPO_Steam_P2P (not recommended), RevivalSync (CONFLICT)\n", mods + "\n");
        }

        // Game data with a handgun item and a vase valuable, both already in the pool.
        private static void GameData()
        {
            // The handgun needs the Instant Guns setting and the vase works at once, giving one of
            // each coverage case.
            var rm = Host.Keep(new GameObject("Run")).AddComponent<RunManager>();
            var stats = Host.Keep(new GameObject("Stats")).AddComponent<StatsManager>();
            rm.singleplayerPool["Items/Item Gun Handgun"] = Host.Spawn(901, new Vector3(0, -900, 0), typeof(ItemGun)).gameObject;
            rm.singleplayerPool["Valuables/Valuable Vase (1)"] = Host.Spawn(902, new Vector3(5, -900, 0), typeof(ValuableObject)).gameObject;
            // The item's prefab path matches the pool key, so the gun is found through the item
            // dictionary.
            stats.itemDictionary["Gun"] = new Item { itemName = "Handgun", itemType = SemiFunc.itemType.gun, prefab = new PrefabRef { resourcePath = "Items/Item Gun Handgun" } };
            var set = new LevelValuables();
            set.small.Add(new PrefabRef { resourcePath = "Valuables/Valuable Vase (1)" });
            var level = new Level();
            // The vase is reached through a level's valuable preset.
            level.ValuablePresets.Add(set);
            rm.levels.Add(level);
        }

        private static string Rescan()
        {
            Panel.Show("Coverage");
            // Cleared under its lock, so the returned text holds only lines from this rescan.
            lock (Host.Log) Host.Log.Clear();
            // Insert asks the Coverage page to rescan; two frames let it finish and log.
            Panel.Press(KeyCode.Insert);
            Host.Frames(2);
            return BootKit.LogText;
        }

        [Fact]
        public void CoverageNamesTheSettingAGunNeeds()
        {
            Host.Fresh();
            GameData();
            try
            {
                string off = Rescan();
                Assert.Contains("[coverage] 2 object types, with this PC's settings", off);
                // Of 2 types, 1 works at once and 1 needs a setting: 50% now and 100% with all
                // settings on.
                Assert.Contains("[coverage] ALL prefabs (without the level groups): 2 total, instant 1, partly 0, needs a setting 1, vanilla 0 -> works now 50%, all settings on 100%", off);
                Assert.Contains("[coverage]   enable  | Weapons | Handgun | Instant Guns", off);
                Assert.Contains("Turn on to get more\n  Instant Guns (Experimental): 1 - Handgun\n", Panel.Drawn());
                // With the setting on, the gun counts as instant and Weapons reaches 100%.
                Cfg.InstantGuns.Value = true;
                Assert.Contains("[coverage] Weapons: 1 total, instant 1, partly 0, needs a setting 0, vanilla 0 -> works now 100%", Rescan());
            }
            finally { Cfg.InstantGuns.Value = false; }
        }

        [Fact]
        public void WithoutGameDataCoverageSaysSoAndRetries()
        {
            Host.Fresh();
            string log = Rescan();
            Assert.Contains("[coverage] 0 object types, with this PC's settings - game data not loaded yet - retrying", log);
            Assert.Contains(" game data not loaded yet - retrying\n", Panel.Drawn());
        }

        /// <summary>
        /// Features are bit flags: 1023 sets ten bits, and clearing 4 and 8 is paired with "guns,
        /// gun shots". With every bit set, no note should appear.
        /// </summary>
        [Theory]
        [InlineData(1023 & ~(4 | 8), "note: the host can't serve guns, gun shots right now")]
        [InlineData(0, "note: the host can't serve doors, special items, guns")]
        [InlineData(1023, null)]
        public void ClientIsToldWhatTheHostCannotServe(int feat, string note)
        {
            Host.Fresh();
            Cloud.Describe(Host.Master, "Host", Host.Modded(feat));
            Cloud.JoinRoom(2, Host.Master);
            string page = Panel.Show("Coverage");
            if (note != null) Assert.Contains(note, page);
            else Assert.DoesNotContain("the host can't serve", page);
        }

        [Fact]
        public void EnterListsTheVanillaObjectsAndWhy()
        {
            Host.Fresh();
            GameData();
            // With the vase gone from the pool, its prefab can't be loaded, so it is listed as
            // vanilla with that reason.
            RunManager.instance.singleplayerPool.Remove("Valuables/Valuable Vase (1)");
            Rescan();
            try
            {
                // Return expands the lists; the finally block collapses them again for later
                // tests.
                Panel.Press(KeyCode.Return);
                Assert.Matches(@"Vanilla \(1\) Enter hides the lists\n  Valuables\s+Vase\s+prefab could not be loaded", Panel.Drawn());
            }
            finally { Coverage.Expanded = false; }
        }

        [Fact]
        public void CoverageSwitchedOffAfterErrorsSaysSo()
        {
            Host.Fresh();
            // The probe runs under the coverage area's name and throws 20 times over 21 frames,
            // which should make coverage switch itself off.
            Probe p = Probe.Reset();
            p.Name = Coverage.Area;
            p.Throws = 20;
            try
            {
                Host.Frames(21);
                Assert.Contains(" coverage switched off after errors (see the log)", Panel.Show("Coverage"));
            }
            finally { p.Throws = 0; p.Name = "test.probe"; Safe.ResetAll(); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VerboseLogsWhyAClaimWasDenied(bool verbose)
        {
            Host.Fresh();
            Host.HostRoom();
            // A peer that advertises auth=0 is expected to be denied claims.
            Peer(2, "P2", BootKit.With(Host.Modded(), "ss.auth", 0));
            Host.Spawn(5, new Vector3(0, 1, 0), typeof(ValuableObject));
            Cfg.Verbose.Value = verbose;
            try
            {
                Cloud.ReceiveEvent(2, 151, new[] { 5, 1 });
                Host.Frames(2);
                // The reply goes only to the claimer, echoing object 5 and its 1 with a 0 added to
                // deny it.
                Assert.Equal(new[] { 5, 1, 0 }, (int[])Cloud.Events.Single(e => e.Code == 151).Content);
                Assert.Equal(new[] { 2 }, Cloud.Events.Single(e => e.Code == 151).TargetActors);
                // The reason for the denial is logged only when verbose is on.
                Assert.Equal(verbose, Host.Logged("Info: [auth] denied Prop5 (5) to actor 2: claimer has no NetworkSync/authority"));
            }
            finally { Cfg.Verbose.Value = false; }
        }

        [Theory]
        [InlineData(false, 5)]
        [InlineData(true, 8)]
        public void VerboseLogsEveryErrorWithItsStack(bool verbose, int logged)
        {
            Host.Fresh();
            Probe p = Probe.Reset();
            p.Name = "test.verbose";
            Cfg.Verbose.Value = verbose;
            try
            {
                p.Throws = 8;
                Host.Frames(9);
                Assert.Equal(logged, Host.Log.Count(l => l.StartsWith("Warning: [test.verbose] InvalidOperationException: probe failed\n   at ")));
            }
            finally { Cfg.Verbose.Value = false; p.Throws = 0; p.Name = "test.probe"; Safe.ResetAll(); }
        }

        [Fact]
        public void VerboseLogsResetsWithTrackedCount()
        {
            Host.Fresh();
            Host.ClientRoom();
            Host.Spawn(5, new Vector3(0, 1, 0), typeof(ValuableObject));
            // The host grants object 5 to actor 2, so one object is tracked before the switch.
            Cloud.ReceiveEvent(Host.Master, 152, new[] { 5, 2, 1 });
            Host.Frames(2);
            Cfg.Verbose.Value = true;
            try
            {
                // Switching the master resets tracking and, with verbose on, logs how many objects
                // were being tracked.
                Cloud.SwitchMaster(2);
                Assert.True(Host.Logged("Info: [auth] reset (master switched), 1 tracked"));
            }
            finally { Cfg.Verbose.Value = false; }
        }
    }
}
