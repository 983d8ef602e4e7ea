/*
 * Builds and draws the NetworkSync info panel. A ticker registered with Runner pumps the Coverage
 * scan every frame, reads the panel keys, and rebuilds the text while the panel is visible, either
 * at once after a key or at most twice a second. Build renders the current page into Body, cuts it
 * into the lines that fit on screen, adds a header and footer into Out, and raises TextVersion
 * only when the text changed. OverlayView draws that text in OnGUI, scaled to screen height, and
 * measures it again only when the version moves. RecentErrors feeds the panel the mod's latest
 * warnings and errors from the BepInEx log. PlayerNetStats, started from Setup, supplies the
 * per-player claim and grant counts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using NetworkSync.Authority;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Prediction;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NetworkSync.Diag
{
    /// <summary>
    /// The info panel: its keys, its five pages and the text OverlayView draws. Only the lines that
    /// fit on screen go into Text, because the view draws all of it unclipped.
    /// </summary>
    internal static class Overlay
    {
        /// <summary>
        /// The Safe area for every page except Coverage, which runs under Coverage.Area.
        /// </summary>
        public const string Area = "overlay";
        const float RefreshSeconds = 0.5f;
        /// <summary>
        /// The index of "Coverage" in PageNames and Pages; both arrays must keep the same order.
        /// </summary>
        const int PageCoverage = 3;
        const string Head = "#8FD3FF", Warn = "#FFD24D", Grey = "#9A9A9A", Good = "#7CFC7C", Bad = "#FF6B6B";
        static readonly string[] PageNames = { "Players", "Settings", "Network", "Coverage", "Mods" };
        /// <summary>
        /// Each delegate sits at the same index as its name in PageNames. The Coverage entry is a
        /// lambda because Coverage.AppendPage takes the builder to write into.
        /// </summary>
        static readonly Action[] Pages = { Players, Settings, Network, () => Coverage.AppendPage(Body), Mods };

        // The ss.feat bits with the names lists such as "the host can't serve guns, tools" use.
        public static readonly (int, string)[] FeatNames =
        {
            (Proto.FeatDoors, "doors"), (Proto.FeatSpecial, "special items"), (Proto.FeatGuns, "guns"),
            (Proto.FeatGunShots, "gun shots"), (Proto.FeatTools, "tools"), (Proto.FeatMelee, "melee weapons"),
            (Proto.FeatHeads, "death heads"), (Proto.FeatInventory, "inventory"),
            (Proto.FeatValuables, "trap valuables"), (Proto.FeatActiveTraps, "active trap valuables"),
        };

        public static bool Visible { get; private set; }
        public static string Text { get; private set; } = "";
        /// <summary>
        /// Raised only when Build produces text that differs from the last text.
        /// </summary>
        public static int TextVersion { get; private set; }
        // Set by OverlayView from its style; turns the screen height into the lines that fit.
        public static float LineHeight = 16f;

        /// <summary>
        /// window starts at 40 until the first Build computes it, so PageUp and PageDown before
        /// that move 39 lines.
        /// </summary>
        static int page, scroll, window = 40;
        static float nextBuild;
        static bool dirty, started;
        static OverlayView view;
        // One instance, so Runner.Register ignores it on a bootstrap retry.
        static readonly Sys Ticker = new Sys();
        /// <summary>
        /// Both builders are reused between builds and emptied by setting Length to 0.
        /// </summary>
        static readonly StringBuilder Body = new StringBuilder(8192), Out = new StringBuilder(8192);
        /// <summary>
        /// Capacity 8 matches RecentErrors.Max, the most lines CopyTo can put in.
        /// </summary>
        static readonly List<string> Recent = new List<string>(8);
        // Cached so the frame tick allocates nothing.
        static readonly Action CoverageTick = Coverage.Tick, Rescan = Coverage.Rescan;

        public static void Init()
        {
            // A failing panel must not keep the networking Inits after it from running.
            Safe.Run(Area, Setup);
        }

        static void Setup()
        {
            // Applied once, so a bootstrap retry doesn't reopen a panel the user closed.
            if (!started)
            {
                started = true;
                // Visible starts from the config value; dirty makes the first visible tick build
                // at once.
                Visible = Cfg.Overlay.Value;
                dirty = true;
            }
            // The Players page shows its claims and grants per player.
            PlayerNetStats.Init();
            // Unity's object check also treats a destroyed view as missing, so a destroyed panel
            // gets a fresh GameObject.
            if (!view)
            {
                // Kept across scenes so the panel works in the lobby and in game.
                var go = new GameObject("NetworkSync.Overlay");
                UnityEngine.Object.DontDestroyOnLoad(go);
                view = go.AddComponent<OverlayView>();
            }
            Runner.Register(Ticker);
        }

        static void HandleKeys()
        {
            // GetKeyDown holds for one frame, so keys are read in the frame tick.
            if (Input.GetKeyDown(Cfg.OverlayKey.Value))
            {
                // Shift + the key turns pages even with the navigation keys off.
                if (Visible && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) Turn(1);
                else Visible = !Visible;
                dirty = true;
            }
            // The navigation keys below work only while the panel is shown and NavigationKeys is
            // on.
            if (!Visible || !OverlayCfg.NavigationKeys.Value) return;
            // hit stays true only if one of the keys below was handled. The else-if chain handles
            // at most one key per frame.
            bool hit = true;
            if (Input.GetKeyDown(KeyCode.RightArrow)) Turn(1);
            else if (Input.GetKeyDown(KeyCode.LeftArrow)) Turn(-1);
            else if (Input.GetKeyDown(KeyCode.DownArrow)) scroll++;
            else if (Input.GetKeyDown(KeyCode.UpArrow)) scroll--;
            // One screenful with one line kept; Build clamps the result.
            else if (Input.GetKeyDown(KeyCode.PageDown)) scroll += window - 1;
            else if (Input.GetKeyDown(KeyCode.PageUp)) scroll -= window - 1;
            else if (Input.GetKeyDown(KeyCode.Home)) scroll = 0;
            else if (page == PageCoverage && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                Coverage.Expanded = !Coverage.Expanded;
            else if (page == PageCoverage && Input.GetKeyDown(KeyCode.Insert)) Safe.Run(Coverage.Area, Rescan);
            else hit = false;
            // Or-ing keeps a dirty flag already set by the panel key or left from an earlier
            // frame.
            dirty |= hit;
        }

        static void Turn(int by)
        {
            // Adding the page count before the modulo keeps the result positive. From page 0,
            // Turn(-1) gives (0 - 1 + 5) % 5 = 4, the Mods page.
            page = (page + by + PageNames.Length) % PageNames.Length;
            scroll = 0;
        }

        static void Build()
        {
            Body.Length = 0;
            // A Coverage page whose area is switched off shows this grey line instead of calling
            // the page.
            if (page == PageCoverage && Safe.IsDisabled(Coverage.Area))
                Col(Body, Grey, " coverage switched off after errors (see the log)").Append('\n');
            else Safe.Run(page == PageCoverage ? Coverage.Area : Area, Pages[page]);
            // Every page keeps its colour tags within a line, so the text can be cut into lines.
            string[] lines = Body.ToString().TrimEnd('\n').Split('\n');
            // The view's scale, box margin and padding, then one line each for header and footer.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
            // At 1080 pixels high the scale is 1, so (1080 - 36) / 16 = 65.25, truncated to 65,
            // minus 2 gives 63 lines. At 720 the scale 0.67 is clamped to 0.8, giving 900 units,
            // (900 - 36) / 16 = 54, so 52 lines. Math.Max never lets it fall below 3.
            window = Math.Max(3, (int)((Screen.height / scale - 36f) / LineHeight) - 2);
            // Min comes first, then Max, so a page shorter than the window scrolls to 0. For
            // example, 10 lines with window 63 give Min(scroll, -53), which Max raises to 0.
            scroll = Math.Max(0, Math.Min(scroll, lines.Length - window));
            bool nav = OverlayCfg.NavigationKeys.Value;
            string key = Cfg.OverlayKey.Value.ToString();
            Out.Length = 0;
            Col(Out, Head, "NetworkSync " + Plugin.Version).Append("  ");
            for (int i = 0; i < PageNames.Length; i++)
            {
                if (i > 0) Out.Append(" | ");
                if (i == page) Out.Append("<b>").Append(PageNames[i]).Append("</b>");
                else Col(Out, Grey, PageNames[i]);
            }
            // The hint names Shift plus the overlay key when the navigation keys are off, since
            // that is the only way to turn pages then.
            Col(Out, Grey, "  " + key + ": hide  " + (nav ? "Left/Right: page" : "Shift+" + key + ": next page")).Append('\n');
            // end also bounds the loop when the page has fewer lines than the window.
            int end = Math.Min(lines.Length, scroll + window);
            for (int i = scroll; i < end; i++) Out.Append(lines[i]).Append('\n');
            if (lines.Length > window)
                Col(Out, Grey, " lines " + (scroll + 1) + "-" + end + " of " + lines.Length + (nav ? " - Up/Down, PageUp/PageDown, Home" : ""));
            string s = Out.ToString().TrimEnd('\n');
            // A new version only for new text, so the view measures it only then.
            if (s != Text)
            {
                Text = s;
                TextVersion++;
            }
        }

        static void Players()
        {
            var sb = Body;
            // Offline mode counts as no multiplayer room, even though PhotonNetwork.InRoom can be
            // true there.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
            {
                Col(sb, Grey, " not in a multiplayer room").Append('\n');
                return;
            }
            bool host = PhotonNetwork.IsMasterClient;
            Player[] all = PhotonNetwork.PlayerList;
            Col(sb, Head, "Players (" + all.Length + ")").Append(host ? " - you host" : " - you are a client").Append('\n');
            // Claims reach only the host and grants only the clients, so the other column shows "-".
            Col(sb, Grey, " #    name                  NetworkSync       hand  carts  claims  grants  errors").Append('\n');
            foreach (Player p in all)
            {
                int a = p.ActorNumber;
                var snap = SettingsShare.Read(p);
                // Clean passes null through, so ver stays null when the player has no version
                // property, and the "none" branch below applies.
                string ver = p.CustomProperties != null && p.CustomProperties.TryGetValue(Proto.PropModVersion, out object mv) ? Clean(mv?.ToString()) : null;
                // The nickname is cut to 14 characters before the suffix. For a local player who
                // is also the master client, the suffix shows "(host)".
                string name = Clip(Clean(p.NickName), 14) + (p.IsMasterClient ? " (host)" : p.IsLocal ? " (you)" : "");
                sb.Append(' ').Append(Pad("#" + a, 5)).Append(Pad(name, 22));
                // Green for a player with an active mod, yellow with "(inactive)" for one that
                // sent a version without an active mod, grey "none" for one with no version
                // property.
                if (Session.HasMod(p)) Col(sb, Good, Pad(Clip(ver, 16), 18));
                else if (ver != null) Col(sb, Warn, Pad(Clip(ver + " (inactive)", 16), 18));
                else Col(sb, Grey, Pad("none", 18));
                OnOff(sb, AuthorityCore.ActorCanOwn(a), 6);
                // ActorCartsOn answers for the host only with this PC's own switch.
                OnOff(sb, p.IsMasterClient ? CartGroups.HostCartsOn : CartGroups.ActorCartsOn(a), 7);
                // The host fills only the claims column and clients fill only the grants column;
                // the other one prints "-".
                sb.Append(Pad(host ? PlayerNetStats.ClaimsOf(a).ToString() : "-", 8))
                  .Append(Pad(host ? "-" : PlayerNetStats.GrantsOf(a).ToString(), 8))
                  .Append(snap != null ? snap.Errors.ToString() : "-").Append('\n');
                // Players without an active mod get no features line.
                if (!Session.HasMod(p)) continue;
                Col(sb.Append("      "), Grey, "features: " + Features(SpecialItems.ActorBits(a)));
                if (snap != null && snap.DisabledAreas.Length > 0)
                    Col(sb.Append("  "), Warn, "switched off after errors: " + Clean(string.Join(", ", snap.DisabledAreas)));
                sb.Append('\n');
            }
        }

        static void OnOff(StringBuilder sb, bool on, int width)
        {
            Col(sb, on ? Good : Grey, Pad(on ? "on" : "off", width));
        }

        static string Features(int bits)
        {
            var names = new List<string>();
            foreach (var f in FeatNames)
                if ((bits & f.Item1) != 0) names.Add(f.Item2);
            return names.Count > 0 ? string.Join(", ", names) : "none";
        }

        static void Settings()
        {
            var sb = Body;
            // The rows are copied into a new list, so the sort does not reorder
            // SettingsShare.Local itself.
            var rows = new List<SettingsShare.LocalEntry>(SettingsShare.Local);
            // Ordinal by "Section\tKey" keeps the numbered sections in their order.
            rows.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
            var names = new List<string>();
            var snaps = new List<SettingsShare.Snapshot>();
            var missing = new List<string>();
            // Only other players are read here; the local values fill the "you" column. Players
            // who sent no settings snapshot are listed after the table.
            if (PhotonNetwork.InRoom)
                foreach (Player p in PhotonNetwork.PlayerListOthers)
                {
                    var s = SettingsShare.Read(p);
                    if (s == null) missing.Add(Clean(p.NickName));
                    else
                    {
                        names.Add(Clean(p.NickName));
                        snaps.Add(s);
                    }
                }
            Col(sb, Head, "Settings").Append(" - yours and the other players' (yellow = changed from the default)\n");
            sb.Append("  ").Append(Pad("", 36)).Append(Pad("you", 10));
            foreach (string n in names) sb.Append(Pad(Clip(n, 9), 10));
            sb.Append('\n');
            string section = null;
            foreach (var le in rows)
            {
                // A section header is printed whenever the section changes, which groups rows
                // correctly only because they were sorted by Id first.
                if (le.Section != section)
                {
                    section = le.Section;
                    Col(sb, Grey, " " + Clean(section)).Append('\n');
                }
                sb.Append("  ").Append(Pad(Clip(le.Key, 34), 36));
                // Grey when the local value is still the default, yellow once changed. The cell is
                // cut to 9 characters inside a 10-wide column.
                Col(sb, SettingsShare.IsDefault(le) ? Grey : Warn, Pad(Clip(Shown(le, SettingsShare.CurrentText(le)), 9), 10));
                foreach (var s in snaps)
                {
                    // Null: that player's settings layout differs and the value wasn't sent.
                    string v = SettingsShare.ValueOf(s, le);
                    if (v == null) sb.Append(Pad("?", 10));
                    else Col(sb, v == le.DefaultText ? Grey : Warn, Pad(Clip(Clean(Shown(le, v)), 9), 10));
                }
                sb.Append('\n');
            }
            if (missing.Count > 0)
                Col(sb, Grey, " no settings from: " + string.Join(", ", missing) + " (no NetworkSync or an older version)").Append('\n');
            // For each other player, the first line notes a different settings layout, and the
            // loop lists the values that player changed for keys this PC doesn't have. The tab
            // between section and key is shown as '/', so "Section\tKey" reads "Section/Key".
            for (int i = 0; i < snaps.Count; i++)
            {
                if (!snaps[i].SameSchema) Col(sb, Grey, " " + names[i] + " runs another settings layout - '?' = unknown").Append('\n');
                foreach (var kv in snaps[i].Changed)
                    if (SettingsShare.FindLocal(kv.Key) == null)
                        Col(sb, Warn, " only at " + names[i] + ": " + Clean(kv.Key.Replace('\t', '/')) + " = " + Clean(kv.Value)).Append('\n');
            }
        }

        static string Shown(SettingsShare.LocalEntry le, string v)
        {
            // A bool setting whose text parses shows "on" or "off", so "True" becomes "on". Any
            // other setting, or a bool text that doesn't parse, is shown as it stands.
            return le.IsBool && bool.TryParse(v, out bool b) ? (b ? "on" : "off") : v;
        }

        static void Network()
        {
            var sb = Body;
            bool host = PhotonNetwork.IsMasterClient;
            Col(sb, Head, "Network").Append('\n');
            Col(sb, Grey, Pad(" boot", 12));
            // Red when boot failed, green once Photon is ready, yellow in every other state.
            Col(sb, Bootstrap.State == Bootstrap.BootState.Failed ? Bad : Bootstrap.PhotonReady ? Good : Warn, Clean(Bootstrap.StatusText))
                .Append(", protocol ").Append(Proto.Version).Append('\n');
            Col(sb, Grey, Pad(" session", 12));
            // When inactive, the first matching reason in this chain is shown, so a conflicting
            // mod is reported before "not in a room".
            if (Session.Active) Col(sb, Good, "active (host runs NetworkSync)");
            else Col(sb, Warn, "inactive - " + (LabApi.ForceVanilla ? "forced vanilla by another tool"
                : Conflicts.BlockAuthority ? "conflicting mod (" + Conflicts.BlockedBy + ")"
                : !PhotonNetwork.InRoom ? "not in a room"
                : PhotonNetwork.OfflineMode ? "singleplayer"
                : "host has no NetworkSync / another version"));
            if (PhotonNetwork.InRoom) sb.Append(host ? ", you host" : ", client").Append(", ping ").Append(PhotonNetwork.GetPing()).Append(" ms");
            sb.Append('\n');
            Col(sb, Grey, Pad(" authority", 12)).Append(Auth.Count).Append(" tracked, ").Append(AuthorityCore.ActiveCount)
                .Append(" active, ").Append(AuthorityCore.ClientOwnedCount).Append(" client-owned, render delay ")
                .Append(NetStats.RenderDelayMs.ToString("0")).Append(" ms");
            if (AuthorityCore.Broken) Col(sb.Append("  "), Bad, "broken on this PC");
            sb.Append('\n');
            Row("state", string.Format("out {0} packets / {1} objects, in {2} / {3}, stale {4}, bad {5}, vanilla ignored {6}",
                NetStats.StatePacketsOut, NetStats.StateObjsOut, NetStats.StatePacketsIn, NetStats.StateObjsIn,
                NetStats.StaleDropped, NetStats.BadPayloads, NetStats.VanillaPacketsIgnored));
            Row("claims", string.Format("sent {0}, granted {1}, denied {2}, grants in {3}, timed out {4}",
                NetStats.ClaimsSent, NetStats.ClaimsGranted, NetStats.ClaimsDenied, NetStats.GrantsReceived, NetStats.PendingTimeouts));
            Row("releases", string.Format("sent {0}, applied {1}, rejected {2}, foreign carts {3}",
                NetStats.ReleasesSent, NetStats.ReleasesApplied, NetStats.ReleasesRejected, NetStats.ForeignCartReleases));
            Row("carry", string.Format("started {0}, granted {1}, fell back {2}, placed {3}; throws own {4}, remote {5}, host skipped {6}",
                NetStats.CarryStarted, NetStats.CarryGranted, NetStats.CarryFallbacks, NetStats.CarryPlaced,
                NetStats.LocalThrows, NetStats.RemoteThrows, NetStats.HostThrowsSkipped));
            Row("riders", string.Format("relative out {0} in {1} held {2} drawn {3}, extrapolated {4}, snaps {5}, in-cart RPCs skipped {6}",
                NetStats.RelOut, NetStats.RelIn, NetStats.RelHeld, NetStats.RelDrawn, NetStats.FollowExtrap, NetStats.Snaps, NetStats.InCartRpcSkipped));
            string carts = string.Format("blocked {0}, cargo grants {1}, CCD fixed {2}, lerp steps {3}",
                NetStats.CartBlocked, NetStats.CargoGrants, NetStats.CcdFixed, NetStats.LerpSteps);
            // Averages per physics step with a cart active; speed per simulated cart.
            if (NetStats.CartSteps > 0)
                carts += string.Format("; per step {0:0.0} carts, {1:0.0} cargo simulated, {2:0.0} inside, {3:0.0} m/s",
                    (float)NetStats.CartSimSum / NetStats.CartSteps, (float)NetStats.CargoSum / NetStats.CartSteps,
                    (float)NetStats.CargoInCartSum / NetStats.CartSteps, NetStats.CartSimSum > 0 ? NetStats.CartSpeedSum / NetStats.CartSimSum : 0f);
            Row("carts", carts);
            var by = new StringBuilder();
            // The first entry opens " (" and later entries add ", ". The next line closes the
            // bracket only if something was added, giving for example "3 (a 1, b 2)" or just "0".
            foreach (var kv in NetStats.ReclaimsBy) by.Append(by.Length > 0 ? ", " : " (").Append(Clean(kv.Key)).Append(' ').Append(kv.Value);
            Row("took back", NetStats.Reclaims + (by.Length > 0 ? by.Append(')').ToString() : ""));
            Row("tumble", Clean(host ? TumblePrediction.HostStatus : TumblePrediction.Status));
            Col(sb, Grey, Pad(" errors", 12));
            bool any = false;
            // A key ending in " [OFF]", added by Safe.ErrorCounts, marks a switched-off area and
            // is printed in red.
            foreach (var kv in Safe.ErrorCounts())
            {
                if (any) sb.Append(", ");
                any = true;
                if (kv.Key.EndsWith(" [OFF]", StringComparison.Ordinal)) Col(sb, Bad, kv.Key + " " + kv.Value);
                else sb.Append(kv.Key).Append(' ').Append(kv.Value);
            }
            sb.Append(any ? "\n" : "none\n");
            // Copied under RecentErrors' lock into the reused Recent list, so the page enumerates
            // a stable copy.
            RecentErrors.CopyTo(Recent);
            Col(sb, Head, "recent warnings/errors (" + RecentErrors.Total + " total)").Append('\n');
            // " ERR " is the marker RecentErrors writes for Fatal and Error lines; all other lines
            // are warnings and shown yellow.
            foreach (string line in Recent) Col(sb, line.Contains(" ERR ") ? Bad : Warn, " " + Clean(line)).Append('\n');
        }

        static void Row(string label, string text)
        {
            Col(Body, Grey, Pad(" " + label, 12)).Append(text).Append('\n');
        }

        static void Mods()
        {
            var sb = Body;
            if (Conflicts.BlockAuthority)
                Col(sb, Bad, " hand/cart authority OFF: conflicting mod installed (" + Conflicts.BlockedBy + ")").Append('\n');
            // Collects the table entries that are installed, so the closing list names only known
            // mods that are missing.
            var seen = new HashSet<Compat.Known>();
            Col(sb, Head, "installed (" + Chainloader.PluginInfos.Count + ")").Append('\n');
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var m = info.Metadata;
                sb.Append("  ").Append(Pad(Clip(Clean(m.Name), 28), 30)).Append(Pad(Clip(Clean(m.Version?.ToString()), 9), 10));
                var k = Compat.Find(m.GUID, m.Name);
                // The mod's own GUID is checked before the table, so it always reads "(this mod)".
                if (m.GUID == Plugin.Guid) Col(sb, Grey, "(this mod)");
                else if (k != null)
                {
                    seen.Add(k);
                    Col(sb, k.Status == CompatStatus.Supported ? Good : k.Status == CompatStatus.Warning ? Warn : Bad, Compat.Label(k.Status));
                    if (k.Note != null) sb.Append(" - ").Append(k.Note);
                    // Its cargo slots are hooked by reflection, which a new NajRoles version can break.
                    if (k.Name == "NajRoles") sb.Append("  cargo: ").Append(Clean(NajRolesCargo.StateText));
                }
                sb.Append('\n');
            }
            var known = new List<string>();
            foreach (var k in Compat.Table)
                if (!k.Hidden && !seen.Contains(k)) known.Add(k.Name + " (" + Compat.Label(k.Status) + ")");
            // With every non-hidden known mod installed, the "known, not installed" block is left
            // out.
            if (known.Count == 0) return;
            Col(sb, Head, "known, not installed").Append('\n');
            Col(sb, Grey, "  " + string.Join(", ", known)).Append('\n');
        }

        /// <summary>
        /// Returns the same builder, so callers can chain Append after it.
        /// </summary>
        public static StringBuilder Col(StringBuilder sb, string color, string text)
        {
            return sb.Append("<color=").Append(color).Append('>').Append(text).Append("</color>");
        }

        // Left-aligned column that never cuts; callers cut with Clip first.
        public static string Pad(string s, int width)
        {
            // A null string pads to blanks.
            return (s ?? "").PadRight(width);
        }

        // A cut string ends in '.', as RecentErrors cuts its lines; table columns rely on max.
        public static string Clip(string s, int max)
        {
            // The result is at most max characters long. Clip("abcdefgh", 5) gives "abcd."; a null
            // string or a max of 0 or less gives "".
            if (s == null || max <= 0) return "";
            return s.Length <= max ? s : s.Substring(0, max - 1) + ".";
        }

        // Game and mod text must not open a rich-text tag or break a panel line. Null stays null
        // so the callers' fallbacks still apply.
        public static string Clean(string s)
        {
            if (s == null) return null;
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                // Angle brackets become round ones so the text can't open or close a rich-text
                // tag. Control characters, newlines included, become spaces, and the ends are
                // trimmed.
                if (c[i] == '<') c[i] = '(';
                else if (c[i] == '>') c[i] = ')';
                else if (char.IsControl(c[i])) c[i] = ' ';
            }
            return new string(c).Trim();
        }

        private sealed class Sys : ISystem
        {
            public string Area => Overlay.Area;

            public void Tick()
            {
                // Pumps the scan the Coverage page started and writes its log dump, shown or not.
                Safe.Run(Coverage.Area, CoverageTick);
                // Keys are read before the visibility check, so the show key works while the panel
                // is hidden.
                HandleKeys();
                // Nothing is built while hidden; a key rebuilds at once, otherwise twice a second.
                if (!Visible || (!dirty && Time.unscaledTime < nextBuild)) return;
                // Clearing dirty and pushing nextBuild half a second ahead caps rebuilds at twice
                // a second unless a key sets dirty again.
                dirty = false;
                nextBuild = Time.unscaledTime + RefreshSeconds;
                Build();
            }

            public void FixedTick() { }
            public void LateTick() { }
        }
    }

    internal sealed class OverlayView : MonoBehaviour
    {
        const int FontSize = 14;
        Action draw;
        GUIStyle style;
        Texture2D bg;
        Font font;
        bool fontTried;
        Vector2 size;

        void Awake()
        {
            // With useGUILayout off, Unity skips the layout pass for this OnGUI; Draw positions
            // everything with explicit rects.
            useGUILayout = false;
            // The delegate is created once, so passing it to Safe.Run on each repaint allocates
            // nothing.
            draw = Draw;
        }

        void OnGUI()
        {
            // Draws only on Repaint events and only while the panel is visible.
            if (Event.current == null || Event.current.type != EventType.Repaint || !Overlay.Visible)
                return;
            // Drawing errors count under "overlay.draw", apart from the building area, so a broken
            // draw can switch off without stopping the text builds.
            Safe.Run("overlay.draw", draw);
        }

        void EnsureResources()
        {
            if (!bg)
            {
                // A 1x1 texture that DrawTexture stretches over the box. HideAndDontSave keeps
                // Unity from unloading it on a scene change.
                bg = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                bg.SetPixel(0, 0, new Color(0.04f, 0.05f, 0.07f, 0.82f));
                bg.Apply();
            }
            // A monospaced font loaded from the OS; the default label font if none is found.
            if (!fontTried || (font != null && !font))
            {
                fontTried = true;
                font = null;
                try
                {
                    // Unity uses the first of these names found on the system. Any exception
                    // leaves font null and the label's default font in use.
                    font = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Lucida Console", "Courier New" }, FontSize);
                    if (font) font.hideFlags = HideFlags.HideAndDontSave;
                }
                catch (Exception) { font = null; }
                // Clearing the style makes the block below rebuild it with the new font.
                style = null;
            }
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    font = font ? font : null,
                    fontSize = FontSize,
                    richText = true,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                    alignment = TextAnchor.UpperLeft,
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0)
                };
                style.normal.textColor = new Color(0.92f, 0.92f, 0.92f, 1f);
                // Resetting sizedVersion makes Draw measure the text again with the new style.
                sizedVersion = -1;
                float lh = style.lineHeight;
                // The line height goes back to Overlay, so Build's line count follows the real
                // font. Values of 4 or less are ignored.
                if (lh > 4f) Overlay.LineHeight = lh;
            }
        }

        void Draw()
        {
            EnsureResources();
            // CalcSize runs only when Build has produced new text, not on every repaint.
            if (sizedVersion != Overlay.TextVersion)
            {
                content.text = Overlay.Text;
                size = style.CalcSize(content);
                sizedVersion = Overlay.TextVersion;
            }
            // The same scale formula as in Build; the two must match, or the line count and the
            // drawn size disagree.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.5f);
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            try
            {
                float width = Screen.width / scale;
                // The box is right-aligned 10 units from the edge and from the top, with 8 units
                // of padding on each side. For example, a scaled width of 1920 and text 600 wide
                // give x = 1920 - 600 - 26 = 1294 and a box 616 wide. Max keeps x at 0 when the
                // text is wider than the screen.
                var box = new Rect(Mathf.Max(0f, width - size.x - 16f - 10f), 10f, size.x + 16f, size.y + 16f);
                GUI.DrawTexture(box, bg);
                GUI.Label(new Rect(box.x + 8f, box.y + 8f, size.x + 4f, size.y + 4f), content, style);
            }
            finally
            {
                // The old matrix is restored even if drawing throws, so other GUI code doesn't
                // draw scaled.
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// One GUIContent is reused for measuring and drawing.
        /// </summary>
        readonly GUIContent content = new GUIContent();
        int sizedVersion = -1;
    }

    internal static class OverlayCfg
    {
        public static ConfigEntry<bool> NavigationKeys;

        public static void Bind(ConfigFile f)
        {
            NavigationKeys = f.Bind("4. Debug", "Overlay Navigation Keys", true,
                "While the info panel is open: Left/Right arrows switch pages (Players, Settings, Network, Coverage, Mods), "
                + "Up/Down and PageUp/PageDown scroll, Home jumps to the top, Enter opens/closes the lists on the Coverage page, "
                + "Insert re-scans the coverage and writes it to the log. Turn it off if these keys do something else for you: "
                + "Shift + the overlay key still switches pages.");
        }
    }

    // Keeps the last few warnings and errors of this mod's own log source for the info panel.
    internal sealed class RecentErrors : ILogListener, IDisposable
    {
        /// <summary>
        /// Keeps at most 8 lines; older ones are dropped from the front.
        /// </summary>
        const int Max = 8;
        static RecentErrors instance;
        /// <summary>
        /// Counts every warning and error seen, including the ones dropped from Lines.
        /// </summary>
        static int total;
        static readonly object Gate = new object();
        static readonly LinkedList<string> Lines = new LinkedList<string>();

        public static void Init()
        {
            // A second Init adds no second listener, so no line is recorded twice.
            if (instance != null) return;
            instance = new RecentErrors();
            BepInEx.Logging.Logger.Listeners.Add(instance);
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            try
            {
                // Only events from this mod's own log source are kept.
                if (e == null || e.Source != Plugin.Log)
                    return;
                // LogLevel is a flags value, so any event with Fatal, Error or Warning among its
                // bits passes.
                if ((e.Level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) == 0)
                    return;
                string text = e.Data?.ToString() ?? "";
                // Only the first line is kept, cut to 140 characters ending in '.', the same way
                // Overlay.Clip cuts.
                int nl = text.IndexOf('\n');
                if (nl >= 0) text = text.Substring(0, nl);
                if (text.Length > 140) text = text.Substring(0, 139) + ".";
                // Stamped with the local time. Fatal and Error events get the " ERR " marker the
                // Network page colours red.
                string line = DateTime.Now.ToString("HH:mm:ss")
                    + ((e.Level & (LogLevel.Fatal | LogLevel.Error)) != 0 ? " ERR  " : " warn ") + text;
                lock (Gate)
                {
                    total++;
                    Lines.AddLast(line);
                    while (Lines.Count > Max) Lines.RemoveFirst();
                }
            }
            catch (Exception) { }
        }

        public static int Total
        {
            // Read under the same lock as the writes in LogEvent.
            get { lock (Gate) return total; }
        }

        public static void CopyTo(List<string> into)
        {
            into.Clear();
            // Copies under the lock, so a log event arriving meanwhile can't change the list
            // during the copy.
            lock (Gate) into.AddRange(Lines);
        }

        /// <summary>
        /// Does nothing; the listener stays registered in Logger.Listeners.
        /// </summary>
        public void Dispose() { }
    }
}
