using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Core;
using NetworkSync.Net;

namespace NetworkSync.Authority
{
    // Contact authority: an object I throw or shove claims the handle it hits.
    //   client - an object I hold (or let go of within ThrowWindow) hits a host-owned handle:
    //            file a contact claim with the host.
    //   host   - my object or my own body hits a client-owned handle: reclaim it, unless
    //            its owner is holding it or only just got it.
    // Only plain objects and doors. Never carts, nor anything riding in one.
    internal static class ContactClaims
    {
        public const string Area = "auth.contact";
        private const float ThrowWindow = 2.5f;  // your let-go stays the source this long
        private const float MinRelSpeedSqr = 0.09f; // [0.3 m/s]^2: a nudge isn't a throw
        private const float TargetRetry = 1f;       // per object
        private const float BackToHostRetry = 1.2f; // per object: host reclaims steal it right back
        private const float HostMinClientTime = 1f; // one carry dance per steal-back, not per fight
        private const int MaxPerSecond = 6;         // contact handles I take per second
        private const int MaxQueued = 16;
        private const float HostTouchHold = 0.5f;   // the host pushing it refuses contact claims this long
        private const float DeniedRetry = 3f;       // a refusal gets a real pause
        private static float budgetReset;

        // counters for telemetry, reset with the session state
        public static int Claims;
        public static int HostReclaims;
        public static int Refused;

        private static bool On
        {
            // While the setting is not yet bound (null), contact authority counts as off.
            get { return Cfg.ContactAuthority != null && Cfg.ContactAuthority.Value && !Safe.IsDisabled(Area); }
        }

        // a fresh grab: the source window stays open while the hold lasts
        internal static void OnLocalGrab(Entry e)
        {
            e.ContactClaimed = false;
            // -100 lies far outside ThrowWindow, so during the hold only grabbedLocal makes this
            // object a source.
            e.LocalLetGoAt = -100f;
            // float.MaxValue marks a hold. Process compares against it exactly and, once the local
            // grabber holds nothing, turns it into now + ThrowWindow.
            sourceUntil = float.MaxValue;
        }

        // after a let-go the object stays the source for ThrowWindow seconds
        internal static void OnLocalLetGo(Entry e)
        {
            float now = Time.unscaledTime;
            e.LocalLetGoAt = now;
            sourceUntil = now + ThrowWindow;
        }

        // WHY the host refuses a contact claim - for the refusal log. null = it grants.
        internal static string HostRefusal(Entry e)
        {
            PhysGrabObject pgo = e.Pgo;
            if (pgo == null) return "gone";
            if (pgo.isCart) return "contact: carts are only claimed by pushing them";
            if (e.Kind != EligKind.Plain && e.Kind != EligKind.Door)
                return "contact: plain objects and doors only";
            var det = pgo.impactDetector;
            if (det && det.inCart) return "contact: rides in a cart";
            // Example: the host pushed it at 10.0, so client claims are refused until 10.5.
            if (Time.unscaledTime - e.HostTouchAt < HostTouchHold)
                return "contact: the host is pushing it";
            return null;
        }

        // collision callback; the cheap filters come first
        internal static void OnCollision(PhysGrabObjectImpactDetector d, Collision c)
        {
            // outside the source window nothing of mine can be the thrower
            if (Time.unscaledTime > sourceUntil) return;
            if (c == null || !On || !Auth.Enabled || AuthorityCore.Broken) return;
            Rigidbody other = c.rigidbody;
            // ReferenceEquals skips Unity's destroyed-object check. That check comes later as
            // !other, after the cheap filters.
            if (ReferenceEquals(other, null) || ReferenceEquals(d, null)) return;
            PhysGrabObject mine = d.physGrabObject;
            if (ReferenceEquals(mine, null)) return;
            Entry mineEntry = AuthorityCore.Find(mine);
            if (mineEntry == null) return;

            bool hosting = PhotonNetwork.IsMasterClient;
            int local = Session.LocalActor;
            // The ternary binds loosest, so ContactClaimed only gates clients. There, a handle
            // that came by a contact claim cannot pass contact on until it is grabbed locally or
            // leaves me.
            if (hosting ? mineEntry.Owner != local : (!mineEntry.PendingLocal && mineEntry.Owner != local) || mineEntry.ContactClaimed)
                return;

            float now = Time.unscaledTime;
            // who is the source? Me only if I still hold it or let go very recently
            bool source = mine.grabbedLocal || (now - mineEntry.LocalLetGoAt) <= ThrowWindow;
            if (!source) return;
            if (c.relativeVelocity.sqrMagnitude < MinRelSpeedSqr) return;

            // resolve the other side
            if (!other) return;
            PhysGrabObject rp = other.GetComponent<PhysGrabObject>();
            if (!rp || rp == mine) return;
            if (rp.isCart || rp.isPlayer || rp.isEnemy || rp.dead) return;
            if (rp.playerGrabbing.Count > 0) return; // grabbed
            var rdet = rp.impactDetector;
            if (rdet && rdet.inCart) return;
            EligKind rk = Eligibility.KindOf(rp);
            if (rk != EligKind.Plain && rk != EligKind.Door) return;

            Entry e = AuthorityCore.Register(rp);
            if (e == null) return;
            int hostActor = Session.MasterActor;
            if (hosting)
            {
                // the host touched it: clients' contact claims wait HostTouchHold
                e.HostTouchAt = now;
                // HostTouchAt is stamped before these returns. Even a throttled hit, or one on a
                // host-owned handle, opens the refusal window.
                if (now < e.ContactRetryAt || queue.Contains(e) || queue.Count >= MaxQueued) return;
                if (e.Owner == hostActor) return; // the host already has the authority
                if (AuthorityCore.ActorHolds(rp, e.Owner)) return; // someone else's temp grab
                // HostOwnerSince is stamped when a client gains the handle. If it was handed over
                // at 5.0, a host hit before 6.0 leaves it with that client.
                if (now - e.HostOwnerSince < HostMinClientTime) return; // just got it back
            }
            else
            {
                if (now < e.ContactRetryAt || queue.Contains(e) || queue.Count >= MaxQueued) return;
                // Clients only claim from the host. A handle owned by another client, or already
                // pending for me, is left alone.
                if (e.Owner != hostActor || e.PendingLocal) return;
            }

            // The cooldown starts at queueing, so a handle skipped or refused in Process still
            // waits TargetRetry before it can queue again.
            e.ContactRetryAt = now + TargetRetry;
            queue.Add(e);
        }

        // Host's own body hit a client-owned handle: queue a host reclaim.
        internal static void HostBodyPush(PhysGrabObject pgo)
        {
            if (!PhotonNetwork.IsMasterClient || !Auth.Enabled || AuthorityCore.Broken || pgo == null) return;
            Entry e = AuthorityCore.Register(pgo);
            if (e == null) return;
            float now = Time.unscaledTime;
            // stamped even when off
            e.HostTouchAt = now;
            if (!On) return;
            int hostActor = Session.MasterActor;
            if (e.Owner == hostActor) return; // the host already has the authority
            if (now < e.ContactRetryAt || queue.Contains(e) || queue.Count >= MaxQueued) return;
            if (AuthorityCore.ActorHolds(pgo, e.Owner)) return; // someone else's temp grab: protection
            if (now - e.HostOwnerSince < HostMinClientTime) return;
            e.ContactRetryAt = now + TargetRetry;
            queue.Add(e);
        }

        private static readonly List<Entry> queue = new List<Entry>(MaxQueued);
        // claims filed but not yet landed
        private static readonly List<Entry> watch = new List<Entry>();
        private static int budget = MaxPerSecond;
        private static float sourceUntil = -100f; // contacts after this time have no local source

        private static void Process()
        {
            // a hold keeps the source window open; once the local grabber lets go, it closes
            // ThrowWindow later
            if (sourceUntil == float.MaxValue)
            {
                PhysGrabber g = PhysGrabber.instance;
                if (!g || !g.grabbed) sourceUntil = Time.unscaledTime + ThrowWindow;
            }
            if (watch.Count > 0) WatchTick();
            if (queue.Count == 0) return;

            float now = Time.unscaledTime;
            // Up to MaxPerSecond handles per one-second window; unused budget is not carried over.
            if (now >= budgetReset) { budgetReset = now + 1f; budget = MaxPerSecond; }
            // While contact authority is off, queued work is dropped, not held.
            if (!On || !Auth.Enabled || AuthorityCore.Broken) { queue.Clear(); return; }

            bool hosting = PhotonNetwork.IsMasterClient;
            int hostActor = Session.MasterActor;
            for (int i = 0; i < queue.Count; i++)
            {
                Entry e = queue[i];
                PhysGrabObject pgo = e.Pgo;
                if (!e.Tracked || pgo == null || pgo.playerGrabbing.Count > 0) continue;
                // Over-budget entries count as refused and are dropped at the end of this pass.
                if (budget <= 0) { Refused++; continue; }
                try
                {
                    if (hosting)
                    {
                        // Ownership may have moved between the collision and this fixed tick, so
                        // it is checked again.
                        if (e.Owner == hostActor || AuthorityCore.ActorHolds(pgo, e.Owner)) continue;
                        budget--;
                        AuthorityCore.HostReclaim(e, "host contact");
                        HostReclaims++;
                    }
                    else
                    {
                        if (e.Owner != hostActor || e.PendingLocal) continue;
                        budget--;
                        if (AuthorityCore.RequestContactClaim(e))
                        {
                            // The flag stays set until WatchTick, OnOwnerChanged or a local grab
                            // clears it.
                            e.ContactClaimed = true;
                            if (!watch.Contains(e)) watch.Add(e);
                            Claims++;
                            if (Cfg.Verbose.Value)
                                Plugin.Log.LogInfo("[auth] contact claim " + pgo.name + " (" + e.ViewId + ")");
                        }
                        else Refused++;
                    }
                }
                catch (System.Exception ex) { Safe.Report(Area, ex); }
            }
            // Everything is dropped each pass. A skipped handle returns only through a new
            // collision after its ContactRetryAt.
            queue.Clear();
        }

        // Watch a filed claim until the switch lands or fails.
        private static void WatchTick()
        {
            float now = Time.unscaledTime;
            int local = Session.LocalActor;
            // Walks backwards so RemoveAt leaves the unvisited indices valid.
            for (int i = watch.Count - 1; i >= 0; i--)
            {
                Entry e = watch[i];
                // PendingLocal ending means the switch landed or failed; the owner tells which.
                if (!e.Tracked || e.Pgo == null || !e.PendingLocal)
                {
                    watch.RemoveAt(i);
                    // it did not arrive at me: allow a new claim only after a real pause
                    if (e.Tracked && e.Owner != local)
                    {
                        e.ContactClaimed = false;
                        // Max keeps any longer cooldown already set. A refusal seen at 20.0 blocks
                        // new claims until at least 23.0.
                        e.ContactRetryAt = Mathf.Max(e.ContactRetryAt, now + DeniedRetry);
                    }
                }
            }
        }

        private static void OnOwnerChanged(Entry e, int oldOwner, int newOwner)
        {
            if (e == null) return;
            float now = Time.unscaledTime;
            int hostActor = Session.MasterActor;
            if (PhotonNetwork.IsMasterClient)
            {
                // Only hand-overs to clients are timed; HostMinClientTime is measured from here.
                if (newOwner != hostActor) e.HostOwnerSince = now;
                return;
            }
            // client: arriving at me means the claim worked; arriving at the host means a
            // host reclaim stole it back - try another contact claim, once, per cooldown
            if (newOwner != Session.LocalActor) e.ContactClaimed = false;
            // Only a move from someone else to the host counts as a steal-back. A steal-back at
            // 7.0 holds new claims until at least 8.2.
            if (newOwner == hostActor && oldOwner != hostActor)
                e.ContactRetryAt = Mathf.Max(e.ContactRetryAt, now + BackToHostRetry);
        }

        private static void Clear()
        {
            // sourceUntil drops below any session time, so OnCollision returns at its first check.
            queue.Clear(); watch.Clear(); sourceUntil = -100f;
            Claims = HostReclaims = Refused = 0;
        }

        // own reset points
        private static bool inited;
        public static void Init()
        {
            // Handlers are subscribed once, however often Init runs.
            if (inited) return;
            inited = true;
            Auth.OwnerChanged += OnOwnerChanged;
            Session.RoomLeft += Clear;
            Session.MasterSwitched += Clear;
            Session.ActiveChanged += delegate(bool active) { if (!active) Clear(); };
            // Disabling drops queued claims but keeps watching those already filed.
            Safe.Disabled += delegate(string area) { if (area == Area) queue.Clear(); };
            Runner.Register(new Sys());
        }
        private sealed class Sys : ISystem
        {
            public string Area { get { return ContactClaims.Area; } }
            public void Tick() { }
            /// <summary>
            /// The queue is drained once per fixed tick, so hits within a step are rate-limited
            /// together.
            /// </summary>
            public void FixedTick() { Process(); }
            public void LateTick() { }
        }
    }
}
