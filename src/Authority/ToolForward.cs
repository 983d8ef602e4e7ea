/*
 * Carries tool interactions that clients perform on master-simulated objects (upgrade-orb toggles,
 * revolver flick spins and star-wand casts) from client to master, which checks each against the
 * live object and the sender's authority before applying it. Clients pack a kind, a view id, an
 * epoch slot, two ints and one float with Send, and the master's OnMsg validates that shape and
 * dispatches by kind. Spins and casts are accepted from the current owner, or briefly from the
 * previous one, using history that OnOwnerChanged records. Contested orb toggles, the host's own
 * included, are queued and decided by sender timestamp in the master-only tick.
 */
using System.Collections.Generic;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Authority
{
    internal static class ToolForward
    {
        /// <summary>
        /// Area keys both the error reports sent to Safe and the Safe.IsDisabled check behind
        /// Ready.
        /// </summary>
        public const string Area = "tools.fwd";

        /// <summary>
        /// Message kinds, carried in the first int of each forwarded payload and switched on in
        /// OnMsg; any other value is counted as dropped.
        /// </summary>
        public const int KUpgradeToggle = 1;
        public const int KRevolverSpin = 2;
        public const int KWandCast = 3;

        /// <summary>
        /// Seconds that a wand swing recorded by NoteWandPeak stays valid for a forwarded cast.
        /// </summary>
        private const float WandPeakWindow = 1f;
        /// <summary>
        /// Seconds after an ownership change during which the previous owner's reports, quoting its
        /// old epoch, are still accepted.
        /// </summary>
        private const float GraceSeconds = 0.5f;
        /// <summary>
        /// A squared distance, so a presser who isn't holding the orb must stand within 6 units of
        /// it (6 × 6 = 36); comparing squares avoids a square root.
        /// </summary>
        private const float MaxUpgradeDistanceSqr = 36f;

        /// <summary>
        /// Per view id, the latest hand-off of a gun or tool: the previous owner, its epoch and
        /// when the change happened. Written by OnOwnerChanged, read by SenderMayReport and trimmed
        /// by Prune.
        /// </summary>
        private static readonly Dictionary<int, Hist> History = new Dictionary<int, Hist>();
        /// <summary>
        /// Per view id, the unscaled time of the latest wand swing; a successful cast removes the
        /// entry.
        /// </summary>
        private static readonly Dictionary<int, float> WandPeakAt = new Dictionary<int, float>();
        /// <summary>
        /// Reusable key buffer for Prune, because entries can't be removed from a dictionary while
        /// it is being enumerated.
        /// </summary>
        private static readonly List<int> TmpKeys = new List<int>();

        // Presses are timestamped on the sender's clock and the master resolves by that stamp, not
        // by arrival: a press that shows up here first doesn't automatically win.
        private sealed class PendingUpgrade
        {
            /// <summary>
            /// Unscaled time at which the set is resolved; it is fixed by the first press and later
            /// presses don't extend it.
            /// </summary>
            public float Deadline;
            public readonly List<Press> Presses = new List<Press>();
        }
        /// <summary>
        /// Orb view id to its open arbitration; an entry exists from the first contested press
        /// until ResolveUpgrades decides it.
        /// </summary>
        private static readonly Dictionary<int, PendingUpgrade> UpgradePending =
            new Dictionary<int, PendingUpgrade>();
        /// <summary>
        /// Reusable key buffer for ResolveUpgrades, for the same enumeration reason as TmpKeys.
        /// </summary>
        private static readonly List<int> DueKeys = new List<int>();

        // Kept short: the host runs its own presses through the same path.
        private const float UpgradeWindow = 0.25f;
        // Press stamps older than this are treated as this old.
        private const int MaxPressAgeMs = 1000;

        /// <summary>
        /// Running arrival counter stamped into each Press, so that presses with equal timestamps
        /// resolve in the order they were queued.
        /// </summary>
        private static int pressOrder;
        /// <summary>
        /// Set only while Decide calls ToggleItem, so that HostQueuesOwnPress declines to queue
        /// that call again as a fresh host press.
        /// </summary>
        private static bool arbiterCalling;
        public static bool ArbiterCalling { get { return arbiterCalling; } }
        /// <summary>
        /// False until Init has run and whenever the area is disabled; HostQueuesOwnPress and
        /// ToolItems.ServeReady both consult it.
        /// </summary>
        public static bool Ready { get { return inited && !Safe.IsDisabled(Area); } }
        /// <summary>
        /// Unscaled time before which Prune skips its scan.
        /// </summary>
        private static float nextPrune;

        private static bool inited;

        /// <summary>
        /// Sent counts client sends; Applied and Dropped count master-side outcomes, with every
        /// rejected or losing press counted once in Dropped.
        /// </summary>
        public static int Sent;
        public static int Applied;
        public static int Dropped;
        /// <summary>
        /// Runs when the room is left, when the master switches or when the session goes inactive;
        /// the counters reset too.
        /// </summary>
        private static void Clear()
        {
            History.Clear();
            WandPeakAt.Clear();
            UpgradePending.Clear();
            Dropped = Applied = Sent = 0;
        }

        private static void Verbose(string msg)
        {
            // The config entry is null-checked before it is read, so logging stays off if the
            // entry is missing.
            if (Cfg.Verbose != null && Cfg.Verbose.Value)
                Plugin.Log.LogInfo("[tools] " + msg);
        }

        /// <summary>Client to master; does nothing on the master, outside a room or without a session.</summary>
        public static void Send(int kind, int viewId, int epoch, int a, int b, float f)
        {
            // The master applies interactions itself, so only a client that is inside a room with
            // an active session sends.
            if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom || !Session.Active)
                return;
            // Payload layout is an int[5] of kind, view id, epoch slot, a and b, plus a float[1].
            // For an upgrade toggle the epoch slot carries the press timestamp, a holds the new
            // state as 0 or 1, and b holds the presser's player view id.
            Bus.ToMaster(Proto.EvTool, new object[] { new int[] { kind, viewId, epoch, a, b },
                                                            new float[] { f } });
            Sent++;
        }

        /// <summary>True on a client in an active session whose master serves tools.</summary>
        public static bool ClientForwardsTools()
        {
            return !PhotonNetwork.IsMasterClient && Session.Active
                && SpecialItems.FeatureLive(EligKind.Tool);
        }

        private static void OnMsg(int sender, object data)
        {
            // Only the master handles these messages, and one arriving from the master actor
            // itself is ignored.
            if (!PhotonNetwork.IsMasterClient || sender == Session.MasterActor)
                return;
            object[] top = data as object[];
            int[] h; float[] f;
            // The shape check mirrors Send: at least two slots, an int[] of five or more and a
            // float[] of one or more; anything else counts as dropped.
            if (top == null || top.Length < 2 || (h = top[0] as int[]) == null || h.Length < 5
                || (f = top[1] as float[]) == null || f.Length < 1)
            { Dropped++; return; }
            // A throwing handler is reported under Area instead of escaping to the message bus.
            try
            {
                switch (h[0])
                {
                    case KUpgradeToggle:
                        // Here h[2] is the sender's press timestamp, a nonzero h[3] means toggle
                        // on, and h[4] is the presser's player view id.
                        ApplyUpgradeToggle(sender, h[1], h[3] != 0, h[4], h[2]); break;
                    case KRevolverSpin:
                        // Spins and casts pass h[2] as the ownership epoch that SenderMayReport
                        // checks.
                        ApplyRevolverSpin(sender, h[1], h[2], f[0]); break;
                    case KWandCast:
                        ApplyWandCast(sender, h[1], h[2]); break;
                    default:
                        Dropped++; break;
                }
            }
            catch (System.Exception e) { Safe.Report(Area, e); }
        }

        private static void ApplyUpgradeToggle(int sender, int viewId, bool toggle, int playerViewId, int pressTs)
        {
            // This rejects missing views, objects that lack either ItemToggle or ItemUpgrade, and
            // toggles that are disabled.
            PhotonView pv = PhotonView.Find(viewId);
            ItemToggle it = pv ? pv.GetComponent<ItemToggle>() : null;
            if (!it || !pv.GetComponent<ItemUpgrade>() || it.disabled || !it.enabled)
            { Dropped++; return; }
            // A press that would leave the state unchanged is dropped, so a repeated forward of
            // the same press applies only once.
            if (it.toggleState == toggle)
            { Dropped++; return; }
            // Tie the claimed player to this sender's own avatar, and require it to hold the orb
            // or stand near it.
            PhotonView pp = PhotonView.Find(playerViewId);
            PlayerAvatar pa = pp ? pp.GetComponent<PlayerAvatar>() : null;
            if (!pa || pp.OwnerActorNr != sender)
            {
                Dropped++;
                if (Cfg.Verbose != null && Cfg.Verbose.Value)
                    Plugin.Log.LogInfo(string.Format("[tools] upgrade toggle from {0}: presser {1} is not theirs",
                        sender, playerViewId));
                return;
            }
            PhysGrabObject pgo = it.GetComponent<PhysGrabObject>();
            // The press is rejected only when the avatar is neither among the grabbers nor within
            // 6 units of the orb; a missing PhysGrabObject fails both tests, so it is always
            // rejected.
            if ((pgo == null || pa.physGrabber == null || !pgo.playerGrabbing.Contains(pa.physGrabber))
                && (pgo == null || (it.transform.position - pa.transform.position).sqrMagnitude > MaxUpgradeDistanceSqr))
            {
                Dropped++;
                if (Cfg.Verbose != null && Cfg.Verbose.Value)
                    Plugin.Log.LogInfo(string.Format("[tools] upgrade toggle from {0}: not holding {1}",
                        sender, pv.name));
                return;
            }
            // An uncontested press toggles at once, while a contested one goes to the resolver
            // carrying a bounded stamp.
            if (Contested(viewId, pgo))
            {
                // The sender's stamp, bounded by the host clock: a stamp from the future counts as
                // now, one older than MaxPressAgeMs counts as that old.
                int recv = PhotonNetwork.ServerTimestamp;
                int age = recv - pressTs;
                // With recv 5000: a stamp of 5200 gives age −200 and ts 5000; a stamp of 3000
                // gives age 2000 and ts 4000; a stamp of 4500 is kept as it is.
                int ts = age < 0 ? recv : (age > MaxPressAgeMs ? recv - MaxPressAgeMs : pressTs);
                QueuePress(viewId, sender, playerViewId, toggle, ts);
                return;
            }
            // The presser's player view id is passed along with the new state.
            it.ToggleItem(toggle, playerViewId);
            Applied++;
        }

        // Only an orb held by more than one player (or already under arbitration) risks a
        // contest. A single grab applies immediately.
        private static bool Contested(int viewId, PhysGrabObject pgo)
        {
            // An open arbitration keeps drawing later presses into its queue, even after the
            // second grabber has let go.
            return UpgradePending.ContainsKey(viewId)
                || (pgo != null && pgo.playerGrabbing.Count > 1);
        }

        /// <summary>Host's own press: routed through the resolver when someone else may press the
        /// same orb too, left to vanilla otherwise.</summary>
        public static bool HostQueuesOwnPress(ItemToggle t, bool toggle, int player)
        {
            // Returns false, leaving the press to the game, when the arbiter itself is toggling,
            // when the player id is -1, or when the feature isn't ready.
            if (arbiterCalling || player == -1 || !Ready)
                return false;
            try
            {
                // A missing view, an unassigned view (ID 0) or an unchanged state also falls
                // through to the game.
                if (!t.GetComponent<PhotonView>() || t.GetComponent<PhotonView>().ViewID == 0
                    || t.toggleState == toggle)
                    return false;
                if (!Contested(t.GetComponent<PhotonView>().ViewID,
                    t.GetComponent<PhysGrabObject>()))
                    return false;
                // The host's press is stamped with the current server time and filed under the
                // local actor number, so it competes with forwarded presses on equal terms;
                // returning true tells the caller the press was taken.
                QueuePress(t.GetComponent<PhotonView>().ViewID,
                    PhotonNetwork.LocalPlayer.ActorNumber, player, toggle,
                    PhotonNetwork.ServerTimestamp);
                return true;
            }
            catch (System.Exception e) { Safe.Report(Area, e); return false; }
        }

        // Several forward paths and the host's own press can land here in the same tick, so the
        // queue caps one press per sender and fixes the insertion order to arrival.
        private static void QueuePress(int viewId, int sender, int playerViewId, bool toggle, int ts)
        {
            PendingUpgrade p;
            // The first press opens the window, with its deadline set UpgradeWindow (0.25 s) after
            // that press arrives.
            if (!UpgradePending.TryGetValue(viewId, out p))
            {
                p = new PendingUpgrade { Deadline = Time.unscaledTime + UpgradeWindow };
                UpgradePending[viewId] = p;
            }
            // A second press from the same sender within one window is dropped, and the first
            // press is kept.
            for (int i = 0; i < p.Presses.Count; i++)
                if (p.Presses[i].Sender == sender)
                { Dropped++; return; }
            p.Presses.Add(new Press { Sender = sender, PlayerViewId = playerViewId, Ts = ts,
                Order = pressOrder++, Toggle = toggle });
        }

        // Master only, driven by the tick runner. Earliest of these decides; the rest are counted
        // as dropped.
        private static void ResolveUpgrades()
        {
            if (UpgradePending.Count == 0) return;
            float now = Time.unscaledTime;
            DueKeys.Clear();
            // Due keys are collected first, because the dictionary can't change while it is being
            // enumerated.
            foreach (KeyValuePair<int, PendingUpgrade> kv in UpgradePending)
                if (now >= kv.Value.Deadline) DueKeys.Add(kv.Key);
            for (int i = 0; i < DueKeys.Count; i++)
            {
                int view = DueKeys[i];
                PendingUpgrade p = UpgradePending[view];
                // The entry is removed before Decide runs, so an exception inside Decide is
                // reported once and the orb isn't retried on every tick.
                UpgradePending.Remove(view);
                try { Decide(view, p); }
                catch (System.Exception e) { Safe.Report(Area, e); }
            }
            DueKeys.Clear();
        }

        private static void Decide(int viewId, PendingUpgrade p)
        {
            if (p.Presses.Count == 0) return;
            // Earliest timestamp wins; ties fall back to arrival order.
            int best = 0;
            for (int i = 1; i < p.Presses.Count; i++)
            {
                // Stamps are compared by their difference, so the order still holds if the
                // millisecond server clock wraps between two stamps. Example: stamps 4800 (order
                // 7) and 4800 (order 5) tie and order 5 wins, while a stamp of 4700 would beat
                // both.
                int d = p.Presses[i].Ts - p.Presses[best].Ts;
                if (d < 0 || (d == 0 && p.Presses[i].Order < p.Presses[best].Order))
                    best = i;
            }
            Press w = p.Presses[best];
            PhotonView pv = PhotonView.Find(viewId);
            ItemToggle it = pv ? pv.GetComponent<ItemToggle>() : null;
            // These checks run again at decision time, because the orb may have been destroyed,
            // disabled or toggled while the window was open.
            if (!it || !pv.GetComponent<ItemUpgrade>() || it.disabled || !it.enabled
                || it.toggleState == w.Toggle)
            {
                Dropped += p.Presses.Count;    // orb gone or already toggled by something else
                if (Cfg.Verbose != null && Cfg.Verbose.Value)
                    Plugin.Log.LogInfo(string.Format("[tools] upgrade {0}: decision dropped (orb gone or already toggled)",
                        viewId));
                return;
            }
            // The finally block clears the flag even if ToggleItem throws.
            arbiterCalling = true;
            try { it.ToggleItem(w.Toggle, w.PlayerViewId); }
            finally { arbiterCalling = false; }
            Applied++;
            // Every press except the winner counts as dropped; for example, three presses give
            // Applied +1 and Dropped +2.
            Dropped += p.Presses.Count - 1;
            if (Cfg.Verbose != null && Cfg.Verbose.Value)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < p.Presses.Count; i++)
                {
                    Press x = p.Presses[i];
                    if (i > 0) sb.Append(", ");
                    // Each press is logged with its offset in milliseconds from the winner's
                    // stamp.
                    sb.Append("actor ").Append(x.Sender).Append(" ts ").Append(x.Ts)
                      .Append(" (").Append(x.Ts - w.Ts).Append(" ms)");
                }
                Plugin.Log.LogInfo(string.Format("[tools] upgrade {0}: actor {1} wins, {2} press(es): {3}",
                    pv.name, w.Sender, p.Presses.Count, sb));
            }
        }

        private static void ApplyRevolverSpin(int sender, int viewId, int epoch, float impulse)
        {
            PhotonView pv = PhotonView.Find(viewId);
            PhysGrabObject pgo = pv ? pv.GetComponent<PhysGrabObject>() : null;
            ItemGunRevolver g = pgo ? pgo.GetComponent<ItemGunRevolver>() : null;
            // Missing or dead revolvers and non-finite impulses are dropped before any ownership
            // check.
            if (!g || pgo.dead || !ToolGates.Finite(impulse))
            { Dropped++; return; }
            // The holder's report, or a brief window after a hand-off while the holder's last
            // one is still in flight.
            if (!SenderMayReport(sender, pgo, viewId, epoch))
            {
                Dropped++;
                if (Cfg.Verbose != null && Cfg.Verbose.Value)
                    Plugin.Log.LogInfo(string.Format("[tools] revolver spin from {0} for {1}: not the owner",
                        sender, pgo.name));
                return;
            }
            // A revolver that is equipped, or that has a running rattle-suppress timer, ignores
            // the spin.
            if (g.itemEquippable && g.itemEquippable.isEquipped) { Dropped++; return; }
            if (g.rattleSuppressTimer > 0f) { Dropped++; return; }
            // The impulse is clamped symmetrically to the revolver's own maximum, whatever that
            // maximum's sign: with spinSpeedMax 8, an impulse of 20 becomes 8 and −20 becomes −8.
            float max = Mathf.Abs(g.spinSpeedMax);
            g.FlickSpin(Mathf.Clamp(impulse, -max, max));
            Applied++;
        }

        // Records that the wand was seen swinging; a forwarded cast is accepted only shortly after.
        public static void NoteWandPeak(int viewId)
        {
            // This overwrites any earlier swing, so only the latest swing counts toward the
            // window.
            WandPeakAt[viewId] = Time.unscaledTime;
        }

        private static void ApplyWandCast(int sender, int viewId, int epoch)
        {
            PhotonView pv = PhotonView.Find(viewId);
            PhysGrabObject pgo = pv ? pv.GetComponent<PhysGrabObject>() : null;
            ValuableStarWand w = pgo ? pgo.GetComponent<ValuableStarWand>() : null;
            // An impact detector is required, because its cart and indestructible flags are
            // checked below.
            if (!w || pgo.dead || !pgo.impactDetector)
            { Dropped++; return; }
            // The holder's report, or a brief window after a hand-off while the holder's last
            // one is still in flight.
            if (!SenderMayReport(sender, pgo, viewId, epoch))
            {
                Dropped++;
                if (Cfg.Verbose != null && Cfg.Verbose.Value)
                    Plugin.Log.LogInfo(string.Format("[tools] wand cast from {0} for {1}: not the owner",
                        sender, pgo.name));
                return;
            }
            // A false canShoot means the wand is still cooling down.
            if (!w.canShoot) { Dropped++; if (Cfg.Verbose != null && Cfg.Verbose.Value) Plugin.Log.LogInfo(string.Format("[tools] wand cast from {0}: cooling down", sender)); return; }
            float at;
            // The cast needs a swing no more than WandPeakWindow seconds old; for example, a swing
            // at 10.2 s admits a cast until 11.2 s.
            if (!WandPeakAt.TryGetValue(viewId, out at) || Time.unscaledTime - at > WandPeakWindow)
            { Dropped++; if (Cfg.Verbose != null && Cfg.Verbose.Value) Plugin.Log.LogInfo(string.Format("[tools] wand cast from {0}: no swing seen in the stream", sender)); return; }
            if (pgo.impactDetector.inCart || pgo.impactDetector.isIndestructible)
            { Dropped++; return; }
            // Consuming the swing means that one swing admits at most one forwarded cast.
            WandPeakAt.Remove(viewId);
            w.CastSpell(true);
            // After the cast, the shot timer and both ready flags are reset, so the next cast
            // waits until canShoot is set again.
            w.shootTimer = 0f;
            w.readyToShoot = false;
            w.canShoot = false;
            Applied++;
        }

        // The sender's own report, or a brief window after a hand-off so a reading that
        // physically left the old holder a few ticks ago still lands.
        private static bool SenderMayReport(int sender, PhysGrabObject pgo, int viewId, int epoch)
        {
            // An object without an authority entry never passes.
            Entry e = Auth.Get(pgo);
            if (e == null) return false;
            // The current owner passes only with a matching epoch; an older epoch from the same
            // actor falls through to the history check.
            if (e.Owner == sender && e.Epoch == epoch) return true;
            Hist h;
            // Otherwise the sender must be the previous owner, quoting the epoch from before the
            // change, within GraceSeconds; for example, a change at 12.0 s accepts reports until
            // 12.5 s.
            return History.TryGetValue(viewId, out h)
                && h.PrevOwner == sender && h.PrevEpoch == epoch
                && Time.unscaledTime - h.ChangedAt <= GraceSeconds;
        }

        private static void OnOwnerChanged(Entry e, int oldOwner, int newOwner)
        {
            // Only the master keeps history, and only for Gun and Tool entries.
            if (e == null || !PhotonNetwork.IsMasterClient) return;
            if (e.Kind != EligKind.Gun && e.Kind != EligKind.Tool) return;
            // The previous epoch is taken as one below the current one, and only the latest change
            // for each view is kept.
            History[e.ViewId] = new Hist { PrevOwner = oldOwner, PrevEpoch = e.Epoch - 1,
                                           ChangedAt = Time.unscaledTime };
        }

        private static void Prune()
        {
            float now = Time.unscaledTime;
            // Prune scans at most once every 10 s and drops entries older than 5 s, well beyond
            // the 0.5 s grace period.
            if (History.Count == 0 || now < nextPrune) return;
            nextPrune = now + 10f;
            TmpKeys.Clear();
            foreach (KeyValuePair<int, Hist> kv in History)
                if (now - kv.Value.ChangedAt > 5f) TmpKeys.Add(kv.Key);
            for (int i = 0; i < TmpKeys.Count; i++) History.Remove(TmpKeys[i]);
            TmpKeys.Clear();
        }

        private struct Hist { public int PrevOwner; public int PrevEpoch; public float ChangedAt; }

        /// <summary>
        /// One queued press: Ts is the bounded server-time stamp, and Order is the arrival counter
        /// used to break ties.
        /// </summary>
        private struct Press
        {
            public int Sender; public int PlayerViewId; public int Ts; public int Order; public bool Toggle;
        }

        /// <summary>
        /// Only open arbitrations are discarded at level start; hand-off history, wand swings and
        /// counters stay.
        /// </summary>
        public static void OnLevelStart()
        {
            UpgradePending.Clear();
        }

        public static void Init()
        {
            // The guard keeps repeated calls from subscribing the handlers twice.
            if (inited) return;
            inited = true;
            Bus.On(Proto.EvTool, OnMsg);
            Auth.OwnerChanged += OnOwnerChanged;
            Session.RoomLeft += Clear;
            Session.MasterSwitched += Clear;
            // Only a change to inactive clears the state.
            Session.ActiveChanged += delegate (bool active) { if (!active) Clear(); };
            Runner.Register(new Sys());
        }

        private sealed class Sys : ISystem
        {
            public string Area { get { return ToolForward.Area; } }
            /// <summary>
            /// Resolving and pruning run only on the master, on the per-frame tick; FixedTick and
            /// LateTick do nothing.
            /// </summary>
            public void Tick() { if (PhotonNetwork.IsMasterClient) { ResolveUpgrades(); Prune(); } }
            public void FixedTick() { }
            public void LateTick() { }
        }
    }
}
