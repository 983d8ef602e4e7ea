/*
 * Counts, for each group of game object types, how many a client would get as instant with this
 * PC's settings, and shows the result as an overlay page and a log dump. A prefab scan gathers
 * valuables from the run's level presets and physical items from the item dictionary, and drops
 * duplicates by resource path. Pump then works through that queue across frames: it takes pool
 * hits first and, on the full path only, starts async loads, then classifies each prefab through
 * Eligibility. ScanLevelIfNew adds the door and prop types found in the generated level.
 * EvaluateAll turns each entry's kind into a status using authority blockers and config values,
 * and AppendPage and Dump tally and print those statuses. OnPageShown or Rescan starts a scan, and
 * Tick must run every frame to advance the loading and write the pending dump.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using NetworkSync.Authority;
using NetworkSync.Core;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Diag
{
    // Overlay page **coverage**: one row per game type (valuables / items /
    // weapons / carts / this level's doors & props) with how many of its
    // objects turn instant for the player with their settings right now
    // (ALL instant + PARTLY count as "works now"; "all on" adds the
    // NEED-a-setting ones). Separate axes, don't mix them up: PARTLY = ON with
    // a host-only state note (mine armed, orb active, drone on...) -- in
    // those states the host keeps the object; NEED = a setting you could turn
    // on gets it; VANILLA = no setting will.
    //
    // The prefab list comes from RunManager.levels' preset lists and
    // StatsManager.itemDictionary (+ the death-head template); prefabs are
    // taken from the game's pools or loaded asynchronously. Doors and props
    // are read off the current level.
    // Refreshed on page open and via the Insert key (re-scans, also to the
    // log).
    internal static class Coverage
    {
        public const string Area = "overlay.coverage";

        /// <summary>
        /// Fixed order of the table rows and of the per-group lists on the page and in the log. The
        /// ALL row is computed separately and adds every non-level group.
        /// </summary>
        private static readonly string[] GroupOrder =
        {
            "Valuables", "Items", "Weapons", "Carts", "Doors (level)", "Props (level)", "Other"
        };

        /// <summary>
        /// At most this many Resources.LoadAsync requests run at once. Queue items wait until one
        /// of them finishes.
        /// </summary>
        private const int MaxInFlight = 6;
        /// <summary>
        /// One budget per Pump, shared by finished loads and new queue items. For example, 4
        /// finished loads leave 8 queue items for this frame.
        /// </summary>
        private const int MaxClassifyPerTick = 12;   // sync classifies per frame; reads can hitch
        /// <summary>
        /// Delay before OnPageShown retries a scan that stopped because the game data was not
        /// loaded yet.
        /// </summary>
        private const float RetrySeconds = 10f;

        /// <summary>
        /// Idle means nothing has been scanned, or a rescan was asked for. Loading means Pump still
        /// has queued or in-flight work. Done is also set straight away when the game data is
        /// missing, with Problem holding the reason.
        /// </summary>
        private enum Scan { Idle, Loading, Done }

        /// <summary>
        /// One row per object type. Kind, Why, Sometimes and Cart are fixed when the object is
        /// classified. Status and Reason are recomputed by every EvaluateAll, so a settings change
        /// shows without a rescan.
        /// </summary>
        internal sealed class Entry
        {
            public string Name, Group;
            public EligKind Kind;
            public string Why, Sometimes;   // Why: hard verdict; Sometimes: host-only state
            public bool Cart;               // sits in a cart layout
            public CovStatus Status;
            public string Reason;
        }

        /// <summary>
        /// Tick only pumps while this is Loading, and only dumps once it is Done.
        /// </summary>
        private static Scan prefabScan = Scan.Idle;
        /// <summary>
        /// Entries from the prefab scan. StartPrefabScan clears it, and Pump and Add fill it.
        /// </summary>
        private static readonly List<Entry> Prefabs = new List<Entry>();
        /// <summary>
        /// Door and prop types of the current level. ScanLevelIfNew rebuilds it once for each
        /// LevelGenerator instance.
        /// </summary>
        private static readonly List<Entry> LevelObjs = new List<Entry>();
        // (name, group, resource path, request, fallback ref). Queued across
        // frames and capped in flight, so loading the prefabs does not stall
        // the main thread.
        private static readonly List<(string, string, string, AsyncOperation, PrefabRef)> Queue =
            new List<(string, string, string, AsyncOperation, PrefabRef)>();
        /// <summary>
        /// Same tuple as Queue, with Item4 set to the running request. Pump removes an entry once
        /// its request is done.
        /// </summary>
        private static readonly List<(string, string, string, AsyncOperation, PrefabRef)> InFlight =
            new List<(string, string, string, AsyncOperation, PrefabRef)>();
        /// <summary>
        /// Resource paths already queued in this scan. The preset lists are walked before the item
        /// dictionary, so a path found in both keeps the Valuables group.
        /// </summary>
        private static readonly HashSet<string> SeenKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Instance id of the LevelGenerator whose objects are in LevelObjs. int.MinValue means no
        /// level has been scanned, which forces the next scan.
        /// </summary>
        private static int levelScanned = int.MinValue;
        /// <summary>
        /// Level id of the last auto-dump. OnPageShown compares it with the current level so that
        /// each level is logged once.
        /// </summary>
        private static int dumpedLevel = int.MinValue;
        /// <summary>
        /// Compared with LevelId() so that a partial, pools-only scan is redone when the level
        /// changes.
        /// </summary>
        private static int scanLevel = int.MinValue;    // level the prefab scan ran for
        private static bool dumpPending;
        internal static bool Expanded;                  // Enter: full lists
        internal static string Problem;                 // shown on the page: why still scanning
        internal static bool Partial;                   // inside a level: pools only, needs a rescan outside
        internal static int NotLoaded;                  // Partial path: prefab not loaded by the game yet
        internal static int SkippedModded;              // pool entry from another mod's own folder
        /// <summary>
        /// Unscaled time before which a failed scan is not retried. It is set only when the game
        /// data is missing.
        /// </summary>
        private static float retryAt;
        private static bool loadedAny;                  // something was async-loaded -> unload when done
        /// <summary>
        /// Reused component buffer for HostOnlyHint, so that classifying each prefab does not
        /// allocate a new list.
        /// </summary>
        private static readonly List<MonoBehaviour> Scratch = new List<MonoBehaviour>(32);
        /// <summary>
        /// Prefabs followed by LevelObjs. EvaluateAll rebuilds it, and the counters and the page
        /// read it.
        /// </summary>
        private static readonly List<Entry> All = new List<Entry>();

        /// <summary>Page active: (re)scan.</summary>
        public static void OnPageShown()
        {
            // True when the preset lists can be read and prefabs may be loaded. False inside a
            // level or an arena, where the scan only uses the pools.
            var full = FullScanAllowed();
            // First opening, or straight after Rescan.
            if (prefabScan == Scan.Idle)
            {
                StartPrefabScan(full);
            }
            else if (prefabScan == Scan.Done)
            {
                // A finished inside-a-level scan (pools only) retries when the
                // FULL path opens.
                if (Problem != null)
                {
                    // RetrySeconds limits the rate.
                    if (Time.unscaledTime >= retryAt)
                    {
                        // Still retries with the current full/partial choice, so a missing-data
                        // problem found inside a level comes back as a partial scan.
                        StartPrefabScan(full);
                    }
                }
                else if (Partial && full)
                {
                    // A pools-only result is upgraded as soon as the page is opened where the full
                    // path is allowed.
                    StartPrefabScan(full: true);
                }
                else if (Partial && LevelId() != scanLevel)
                {
                    // a new level: rescan the pools.
                    StartPrefabScan(full: false);
                }
            }
            // The level object scan runs on every call, whatever state the prefab scan is in. It
            // returns early when this level was already scanned.
            ScanLevelIfNew();
            var lvl = LevelId();
            // Only marks the dump as pending here. Tick writes it once the prefab scan has reached
            // Done.
            if (dumpedLevel != lvl)
            {
                dumpPending = true;   // auto-dump of each new level, once it's done
            }
        }

        /// <summary>Insert (or the page opening): throw away and scan again.
        /// New unlocks show up, and the log gets the numbers.</summary>
        public static void Rescan()
        {
            // Going back to Idle makes the following OnPageShown call start a new scan, whatever
            // the old result was.
            prefabScan = Scan.Idle;   // pumps this frame if it's the full kind
            // Forces ScanLevelIfNew to read the current level again, so doors and props spawned
            // since the last scan are picked up.
            levelScanned = int.MinValue;
            Problem = null;
            // Clears the retry delay of a failed attempt.
            retryAt = 0f;
            OnPageShown();
            // Set after OnPageShown, because OnPageShown only marks a dump when the level differs
            // from dumpedLevel.
            dumpPending = true;       // the auto-dump already happened
        }

        /// <summary>Per frame: pump the prefab scan, and write the pending
        /// dump once the scan is done.</summary>
        public static void Tick()
        {
            // StartPrefabScan already ran one Pump, so this carries on with whatever is left.
            if (prefabScan == Scan.Loading)
            {
                Pump();
            }
            // A scan that stopped on missing game data is also Done, so the dump is written with
            // the Problem text in its header.
            if (dumpPending && prefabScan == Scan.Done)
            {
                dumpPending = false;
                // Recorded before Dump, so OnPageShown does not request the same level's dump
                // again.
                dumpedLevel = LevelId();
                Dump();
            }
        }

        /// <summary>
        /// True while queued or in-flight prefabs remain. The page uses it for its progress line.
        /// </summary>
        public static bool Loading
        {
            get { return prefabScan == Scan.Loading; }
        }

        /// <summary>
        /// Number of prefabs not yet classified: waiting ones plus ones still loading.
        /// </summary>
        public static int Pending
        {
            get { return Queue.Count + InFlight.Count; }
        }

        /// <summary>
        /// Uses the LevelGenerator's instance id as the level identity, so every new generator
        /// counts as a new level. With no generator it returns 0.
        /// </summary>
        private static int LevelId()
        {
            var lg = LevelGenerator.Instance;
            return lg ? lg.GetInstanceID() : 0;
        }

        /// <summary>The preset lists are only trustworthy when the run is not
        /// a level AND not an arena.</summary>
        private static bool FullScanAllowed()
        {
            var rm = RunManager.instance;
            // Without a run manager or a current level (for example while the game is still
            // starting), the full path is allowed.
            if (!rm || !rm.levelCurrent)
            {
                return true;
            }
            return !SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena();
        }

        // ---------------- prefabs (all valuables / items / guns) ---------------

        private static void StartPrefabScan(bool full)
        {
            // Wipes every result and counter of the previous scan before the new one starts.
            Prefabs.Clear();
            Queue.Clear();
            InFlight.Clear();
            SeenKeys.Clear();
            SkippedModded = 0;
            NotLoaded = 0;
            loadedAny = false;
            // Pool-only scans are marked Partial. In that mode Pump never starts a load.
            Partial = !full;
            // Recorded so that OnPageShown can tell when a partial scan belongs to an earlier
            // level.
            scanLevel = LevelId();
            Problem = null;
            var rm = RunManager.instance;
            var stats = StatsManager.instance;
            // Not set up yet (game still loading / no RunManager): an empty
            // list would read as "nothing exists".
            if (!rm || !stats || stats.itemDictionary == null || stats.itemDictionary.Count == 0)
            {
                Problem = "game data not loaded yet - retrying";
                retryAt = Time.unscaledTime + RetrySeconds;
                // Ends in Done rather than Idle. OnPageShown then retries through the Problem
                // branch once retryAt has passed.
                prefabScan = Scan.Done;
                return;
            }
            // 1) this game's preset lists first, so they win the attribution.
            if (rm.levels != null)
            {
                // Walks every level's valuable presets.
                foreach (var lv in rm.levels)
                {
                    if (!lv || lv.ValuablePresets == null)
                    {
                        continue;
                    }
                    foreach (var set in lv.ValuablePresets)
                    {
                        if (!set)
                        {
                            continue;
                        }
                        // Each preset holds seven size lists. All of them are queued the same way,
                        // with the group Valuables.
                        AddRefs(set.tiny);
                        AddRefs(set.small);
                        AddRefs(set.medium);
                        AddRefs(set.big);
                        AddRefs(set.wide);
                        AddRefs(set.tall);
                        AddRefs(set.veryTall);
                    }
                }
            }
            // 2) every physical item the game can spawn.
            foreach (var item in stats.itemDictionary.Values)
            {
                // Disabled items, non-physical items, and items without a valid prefab reference
                // are not counted.
                if (item && !item.disabled && item.physicalItem &&
                    item.prefab != null && item.prefab.IsValid())
                {
                    // Items keep their cleaned itemName. Valuables get their name later from the
                    // prefab name.
                    Enqueue(item.prefab, Overlay.Clean(item.itemName), ItemGroup(item.itemType));
                }
            }
            var lg = LevelGenerator.Instance;
            if (lg && lg.PlayerDeathHeadPrefab)
            {
                // Classified at once from the generator's own reference, without going through the
                // queue or the path deduplication.
                Add(lg.PlayerDeathHeadPrefab, "Death head", "Other");
            }
            // Set before the first Pump, because Pump switches to Done when both lists are already
            // empty.
            prefabScan = Scan.Loading;
            Pump();
        }

        /// <summary>
        /// Queues every valid reference of one preset list. A null list adds nothing.
        /// </summary>
        private static void AddRefs(List<PrefabRef> list)
        {
            if (list == null)
            {
                return;
            }
            foreach (var pr in list)
            {
                if (pr != null && pr.IsValid())
                {
                    // A null name makes Enqueue fall back to the reference's cleaned prefab name.
                    Enqueue(pr, null, "Valuables");
                }
            }
        }

        /// <summary>itemType grouping for the item dictionary (pool references
        /// have no type of their own; they're all valuables).</summary>
        private static string ItemGroup(SemiFunc.itemType t)
        {
            // Cart and pocket cart go to Carts. The combat item types go to Weapons. Every other
            // type, including ones added later, falls into Items.
            switch (t)
            {
                case SemiFunc.itemType.cart:
                case SemiFunc.itemType.pocket_cart:
                    return "Carts";
                case SemiFunc.itemType.grenade:
                case SemiFunc.itemType.melee:
                case SemiFunc.itemType.gun:
                case SemiFunc.itemType.mine:
                case (SemiFunc.itemType)15:
                    return "Weapons";
                default:
                    return "Items";
            }
        }

        private static void Enqueue(PrefabRef pr, string name, string group)
        {
            // The resource path is the deduplication key and also the key used for the pool
            // lookups in Pump.
            var key = pr.ResourcePath;
            // Empty paths are dropped. HashSet.Add returns false for a path seen before, so only
            // the first occurrence is queued.
            if (string.IsNullOrEmpty(key) || !SeenKeys.Add(key))
            {
                return;
            }
            // Item4 stays null until Pump starts a load. Item5 keeps the reference for its
            // resourcePath field.
            Queue.Add((name ?? CleanPrefabName(pr.PrefabName), group, key, null, pr));
        }

        /// <summary>Next frame's work, capped: queue batch, classify finished
        /// loads. Done on the last one.</summary>
        private static void Pump()
        {
            var rm = RunManager.instance;
            int budget = MaxClassifyPerTick;
            // Walks backwards so that RemoveAt does not shift entries the loop has not reached
            // yet.
            for (int i = InFlight.Count - 1; i >= 0; i--)
            {
                var f = InFlight[i];
                // Unfinished requests stay in the list and are checked again on the next frame.
                if (!f.Item4.isDone)
                {
                    continue;
                }
                InFlight.RemoveAt(i);
                // The asset comes only from a ResourceRequest. A missing or non-GameObject asset
                // leads to the failure entry below.
                var go = (f.Item4 as ResourceRequest)?.asset as GameObject;
                if (go)
                {
                    Add(go, f.Item1, f.Item2);
                }
                else
                {
                    // A failed load still gets a row with Kind None, so it counts as vanilla
                    // instead of vanishing from the totals.
                    Prefabs.Add(new Entry { Name = f.Item1, Group = f.Item2,
                        Kind = EligKind.None, Why = "prefab could not be loaded" });
                }
                // Each finished load uses budget. At most MaxInFlight can finish in one frame, so
                // at least 6 of the 12 are left for the queue.
                budget--;
            }
            // cheap loop: pool lookups first, then at most the capped async batch
            while (Queue.Count > 0 && InFlight.Count < MaxInFlight && budget-- > 0)
            {
                // Takes from the end, which makes the queue last-in-first-out and keeps each
                // removal cheap.
                var q = Queue[Queue.Count - 1];
                Queue.RemoveAt(Queue.Count - 1);
                GameObject obj = null;
                if (rm)
                {
                    // Looks in the singleplayer pool first. Its values are plain objects and are
                    // cast to GameObject.
                    if (rm.singleplayerPool.TryGetValue(q.Item3, out var o))
                    {
                        obj = o as GameObject;
                    }
                    // Falls back to the multiplayer pool's resource cache when the singleplayer
                    // pool gave nothing.
                    if (!obj && rm.multiplayerPool.ResourceCache.TryGetValue(q.Item3, out var m))
                    {
                        obj = m;
                    }
                }
                if (obj)
                {
                    Add(obj, q.Item1, q.Item2);
                }
                else if (q.Item3 != q.Item5.resourcePath)
                {
                    // pool entry lives in ANOTHER mod's own folder: not ours
                    // to coverage-check
                    SkippedModded++;
                }
                else if (Partial)
                {
                    // Partial scans never load. These objects are left out of the totals and only
                    // show in the page's note.
                    NotLoaded++;   // inside a level only pool objects are evaluated
                }
                else
                {
                    // The key and resourcePath are equal here, so the async load uses the same
                    // path as the pool lookup.
                    var req = Resources.LoadAsync<GameObject>(q.Item5.resourcePath);
                    if (req == null)
                    {
                        // Kind is left at its default here. Why carries the load failure text.
                        Prefabs.Add(new Entry { Name = q.Item1, Group = q.Item2,
                            Why = "prefab could not be loaded" });
                    }
                    else
                    {
                        // Remembered so that the finished scan releases what it loaded.
                        loadedAny = true;
                        InFlight.Add((q.Item1, q.Item2, q.Item3, req, q.Item5));   // pool key stays in [3]
                    }
                }
            }
            // This can already happen in the first Pump, when every prefab came from a pool or was
            // skipped.
            if (Queue.Count == 0 && InFlight.Count == 0)
            {
                prefabScan = Scan.Done;
                // one unload per finished scan, only if anything was loaded.
                if (loadedAny)
                {
                    loadedAny = false;
                    // Entries keep only strings and flags, never the GameObject. The prefabs
                    // loaded only for classification can therefore be released.
                    Resources.UnloadUnusedAssets();
                }
            }
        }

        /// <summary>
        /// Classifies one prefab and stores the result. The prefab's cleaned name is used when no
        /// name was given.
        /// </summary>
        private static void Add(GameObject go, string name, string group)
        {
            var e = new Entry { Name = name ?? CleanPrefabName(go.name), Group = group };
            e.Kind = ClassifyPrefab(go, out e.Why, out e.Sometimes, out e.Cart);
            Prefabs.Add(e);
        }

        // ---------------- this level's doors & props ---------------

        private static void ScanLevelIfNew()
        {
            var lg = LevelGenerator.Instance;
            // With no generated level, the list is emptied and the scanned id reset, so the next
            // generated level is read.
            if (!lg || !lg.Generated)
            {
                LevelObjs.Clear();
                levelScanned = int.MinValue;
                return;
            }
            int id = lg.GetInstanceID();
            // The level is scanned once per generator instance. Objects that spawn later in the
            // level appear only after Rescan.
            if (levelScanned == id)
            {
                return;
            }
            levelScanned = id;
            LevelObjs.Clear();
            // every door / prop in the level; deduped by name.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Unsorted search over every PhysGrabObject in the loaded scenes.
            foreach (var pgo in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
            {
                if (!pgo)
                {
                    continue;
                }
                var go = pgo.gameObject;
                // Anything with a hinge counts as a door, even when it also has one of the prop
                // components.
                bool isDoor = go.GetComponent<PhysGrabHinge>();
                // A prop has NotValuableObject but is not an item, a valuable or a cart. Those
                // types come from the prefab scan instead.
                bool isProp = !isDoor && go.GetComponent<NotValuableObject>() &&
                              !go.GetComponent<ItemAttributes>() &&
                              !go.GetComponent<ValuableObject>() &&
                              !go.GetComponent<PhysGrabCart>();
                if (!isDoor && !isProp) { continue; }
                // monster parts and player bodies / heads are not counted
                if (go.GetComponent<EnemyRigidbody>() || go.GetComponent<PlayerTumble>() || go.GetComponent<PlayerDeathHead>())
                {
                    continue;
                }
                var name = CleanPrefabName(go.name);
                // The d:/p: prefix keeps a door and a prop that share a cleaned name as two
                // separate rows.
                if (!seen.Add((isDoor ? "d:" : "p:") + name))
                {
                    continue;
                }
                var pv = go.GetComponent<PhotonView>();
                // A networked instance in multiplayer is judged live by Eligibility. Anything else
                // is classified like a prefab.
                bool live = SemiFunc.IsMultiplayer() && pv && pv.ViewID != 0;
                string why = null;
                // On the live path, why stays null unless the kind is None. Sometimes is always
                // null for level objects, so they can never come out as Partly.
                var k = live ? Eligibility.KindOf(pgo) : ClassifyPrefab(go, out why, out _, out _);
                if (live && k == EligKind.None)
                {
                    why = StripWhy(Eligibility.Why(pgo));
                }
                LevelObjs.Add(new Entry { Name = name, Group = isDoor ? "Doors (level)" : "Props (level)",
                    Kind = k, Why = why, Sometimes = null });
            }
        }

        /// <summary>
        /// Turns a verdict like "no (reason)" into just "reason". For example, "no (static)" has 11
        /// characters, and Substring(4, 6) gives "static". A null verdict becomes "?".
        /// </summary>
        private static string StripWhy(string s)
        {
            if (s == null) { return "?"; }
            return s.StartsWith("no (", StringComparison.Ordinal) && s.EndsWith(")", StringComparison.Ordinal)
                ? s.Substring(4, s.Length - 5)
                : s;
        }

        // ---------------- naming & classification ---------------

        /// <summary>Object name without clone / numbering suffixes and the
        /// "Valuable " prefix.</summary>
        internal static string CleanPrefabName(string n)
        {
            // Null or empty names show as "?".
            if (string.IsNullOrEmpty(n)) { return "?"; }
            n = n.Replace("(Clone)", "").Trim();
            // A trailing " (digits)" is removed. For example, "Valuable Vase (2)(Clone)" becomes
            // "Valuable Vase (2)", then "Valuable Vase", and after the prefix is dropped, "Vase".
            if (n.EndsWith(")", StringComparison.Ordinal))
            {
                int sp = n.LastIndexOf(" (", StringComparison.Ordinal);
                // sp > 0 keeps a name that begins with " (" intact. Note that "Foo ()" also loses
                // its empty brackets, because the digit loop never runs.
                if (sp > 0)
                {
                    bool digits = true;
                    for (int i = sp + 2; i < n.Length - 1; i++)
                    {
                        if (!char.IsDigit(n[i])) { digits = false; break; }
                    }
                    if (digits) { n = n.Substring(0, sp); }
                }
            }
            // 9 is the length of "Valuable ".
            if (n.StartsWith("Valuable ", StringComparison.Ordinal)) { n = n.Substring(9); }
            return Overlay.Clean(n);
        }

        /// <summary>Which kind a prefab gets: the verdict, plus the HOST-ONLY
        /// state note (the PARTLY axis) when there is one.</summary>
        public static EligKind ClassifyPrefab(GameObject go, out string why, out string sometimes, out bool cart)
        {
            sometimes = null;
            // The cart flag is computed before the null check. The go && guard keeps it false for
            // a missing prefab.
            cart = go && go.GetComponent<PhysGrabCart>();
            if (!go)
            {
                why = "missing prefab";
                return EligKind.None;
            }
            // Eligibility returns both the kind and a text verdict. The host-only note is taken
            // from that text.
            var k = Eligibility.Describe(go, out why);
            if (k != EligKind.None)
            {
                // Takes the bracketed tail of a verdict shaped like "A (host only B)". Here hostAt
                // = 1, and Substring(3, 15 - 1 - 3) gives "host only B".
                int hostAt = why.IndexOf(" (host only ", StringComparison.Ordinal);
                if (hostAt >= 0 && why.EndsWith(")", StringComparison.Ordinal))
                {
                    sometimes = why.Substring(hostAt + 2, why.Length - hostAt - 3);
                }
            }
            // the special kinds get a component-based host-only hint when the
            // verdict carried none.
            if (sometimes == null && k != EligKind.None &&
                k >= EligKind.Special && k <= EligKind.ActiveTrap)
            {
                sometimes = HostOnlyHint(go);
            }
            return k;
        }

        /// <summary>Why an object is served from the HOST in some states:
        /// component checks only (mine armed, orb active, drone on, walkie
        /// inside, valuable box extracting, a death head not active...), with
        /// one GetComponentsInChildren read per prefab; null when nothing
        /// specific is there.</summary>
        private static string HostOnlyHint(GameObject go)
        {
            // Includes inactive children, so components on disabled parts of a prefab are found
            // too.
            Scratch.Clear();
            go.GetComponentsInChildren(true, Scratch);
            string hint = null;
            // The first matching component wins, in GetComponentsInChildren order. Matching is
            // done on type name strings only.
            for (int i = 0; i < Scratch.Count && hint == null; i++)
            {
                var m = Scratch[i];
                if (!m) { continue; }
                var t = m.GetType().Name;
                if (t.StartsWith("ItemMine", StringComparison.Ordinal))
                {
                    hint = "host while armed";
                }
                else if (t.StartsWith("ItemOrb", StringComparison.Ordinal))
                {
                    hint = "host while active";
                }
                else if (t == "ItemTracker")
                {
                    hint = "host while switched on";
                }
                else if (t.StartsWith("ItemDrone", StringComparison.Ordinal))
                {
                    hint = "host while switched on";
                }
                else if (t == "ItemReviveItem")
                {
                    hint = "host while reviving";
                }
                else if (t == "ItemLadder")
                {
                    hint = "host while left as a bridge";
                }
                else if (t == "ItemWalkieTalkie")
                {
                    hint = "host while someone is inside";
                }
                else if (t == "ItemCartCannonMain")
                {
                    hint = "host while mounted in a cart";
                }
                else if (t == "ItemValuableBox")
                {
                    hint = "host while extracting";
                }
                else if (t == "PlayerDeathHead")
                {
                    hint = "host while not active";
                }
            }
            // Empties the shared buffer again, so it does not keep references to prefab
            // components.
            Scratch.Clear();
            return hint;
        }

        /// <summary>The real setting behind a status line, pointing at the
        /// right one for cart paths and special items.</summary>
        private static string Key(ConfigEntryBase e, string fallback)
        {
            // Takes the key of the config entry when it exists. The fallback text is used when the
            // entry or its definition is null.
            return e?.Definition?.Key ?? fallback;
        }

        private static string SettingOf(EligKind k, bool cart)
        {
            // For any cart, the cart setting is named first. Evaluate then appends the type
            // setting for carts whose kind is not Plain.
            if (cart) { return Key(Cfg.CartAuthority, "Cart Authority (Experimental)"); }
            switch (k)
            {
                case EligKind.Door: return Key(Cfg.InstantDoors, "Instant Doors");
                case EligKind.CargoSpecial:
                case EligKind.Special: return Key(Cfg.InstantSpecialItems, "Instant Special Items");
                case EligKind.Gun: return Key(Cfg.InstantGuns, "Instant Guns (Experimental)");
                case EligKind.Tool: return Key(Cfg.InstantTools, "Instant Tools & Weapons");
                case EligKind.Melee: return Key(Cfg.InstantMelee, "Instant Melee Weapons (Experimental)");
                case EligKind.Head: return Key(Cfg.InstantHeads, "Instant Death Heads");
                case EligKind.TrapValuable: return Key(Cfg.InstantTrapValuables, "Instant Trap Valuables");
                case EligKind.ActiveTrap: return Key(Cfg.InstantActiveTraps, "Instant Active Trap Valuables (Experimental)");
                // Plain, Cargo and any other kind not listed above map to the Hand Authority
                // setting.
                default: return Key(Cfg.HandAuthority, "Hand Authority");
            }
        }

        /// <summary>Why authority is off on this PC right now, or null.</summary>
        private static string AuthorityBlocked()
        {
            // Checked in order: a conflicting mod, then broken core authority, then areas disabled
            // after errors. The first match gives the reason.
            if (Conflicts.BlockAuthority)
            {
                return ("conflicting mod installed (" + (Conflicts.BlockedBy ?? "?")) + ")";
            }
            if (AuthorityCore.Broken)
            {
                return "hand authority broken on this PC (game update?)";
            }
            if (Safe.IsDisabled(Auth.Area) || Safe.IsDisabled(AuthorityCore.SysArea))
            {
                return "hand authority switched off after errors";
            }
            return null;
        }

        /// <summary>
        /// The order of the checks decides the status. None, loose cargo and blocked authority are
        /// always vanilla. After that come hand authority, the type setting, whether it can be
        /// served, and the host-only note.
        /// </summary>
        private static void Evaluate(Entry e, string blocked, bool handOn)
        {
            e.Reason = null;
            if (e.Kind == EligKind.None)
            {
                e.Status = CovStatus.Vanilla;
                e.Reason = e.Why;
                return;
            }
            // Cargo that is not a cart becomes vanilla here, before the blocked check.
            if (e.Kind == EligKind.Cargo && !e.Cart)
            {
                // free cargo alone serves nothing; it rides along with the
                // cart row, not as its own prefab
                e.Status = CovStatus.Vanilla;
                e.Reason = "cargo only (" + e.Why + "): instant only while it rides in a cart you push";
                return;
            }
            // A blocked authority makes every eligible entry vanilla, because no setting can
            // change that on this PC.
            if (blocked != null)
            {
                e.Status = CovStatus.Vanilla;
                e.Reason = blocked;
                return;
            }
            // For carts this starts as the cart setting, and a type setting may be appended below.
            var setting = SettingOf(e.Kind, e.Cart);
            bool on, servable;
            if (e.Cart)
            {
                // Cart entries need Cart Authority switched on and cart groups ready, with their
                // area not disabled.
                on = Cfg.CartAuthority != null && Cfg.CartAuthority.Value;
                servable = CartGroups.Ready && !Safe.IsDisabled(CartGroups.Area);
                // A cart whose kind is not Plain also needs the type's own gate. Both the on flag
                // and the servable flag are combined with it.
                if (e.Kind != EligKind.Plain)
                {
                    // a cargo cart instant depends on the type gate too
                    on &= SpecialItems.LocalOn(e.Kind);
                    servable &= SpecialItems.ServeReady(e.Kind);
                    setting += " + " + SettingOf(e.Kind, false);
                }
            }
            else if (e.Kind == EligKind.Plain)
            {
                // Plain, non-cart objects only depend on hand authority, which is checked next.
                on = true;
                servable = true;
            }
            else
            {
                on = SpecialItems.LocalOn(e.Kind);
                servable = SpecialItems.ServeReady(e.Kind);
            }
            // Missing hand authority is checked before the type setting, so its text always
            // appears in the reason. For example, a Gun gives "Hand Authority + Instant Guns
            // (Experimental)" (or the config keys).
            if (!handOn)
            {
                e.Status = CovStatus.NeedSetting;
                // For a plain object the setting already is Hand Authority, so it is not named
                // twice.
                e.Reason = e.Kind == EligKind.Plain && !e.Cart
                    ? setting
                    : (Key(Cfg.HandAuthority, "Hand Authority") + " + " + setting);
                return;
            }
            if (!on)
            {
                e.Status = CovStatus.NeedSetting;
                e.Reason = setting;
                return;
            }
            // This is vanilla rather than NeedSetting, because turning on more settings would not
            // help.
            if (!servable)
            {
                // the local setting is on, but it can't be served here
                e.Status = CovStatus.Vanilla;
                e.Reason = setting + " is on but unavailable here (patches missing or switched off after errors)";
                return;
            }
            if (e.Sometimes != null)
            {
                e.Status = CovStatus.Partly;
                e.Reason = e.Sometimes;
                return;
            }
            // Reached only when the object is eligible, not blocked, hand authority is on, its
            // setting is on and it can be served, with no host-only note.
            e.Status = CovStatus.Instant;
        }

        private static void EvaluateAll()
        {
            All.Clear();
            All.AddRange(Prefabs);
            All.AddRange(LevelObjs);
            var blocked = AuthorityBlocked();
            // Hosting in a room counts as hand authority, whatever the config value is.
            bool hand = (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) ||
                        (Cfg.HandAuthority != null && Cfg.HandAuthority.Value);
            foreach (var e in All)
            {
                Evaluate(e, blocked, hand);
            }
        }

        // ---------------- rendering ----------------

        private static bool IsLevelGroup(string g)
        {
            return g != null && g.EndsWith("(level)", StringComparison.Ordinal);
        }

        private static Counts CountGroup(string group)
        {
            var c = new Counts();
            foreach (var e in All)
            {
                // A null group means every group except the level ones. Otherwise only an exact
                // group match is counted.
                if ((group != null ? e.Group != group : IsLevelGroup(e.Group)))
                {
                    continue;   // "ALL" skips the level groups
                }
                c.Total++;
                switch (e.Status)
                {
                    case CovStatus.Instant: c.Instant++; break;
                    case CovStatus.Partly: c.Partly++; break;
                    case CovStatus.NeedSetting: c.Need++; break;
                    default: c.Vanilla++; break;
                }
            }
            return c;
        }

        private static string Pct(int n, int total)
        {
            // Rounds down. For example, 2 of 3 gives "66%". With a total of 0 it shows "-".
            return total > 0 ? (((int)Math.Floor(100.0 * n / total)).ToString() + "%") : "-";
        }

        public static void AppendPage(StringBuilder sb)
        {
            // Each call retries failed scans and picks up level changes, so the page stays current
            // while it is shown.
            OnPageShown();
            Overlay.Col(sb, "#8FD3FF", "Coverage").Append(" - what is instant for YOU with your current settings (a client holding it)\n");
            if (Problem != null)
            {
                Overlay.Col(sb, "#FFD24D", " " + Problem).Append('\n');
            }
            if (prefabScan == Scan.Loading)
            {
                Overlay.Col(sb, "#9A9A9A", " loading prefabs... " + Pending + " left").Append('\n');
            }
            if (Partial && NotLoaded > 0)
            {
                Overlay.Col(sb, "#FFD24D",
                    " inside a level only prefabs the game already loaded are checked (" +
                    NotLoaded + " left out) - open this page in the lobby / truck / shop for the full list").Append('\n');
            }
            if (SkippedModded > 0)
            {
                Overlay.Col(sb, "#9A9A9A", " " + SkippedModded + " modded prefab(s) not loaded by the game yet - not counted").Append('\n');
            }
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                Overlay.Col(sb, "#9A9A9A", " you host: everything is instant for you anyway; this is what a client with your settings gets").Append('\n');
            }
            AppendHostNote(sb);
            // Runs after the notes, with the current config values and blockers.
            EvaluateAll();
            if (All.Count == 0)
            {
                Overlay.Col(sb, "#9A9A9A", prefabScan == Scan.Loading ? " (scanning)" : " nothing found yet - open this page in a level or the lobby").Append('\n');
                return;
            }
            // group table
            sb.Append('\n');
            // The column widths of this header match the Pad widths used in AppendRow.
            Overlay.Col(sb, "#9A9A9A", " group          total  instant  partly  enable  vanilla   works now  all on").Append('\n');
            foreach (var g in GroupOrder)
            {
                AppendRow(sb, g, g);
            }
            AppendRow(sb, null, "ALL prefabs");
            Overlay.Col(sb, "#9A9A9A", " partly = instant except in some states (then the host keeps it); enable = instant with a setting turned on;").Append('\n');
            Overlay.Col(sb, "#9A9A9A", " works now = instant + partly; all on = with every setting turned on.").Append('\n');
            Overlay.Col(sb, "#9A9A9A", " ALL prefabs = every group except the (level) ones, which count the door / prop types in this level.").Append('\n');
            // the settings that still gate something: one line each.
            var need = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var e in All)
            {
                if (e.Status == CovStatus.NeedSetting)
                {
                    if (!need.TryGetValue(e.Reason, out var l)) { need[e.Reason] = l = new List<string>(); }
                    l.Add(e.Name);
                }
            }
            if (need.Count > 0)
            {
                sb.Append('\n');
                Overlay.Col(sb, "#8FD3FF", "Turn on to get more").Append('\n');
                foreach (var kv in need)
                {
                    sb.Append("  ");
                    Overlay.Col(sb, "#FFD24D", kv.Key).Append(": ").Append(kv.Value.Count).Append(" - ");
                    // The collapsed view shows the first 6 names. The expanded view passes
                    // int.MaxValue so every name is shown.
                    AppendNames(sb, kv.Value, Expanded ? int.MaxValue : 6);
                    sb.Append('\n');
                }
            }
            // These counts cover All, level groups included, unlike the ALL prefabs row.
            int vanillaN = 0, partlyN = 0;
            foreach (var e in All)
            {
                if (e.Status == CovStatus.Vanilla) { vanillaN++; }
                else if (e.Status == CovStatus.Partly) { partlyN++; }
            }
            sb.Append('\n');
            Overlay.Col(sb, "#8FD3FF", "Vanilla (" + vanillaN + ")").Append(' ');
            Overlay.Col(sb, "#9A9A9A", Expanded ? "Enter hides the lists" : "Enter shows the full lists").Append('\n');
            if (Expanded)
            {
                foreach (var g in GroupOrder)
                {
                    foreach (var e in All)
                    {
                        // Only groups in GroupOrder are listed, in that order.
                        if (e.Group == g && e.Status == CovStatus.Vanilla)
                        {
                            sb.Append("  ").Append(Overlay.Pad(Overlay.Clip(g, 13), 14))
                              .Append(Overlay.Pad(Overlay.Clip(e.Name, 26), 27));
                            Overlay.Col(sb, "#9A9A9A", Overlay.Clip(Overlay.Clean(e.Reason), 70)).Append('\n');
                        }
                    }
                }
                if (partlyN > 0)
                {
                    sb.Append('\n');
                    Overlay.Col(sb, "#8FD3FF", "Partly (" + partlyN + ")").Append('\n');
                    foreach (var g in GroupOrder)
                    {
                        foreach (var e in All)
                        {
                            if (e.Group == g && e.Status == CovStatus.Partly)
                            {
                                sb.Append("  ").Append(Overlay.Pad(Overlay.Clip(g, 13), 14))
                                  .Append(Overlay.Pad(Overlay.Clip(e.Name, 26), 27));
                                Overlay.Col(sb, "#9A9A9A", e.Reason).Append('\n');
                            }
                        }
                    }
                }
            }
            else
            {
                // The collapsed view tallies vanilla entries by reason, sorts by count from high
                // to low, and prints at most 8.
                var reasons = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var e in All)
                {
                    if (e.Status == CovStatus.Vanilla)
                    {
                        var r = e.Reason ?? "?";
                        reasons.TryGetValue(r, out int n);
                        reasons[r] = n + 1;
                    }
                }
                var list = new List<KeyValuePair<string, int>>(reasons);
                list.Sort((a, b) => b.Value.CompareTo(a.Value));
                for (int i = 0; i < list.Count && i < 8; i++)
                {
                    sb.Append("  ").Append(Overlay.Pad(list[i].Value.ToString(), 4));
                    Overlay.Col(sb, "#9A9A9A", Overlay.Clip(Overlay.Clean(list[i].Key), 90)).Append('\n');
                }
                if (list.Count > 8)
                {
                    Overlay.Col(sb, "#9A9A9A", "  +" + (list.Count - 8) + " more reasons").Append('\n');
                }
            }
            Overlay.Col(sb, "#9A9A9A", " Insert: scan again and write the full list to the log").Append('\n');
        }

        /// <summary>The "host can't serve" line: names the features the host
        /// has not switched on. Silent when no session is active, outside a
        /// room or when hosting.</summary>
        private static void AppendHostNote(StringBuilder sb)
        {
            // Only a client in an active session needs this, because the host serves what its own
            // settings allow.
            if (!Net.Session.Active || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // Host feature bitmask. A FeatNames entry whose bit is missing is named as a feature
            // the host cannot serve.
            int hostBits = SpecialItems.MasterBits();
            var need = new List<string>();
            foreach (var feat in Overlay.FeatNames)
            {
                if ((hostBits & feat.Item1) == 0) { need.Add(feat.Item2); }
            }
            // Carts are checked through their own flag, not through the bitmask.
            if (!CartGroups.HostCartsOn) { need.Add("carts"); }
            if (need.Count > 0)
            {
                Overlay.Col(sb, "#FFD24D", " note: the host can't serve " + string.Join(", ", need) +
                    " right now (errors or patches missing there)").Append('\n');
            }
        }

        private static void AppendRow(StringBuilder sb, string group, string label)
        {
            var c = CountGroup(group);
            // The ALL row is printed even when empty. An empty group row is left out.
            if (c.Total == 0 && group != null)
            {
                return;   // example: an empty level so far: no doors yet
            }
            bool bold = group == null;
            var name = Overlay.Pad(label, 15);
            sb.Append(' ');
            if (bold) { sb.Append("<b>").Append(name).Append("</b>"); } else { sb.Append(name); }
            sb.Append(Overlay.Pad(c.Total.ToString(), 7));
            Overlay.Col(sb, "#7CFC7C", Overlay.Pad(c.Instant.ToString(), 9));
            Overlay.Col(sb, c.Partly > 0 ? "#7CFC7C" : "#9A9A9A", Overlay.Pad(c.Partly.ToString(), 8));
            Overlay.Col(sb, c.Need > 0 ? "#FFD24D" : "#9A9A9A", Overlay.Pad(c.Need.ToString(), 8));
            Overlay.Col(sb, c.Vanilla > 0 ? "#FF6B6B" : "#9A9A9A", Overlay.Pad(c.Vanilla.ToString(), 10));
            // For example, with 10 total, 4 instant, 1 partly and 3 needing a setting, it shows
            // 50% works now and 80% all on.
            var works = Pct(c.Instant + c.Partly, c.Total);
            if (bold) { sb.Append("<b>"); }
            Overlay.Col(sb, "#7CFC7C", Overlay.Pad(works, 11));
            if (bold) { sb.Append("</b>"); }
            sb.Append(Pct(c.Instant + c.Partly + c.Need, c.Total)).Append('\n');
        }

        private static void AppendNames(StringBuilder sb, List<string> names, int max)
        {
            // With 9 names and a maximum of 6, it prints 6 names followed by " +3 more".
            int n = Math.Min(max, names.Count);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) { sb.Append(", "); }
                // Each name is clipped to 24 characters to keep the line short.
                sb.Append(Overlay.Clip(names[i], 24));
            }
            if (names.Count > n)
            {
                sb.Append(" +").Append(names.Count - n).Append(" more");
            }
        }

        /// <summary>Writes the counts of every group and each object that is
        /// not instant, with this PC's settings, to the log.</summary>
        private static void Dump()
        {
            // Evaluates again so the log matches the current settings, not the last page render.
            EvaluateAll();
            var sb = new StringBuilder(4096);
            sb.Append("[coverage] ").Append(All.Count).Append(" object types, with this PC's settings");
            if (Problem != null)
            {
                sb.Append(" - ").Append(Problem);
            }
            if (Partial)
            {
                sb.Append(" - PARTIAL (inside a level: only prefabs already loaded, ")
                  .Append(NotLoaded).Append(" left out; open the page in the lobby / truck / shop for the full list)");
            }
            sb.Append('\n');
            foreach (var g in GroupOrder)
            {
                DumpRow(sb, g, g);
            }
            DumpRow(sb, null, "ALL prefabs (without the level groups)");
            // Lists NeedSetting, then Partly, then Vanilla. Instant entries only appear in the
            // counts.
            foreach (var wanted in new[] { CovStatus.NeedSetting, CovStatus.Partly, CovStatus.Vanilla })
            {
                foreach (var g in GroupOrder)
                {
                    foreach (var e in All)
                    {
                        if (e.Group == g && e.Status == wanted)
                        {
                            sb.Append("[coverage]   ")
                              .Append(wanted == CovStatus.NeedSetting ? "enable " :
                                      wanted == CovStatus.Partly ? "partly " : "vanilla")
                              .Append(" | ").Append(g).Append(" | ").Append(e.Name)
                              .Append(" | ").Append(e.Reason).Append('\n');
                        }
                    }
                }
            }
            // The trailing newline is trimmed, and the whole report goes out as one log entry.
            Plugin.Log.LogInfo(sb.ToString().TrimEnd('\n'));
        }

        /// <summary>
        /// Same counting rules as AppendRow, written in sentence form for the log.
        /// </summary>
        private static void DumpRow(StringBuilder sb, string group, string label)
        {
            var c = CountGroup(group);
            if (c.Total == 0 && group != null)
            {
                return;
            }
            sb.Append("[coverage] ").Append(label).Append(": ")
              .Append(c.Total).Append(" total, instant ").Append(c.Instant)
              .Append(", partly ").Append(c.Partly)
              .Append(", needs a setting ").Append(c.Need)
              .Append(", vanilla ").Append(c.Vanilla)
              .Append(" -> works now ").Append(Pct(c.Instant + c.Partly, c.Total))
              .Append(", all settings on ").Append(Pct(c.Instant + c.Partly + c.Need, c.Total))
              .Append('\n');
        }

        /// <summary>
        /// Tallies for one group. A fresh copy is built on every CountGroup call.
        /// </summary>
        private struct Counts
        {
            public int Total, Instant, Partly, Need, Vanilla;
        }
    }
}
