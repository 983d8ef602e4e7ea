using HarmonyLib;
using Photon.Pun;
using NetworkSync.Core;
using NetworkSync.Diag;
using NetworkSync.Net;
using NetworkSync.Authority;
using NetworkSync.Prediction;

namespace NetworkSync
{
    /// <summary>
    /// The normal hook. TryLate covers a PhotonHandler that woke before this patch was applied.
    /// </summary>
    [HarmonyPatch(typeof(PhotonHandler), "Awake")]
    internal static class Bootstrap
    {
        public enum BootState
        {
            NotStarted,
            Hooked,
            HookedLate,
            Failed
        }

        /// <summary>True when a PhotonHandler already existed while the plugin loaded.</summary>
        internal static bool HandlerExistedAtLoad;

        public static bool PhotonReady { get; private set; }
        /// <summary>
        /// Hooked, HookedLate and Failed are final, because Run and TryLate both return early once
        /// any of them is reached.
        /// </summary>
        public static BootState State { get; private set; } = BootState.NotStarted;

        /// <summary>How many times hooking has been attempted (up to MaxAttempts before giving up).</summary>
        public static int Attempts { get; private set; }

        /// <summary>Last attempt failure, if any.</summary>
        public static string LastError { get; private set; }

        /// <summary>Unity time of the current state change (negative = never changed).</summary>
        public static float StateSince { get; private set; } = -1f;

        /// <summary>
        /// Human-readable boot status for the overlay: "hooked", "hooked late", "not hooked yet (N tries...)",
        /// or "FAILED ..." with the last error. Lets a user see why networking is not kicking in.
        /// </summary>
        public static string StatusText
        {
            get
            {
                // Failed shows no time; the other states show one once they have changed.
                string at = StateSince >= 0f ? string.Format(" at {0:0.0}s", StateSince) : "";
                switch (State)
                {
                    case BootState.Hooked: return "hooked" + at;
                    case BootState.HookedLate: return "hooked late (Photon was started early by another mod)" + at;
                    case BootState.Failed:
                        return string.Format("FAILED after {0} tries: {1}", Attempts, LastError ?? "?");
                    default:
                        if (Attempts <= 0) return "not started (waiting for Photon)";
                        return string.Format("not hooked yet ({0} tries, last error: {1})",
                            Attempts, LastError ?? "?");
                }
            }
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            Run(false);
        }

        /// <summary>If a plugin that loads ahead of us already started Photon, the Awake hook never fires.
        /// This is called from the FixedUpdate and LateUpdate hooks until the hook is in, at most once
        /// every LateRetrySeconds.</summary>
        internal static void TryLate()
        {
            if (PhotonReady || State == BootState.Failed) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // nextLateTry starts at 0, so the first late check runs at once. After that there is
            // one try per 2 s: a try at 10.0 s blocks further tries until 12.0 s.
            if (now < nextLateTry) return;
            nextLateTry = now + LateRetrySeconds;
            Run(true);
        }

        // throttle for the late re-check (see TryLate)
        private static float nextLateTry;
        private const float LateRetrySeconds = 2f;

        private const int MaxAttempts = 4;

        private static void Run(bool late)
        {
            // Stops a further PhotonHandler's Awake from re-running the setup once it is hooked or
            // failed.
            if (PhotonReady || State == BootState.Failed) return;
            // Awake and late tries share this count. With late tries alone, the fourth try gives
            // up, about 6 s after the first.
            Attempts++;
            try
            {
                // A retry reruns every Init from the top, including those that already succeeded,
                // so each one must cope with being called again.
                Conflicts.Check();
                Overlay.Init();
                Session.Init();
                Bus.Init();
                AuthorityCore.Init();
                CartGroups.Init();
                ImpactForward.Init();
                HingeForward.Init();
                GunShots.Init();
                ToolForward.Init();
                InstantInventory.Init();
                TumblePrediction.Init();
                // Set only after all Init calls return, and before the event, so PhotonReady
                // handlers already read true.
                PhotonReady = true;
                SetState(late ? BootState.HookedLate : BootState.Hooked);
                // A throwing handler lands in the catch below with PhotonReady already true, so no
                // retry follows and the state does not become Failed.
                Runner.RaisePhotonReady();
                Plugin.Log.LogInfo(late
                    ? "Photon ready - NetworkSync networking hooked (late: Photon was already started by another mod while it loaded)."
                    : "Photon ready - NetworkSync networking hooked.");
            }
            catch (System.Exception e)
            {
                LastError = e.GetType().Name + ": " + e.Message;
                Safe.Report("bootstrap", e);
                if (!PhotonReady && Attempts >= MaxAttempts)
                {
                    SetState(BootState.Failed);
                    Plugin.Log.LogError(string.Format(
                        "NetworkSync could not hook into Photon after {0} tries - it stays inactive (vanilla game). Last error: {1}",
                        Attempts, LastError));
                }
            }
        }

        private static void SetState(BootState s)
        {
            State = s;
            StateSince = UnityEngine.Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// One main-thread heartbeat for every registered system: FixedTick after PhotonHandler.FixedUpdate,
    /// Tick before and LateTick after PhotonHandler.LateUpdate, each at most once per step.
    /// </summary>
    [HarmonyPatch]
    internal static class Runner
    {
        /// <summary>
        /// Starting at -1 lets the very first frame and physics step run.
        /// </summary>
        private static int lastFrame = -1;
        private static int lastLateFrame = -1;
        private static float lastFixed = -1f;

        /// <summary>
        /// Raised once Photon is hooked (at Awake or late). Ordering among several subscribers is unspecified.
        /// </summary>
        public static event System.Action PhotonReady;

        internal static void RaisePhotonReady()
        {
            PhotonReady?.Invoke();
        }

        /// <summary>
        /// Systems tick in registration order.
        /// </summary>
        private static readonly System.Collections.Generic.List<ISystem> Systems = new System.Collections.Generic.List<ISystem>();

        public static void Register(ISystem s)
        {
            // Null and duplicate registrations are ignored, so a system never ticks twice in one
            // step.
            if (s != null && !Systems.Contains(s)) Systems.Add(s);
        }

        [HarmonyPatch(typeof(PhotonHandler), "FixedUpdate")]
        [HarmonyPostfix]
        private static void FixedPost()
        {
            // Runs before the loop, so systems registered by a successful late Init tick in the
            // same step.
            if (!Bootstrap.PhotonReady) Bootstrap.TryLate();            // late hook if Photon was already running when we loaded
            float ft = UnityEngine.Time.fixedTime;
            // fixedTime stays the same for repeated calls within one physics step, so a second
            // postfix call is skipped.
            if (ft == lastFixed) return;
            lastFixed = ft;
            for (int i = 0; i < Systems.Count; i++)
            {
                ISystem s = Systems[i];
                Safe.Run(s.Area, s.FixedTick);
            }
        }

        [HarmonyPatch(typeof(PhotonHandler), "LateUpdate")]
        [HarmonyPrefix]
        private static void LatePre()
        {
            if (!Bootstrap.PhotonReady) Bootstrap.TryLate();            // late hook if Photon was already running when we loaded
            if (UnityEngine.Time.frameCount == lastFrame) return;      // once per frame, however many handlers run
            lastFrame = UnityEngine.Time.frameCount;
            for (int i = 0; i < Systems.Count; i++)
            {
                ISystem s = Systems[i];
                Safe.Run(s.Area, s.Tick);
            }
        }

        [HarmonyPatch(typeof(PhotonHandler), "LateUpdate")]
        [HarmonyPostfix]
        private static void LatePost()
        {
            // Kept apart from lastFrame so the prefix and the postfix each run once per frame.
            // TryLate is not needed here because LatePre already ran it this frame.
            if (UnityEngine.Time.frameCount == lastLateFrame) return;
            lastLateFrame = UnityEngine.Time.frameCount;
            for (int i = 0; i < Systems.Count; i++)
            {
                ISystem s = Systems[i];
                Safe.Run(s.Area, s.LateTick);
            }
        }
    }
}
