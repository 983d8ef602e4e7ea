using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using NetworkSync.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Random = UnityEngine.Random;

namespace NetworkSync.Net
{
    //Detects whether *this local player's* NetworkSync authority should be live, the instant you
    //join (or the moment the room host changes). It never blocks joining. A host running the
    //current NetworkSync format is the gate that turns authority on locally. If the host runs a
    //different version (or none), nothing activates and join behaviour is exactly vanilla.
    //
    //The marker only says "this player runs NetworkSync". It does NOT say which features are
    //on - that's each player's own local settings.

    internal sealed class Session : IInRoomCallbacks, IMatchmakingCallbacks
    {
        private static Session instance;

        public static bool Active { get; private set; }
        /// <summary>
        /// -1 when there is no local player or master client, for example outside a room.
        /// </summary>
        public static int LocalActor =>
            PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        public static int MasterActor =>
            PhotonNetwork.MasterClient?.ActorNumber ?? -1;
        public static bool IsMaster =>
            PhotonNetwork.IsMasterClient;

        public static event Action<bool> ActiveChanged;
        public static event Action<int> PlayerLeft;
        public static event Action<int> PlayerJoined;
        public static event Action MasterSwitched;
        //Local lifecycle boundary, fired after leaving the room. Modules that publish room-bound
        //state listen for this to clear it before the next room.
        public static event Action RoomLeft;
        //Some player's synced state changed (their ss.v/ss.auth). Listeners can react without a
        //per-frame scan of all actors.
        public static event Action<int> PlayerPropsChanged;

        public static void Init()
        {
            // Repeated calls do nothing, so callbacks and SettingsShare are registered only once.
            if (instance != null)
                return;
            instance = new Session();
            // This runs before the callback target is added, so the join path's AddTo already has
            // the config file.
            SettingsShare.Init();
            PhotonNetwork.AddCallbackTarget(instance);
            //Start() can run after we're already in a room.
            if (PhotonNetwork.InRoom)
                instance.OnJoinedRoom();
        }

        //"Is this player running NetworkSync?" - just their advertised marker, not whether
        //one particular feature is on. Matches the exact current format (8) only.
        public static bool HasMod(Player p)
        {
            if (p == null)
                return false;
            // Any other type or value, including -1, counts as not running the mod.
            if (p.CustomProperties != null && p.CustomProperties.TryGetValue(Proto.PropVersion, out object val) &&
                val is int v)
                return v == Proto.Version;
            return false;
        }

        public static bool HasMod(int actor)
        {
            Room r = PhotonNetwork.CurrentRoom;
            return r != null && HasMod(r.GetPlayer(actor));
        }

        public void OnJoinedRoom()
        {
            Safe.Run("session", () =>
            {
                var props = new Hashtable { { Proto.PropVersion, Advertised }, { Proto.PropModVersion, Plugin.Version } };
                SettingsShare.AddTo(props);
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
                Recompute();
            });
        }

        //The advertised marker: the current format, or -1 when authority is blocked by a
        //conflict, vanilla is forced or the hook failed (which promises the vanilla game).
        private static int Advertised =>
            !Core.Conflicts.BlockAuthority && !LabApi.ForceVanilla && Bootstrap.State != Bootstrap.BootState.Failed ? Proto.Version : -1;

        internal static void RefreshAdvertised()
        {
            // Before Photon is ready, neither the property nor Active is touched.
            if (!Bootstrap.PhotonReady) return;
            if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                // Only ss.v is resent here. ss.cfg and ss.mv keep their last published values.
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Proto.PropVersion, Advertised } });
            }
            Recompute();
        }

        public void OnLeftRoom()
        {
            Safe.Run("session", () =>
            {
                // Order matters here. The cache is cleared and ActiveChanged(false) fires before
                // RoomLeft, so RoomLeft listeners already see Active as false.
                SettingsShare.ClearCache();
                LabApi.ClearOnLeave();
                SetActive(false);
                RoomLeft?.Invoke();
            });
        }

        public void OnCreatedRoom() { }

        public void OnFriendListUpdate(List<FriendInfo> friendList) { }

        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }

        public void OnPlayerPropertiesUpdate(Player target, Hashtable changed)
        {
            if (changed == null)
                return;
            bool markerChanged = changed.ContainsKey(Proto.PropVersion);
            // Only a change to ss.v can change Active, so other property updates skip Recompute.
            if (markerChanged)
                Safe.Run("session", Recompute);
            //Surfaced only when the mod marker or the auth payload changed, so unrelated player
            //props never wake any listener.
            if (target != null && (markerChanged ||
                changed.ContainsKey(Proto.PropAuth)) &&
                PlayerPropsChanged != null)
            {
                // The actor number is copied before the deferred call, so the lambda does not hold
                // the Player.
                int a = target.ActorNumber;
                Safe.Run("session.props", () => PlayerPropsChanged?.Invoke(a));
            }
        }

        public void OnMasterClientSwitched(Player newMaster)
        {
            Safe.Run("session", () =>
            {
                // Listeners run before Recompute, so they still see Active as it was under the
                // previous host.
                MasterSwitched?.Invoke();
                Recompute();
            });
        }

        public void OnPlayerEnteredRoom(Player p)
        {
            Safe.Run("session", () => PlayerJoined?.Invoke(p.ActorNumber));
        }

        public void OnPlayerLeftRoom(Player p)
        {
            Safe.Run("session", () =>
            {
                // This also runs before Recompute, so listeners see Active before the departure is
                // taken into account.
                PlayerLeft?.Invoke(p.ActorNumber);
                Recompute();
            });
        }

        public void OnRoomPropertiesUpdate(Hashtable changed) { }

        //Authority is active only in an online room where both the host and the local player
        //advertise the current format.
        private static void Recompute()
        {
            // Both the host and the local player must advertise 8. A local Advertised of -1
            // therefore turns authority off even when the host matches.
            SetActive(!LabApi.ForceVanilla && PhotonNetwork.InRoom &&
                      !PhotonNetwork.OfflineMode && PhotonNetwork.CurrentRoom != null &&
                      HasMod(PhotonNetwork.MasterClient) &&
                      HasMod(PhotonNetwork.LocalPlayer));
        }

        private static void SetActive(bool active)
        {
            // ActiveChanged fires only on a real transition, never twice for the same state.
            if (Active == active)
                return;
            Active = active;
            Plugin.Log.LogInfo(active
                ? "Host runs NetworkSync - authority features active (each player's own settings decide what they get)."
                : "NetworkSync authority inactive (not in a room, or host doesn't run the same NetworkSync version) - vanilla behaviour.");
            ActiveChanged?.Invoke(active);
        }
    }

    //Room-level settings sharing. One CustomProperty per player ("ss.cfg") carries the
    //"<Section>\t<Key>=<TomlTypeConverter string>" pairs of entries differing from their local
    //default, plus a hash of the entry schema, the disabled areas and the error count.
    internal static class SettingsShare
    {
        public const string Area = "settings.share";
        public const int Format = 1;
        const float Debounce = 0.5f;     //coalesce slider/multi-toggle bursts
        const float HealthCheckInterval = 2f;
        const float ErrorOnlyMinInterval = 5f;

        static ConfigFile file;          //HandAuthority's file (these options share it)
        static readonly List<LocalEntry> Entries = new List<LocalEntry>();
        static readonly Dictionary<string, LocalEntry> ById = new Dictionary<string, LocalEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Starting at -1 forces the first RefreshEntries to build, since Count is never negative.
        /// </summary>
        static int entriesCount = -1, localHash;
        static bool inited, dirty;
        static int changeSeq, seenSeq;   //interlocked-published; tick-only consumers
        /// <summary>
        /// Starting at -100 means the first error-only change is not held back by
        /// ErrorOnlyMinInterval.
        /// </summary>
        static float dueAt, lastPublish = -100, nextHealthCheck;
        static Room publishedRoom;
        static int publishedActor = -1;
        static string publishedHealth = "";

        internal sealed class LocalEntry
        {
            public ConfigEntryBase Entry;
            public string Section, Key;
            public string Id;                  //"Section\tKey"
            public bool IsBool;
            public string DefaultText;         //TomlTypeConverter.ConvertToString(DefaultValue) snapshot
        }

        internal sealed class Snapshot
        {
            public int Format, Hash, Errors;
            public bool SameSchema;
            public readonly Dictionary<string, string> Changed = new Dictionary<string, string>(StringComparer.Ordinal);
            public string[] DisabledAreas = Array.Empty<string>();
        }

        public static void Init()
        {
            if (inited) return;
            inited = true;
            Safe.Run(Area, () =>
            {
                file = NetworkSync.Core.Cfg.HandAuthority?.ConfigFile;
                if (file != null)
                    file.SettingChanged += OnSettingChanged;
                Safe.Disabled += OnAreaDisabled;
                Runner.Register(new Sys());                    //Unity thread
                RefreshEntries();
            });
        }

        static void OnSettingChanged(object sender, SettingChangedEventArgs e)
            => System.Threading.Interlocked.Increment(ref changeSeq);

        static void OnAreaDisabled(string area)
        {
            //Republish promptly so a disabled area stops being advertised.
            dirty = true;
            // A dueAt of 0 is already past, so the next Tick publishes.
            dueAt = 0f;
        }

        //Read-only UI helpers
        public static List<LocalEntry> Local { get { RefreshEntries(); return Entries; } }
        public static LocalEntry FindLocal(string id)
        {
            RefreshEntries();
            return id != null && ById.TryGetValue(id, out LocalEntry le) ? le : null;
        }
        public static int LocalHash { get { RefreshEntries(); return localHash; } }

        //Order-independent because we sort by Id before hashing.
        //Re-run whenever the file's entry count changes.
        static void RefreshEntries()
        {
            if (file == null) file = NetworkSync.Core.Cfg.HandAuthority?.ConfigFile;
            if (file == null) return;
            // The list and hash are rebuilt only when the entry count differs from the last build.
            // If the count is the same, both are kept as they are.
            if (file.Count == entriesCount) return;
            Entries.Clear(); ById.Clear();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in file)
            {
                ConfigDefinition d = kv.Key; ConfigEntryBase entry = kv.Value;
                if (d == null || entry == null) continue;
                LocalEntry le = new LocalEntry
                {
                    Entry = entry, Section = d.Section, Key = d.Key,
                    Id = d.Section + "\t" + d.Key,
                    IsBool = entry.SettingType == typeof(bool),
                    DefaultText = Ser(entry, entry.DefaultValue)
                };
                Entries.Add(le);
                ById[le.Id] = le;
            }
            entriesCount = file.Count;
            List<string> keys = new List<string>(Entries.Count);
            foreach (LocalEntry le in Entries) keys.Add(le.Id + "\t" + le.DefaultText);
            keys.Sort(StringComparer.Ordinal);
            // FNV-1a over UTF-16 code units of the sorted "Id\tDefault" records. With no entries
            // the result stays at the offset basis, which is -2128831035 as an int.
            uint h = 0x811C9DC5u;                      //FNV-1a 32-bit
            foreach (string k in keys)
            {
                for (int i = 0; i < k.Length; i++) { h ^= k[i]; h *= 0x01000193u; }
                h ^= 10; h *= 0x01000193u;            //'\n' record terminator
            }
            localHash = (int)h;
        }

        //Values the converter can't handle fall back to ToString; line breaks become spaces.
        internal static string Ser(ConfigEntryBase e, object value)
        {
            // Line breaks become spaces so each pair and each hash record stays on one line. The
            // hash uses '\n' as its record terminator.
            try { return TomlTypeConverter.ConvertToString(value, e.SettingType)?.Replace('\n', ' ').Replace('\r', ' ') ?? ""; }
            catch (Exception) { return (value?.ToString() ?? "").Replace('\n', ' ').Replace('\r', ' '); }
        }

        public static string CurrentText(LocalEntry le) => Ser(le.Entry, le.Entry.BoxedValue);
        public static bool IsDefault(LocalEntry le) => CurrentText(le) == le.DefaultText;

        //Payload: ["ss.cfg"] = new object[] { format, localHash, ChangedPairs (string[] "Id=<TomlTypeConverter
        //string>"), DisabledAreas (string[]), Errors }.
        public static object[] BuildValue()
        {
            RefreshEntries();
            List<string> changed = new List<string>();
            foreach (LocalEntry le in Entries)
            {
                string now = CurrentText(le);
                if (now != le.DefaultText) changed.Add(le.Id + "=" + now);
            }
            Health(out string[] off, out int errors);
            return new object[] { Format, localHash, changed.ToArray(), off, errors };
        }

        //Adds our key to the same SetCustomProperties call the session already makes.
        public static void AddTo(Hashtable h)
        {
            if (h == null) return;
            Safe.Run(Area, () =>
            {
                h[Proto.PropSettings] = BuildValue();
                // Recording room and actor here stops Tick from republishing the same payload
                // right after the join. If BuildValue throws, nothing is recorded and Tick
                // publishes later.
                MarkPublished();
            });
        }

        static void MarkPublished()
        {
            publishedRoom = PhotonNetwork.CurrentRoom;
            publishedActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            Health(out string[] off, out int errs);
            // The format is "areaA,areaB|errors", matching the string built in Tick.
            publishedHealth = string.Join(",", off) + "|" + errs;
            lastPublish = Time.unscaledTime;
            dirty = false;
        }

        //Disabled areas (sorted) + total error count over all areas.
        static void Health(out string[] off, out int errors)
        {
            OffTmp.Clear(); errors = 0;
            foreach (KeyValuePair<string, int> kv in Safe.ErrorCounts())
            {
                errors += kv.Value;
                // Only keys ending in " [OFF]" count as disabled. The suffix is removed before the
                // key is listed, but their errors still count toward the total.
                if (kv.Key.EndsWith(" [OFF]", StringComparison.Ordinal))
                    OffTmp.Add(kv.Key.Substring(0, kv.Key.Length - " [OFF]".Length));
            }
            OffTmp.Sort(StringComparer.Ordinal);
            off = OffTmp.ToArray();
        }

        //Debounced republish + published-state verification: we compare what we last sent to
        //what we'd send now.
        static void Tick()
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
            { publishedRoom = null; return; }   //room left / transition

            Player lp = PhotonNetwork.LocalPlayer;
            Room room = PhotonNetwork.CurrentRoom;
            if (lp == null || room == null) return;

            float now = Time.unscaledTime;
            //New room or actor since the last publish: republish after the debounce.
            if (publishedRoom != room || publishedActor != lp.ActorNumber)
            {
                // dueAt is set only on the first tick that sees the new room or actor. Later ticks
                // would otherwise keep pushing the publish back.
                if (!dirty) { dirty = true; dueAt = now + Debounce; }
            }
            else if (now >= nextHealthCheck)
            {
                //A change of disabled areas republishes at once; error-count-only changes wait
                //at least ErrorOnlyMinInterval so one throwing path can't spam the property.
                nextHealthCheck = now + HealthCheckInterval;
                Health(out string[] off, out int err);
                // Skipped while a publish is already pending, so an earlier dueAt is not moved.
                if (string.Join(",", off) + "|" + err != publishedHealth && !dirty)
                {
                    // This is true when the disabled list matches the published one and only the
                    // error count moved. For example, published "a|3" and now "a|4" waits until 5s
                    // after the last publish. The check runs every 2s, so the actual wait rounds
                    // up to the next check.
                    bool offNow = publishedHealth.StartsWith(string.Join(",", off) + "|", StringComparison.Ordinal);
                    if (!offNow || now - lastPublish >= ErrorOnlyMinInterval)
                    { dirty = true; dueAt = now; }
                }
            }

            //Setting changes only bump a counter; it is read here on the scene thread.
            int cs = changeSeq;
            // Each new change resets dueAt, so a burst of edits publishes once, 0.5s after the
            // last edit.
            if (cs != seenSeq) { seenSeq = cs; dirty = true; dueAt = now + Debounce; }

            if (!dirty || now < dueAt) return;
            lp.SetCustomProperties(new Hashtable { { Proto.PropSettings, BuildValue() } });
            MarkPublished();
        }

        public static Snapshot Read(Player p)
        {
            if (p?.CustomProperties == null) return null;
            // An absent or null property drops this actor's cached entry, so a later payload is
            // decoded fresh.
            if (!p.CustomProperties.TryGetValue(Proto.PropSettings, out object raw) || raw == null)
            { Cache.Remove(p.ActorNumber); return null; }
            // The payload is compared by reference. A new object for this actor is decoded again,
            // while the same object returns the cached snapshot, even a cached null for an
            // unreadable payload.
            if (Cache.TryGetValue(p.ActorNumber, out var hit) && hit.raw == raw) return hit.snap;

            Snapshot s = Decode(raw);
            Cache[p.ActorNumber] = (raw, s);
            return s;   //null if unreadable; caller renders that as absent
        }

        public static void ClearCache() => Cache.Clear();

        static readonly Dictionary<int, (object raw, Snapshot snap)> Cache = new Dictionary<int, (object, Snapshot)>();
        static readonly List<string> OffTmp = new List<string>();

        //null = not a payload we can render (wrong type/short).
        static Snapshot Decode(object raw)
        {
            // At least format, hash and changed pairs are needed. A missing or non-int hash leaves
            // Hash at 0.
            if (!(raw is object[] a) || a.Length < 3) return null;
            if (!(a[0] is int f) || f < 1) return null;
            Snapshot s = new Snapshot { Format = f };
            if (a[1] is int h) s.Hash = h;
            // The remote hash covers ids and default texts. If any default differs, SameSchema is
            // false, and ValueOf then returns null for entries the remote did not list.
            s.SameSchema = s.Hash == LocalHash;
            if (a[2] is string[] ch)
                foreach (string pair in ch)
                {
                    if (string.IsNullOrEmpty(pair)) continue;
                    // The Id runs up to the first '=' after the tab, so a '=' inside the section
                    // name stays part of the Id. Pairs with no tab, a tab at index 0, or no '='
                    // after the tab are dropped.
                    int tab = pair.IndexOf('\t'), eq = tab < 0 ? -1 : pair.IndexOf('=', tab + 1);  //Id has a tab
                    if (tab > 0 && eq >= 0) s.Changed[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }
            // Shorter payloads still decode. Missing areas stay empty and missing errors stay 0.
            if (a.Length > 3 && a[3] is string[] off) s.DisabledAreas = off;
            if (a.Length > 4 && a[4] is int e) s.Errors = e;
            return s;
        }

        //An entry missing from the changed set is at its default, known only when the schema matches.
        public static string ValueOf(Snapshot s, LocalEntry le)
        {
            if (s == null || le == null) return null;
            if (s.Changed.TryGetValue(le.Id, out string v)) return v;
            return s.SameSchema ? le.DefaultText : null;   //absent from remote value = remote ran default
        }

        public static bool AreaOff(Snapshot s, string area)
        {
            if (s?.DisabledAreas == null) return false;
            foreach (string a in s.DisabledAreas)
                if (a == area) return true;
            return false;
        }

        sealed class Sys : ISystem
        {
            public string Area => SettingsShare.Area;
            public void Tick() => SettingsShare.Tick();
            public void FixedTick() { }                    //n/a
            public void LateTick() { }                     //n/a
        }
    }
}
