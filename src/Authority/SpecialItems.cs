using ExitGames.Client.Photon;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Authority
{
    /// <summary>
    /// Per-kind dispatcher: holds the rows for cargo specials, doors, special items and guns, hands
    /// kinds 7..11 to <see cref="ToolItems"/>, and reads the feature bits each player publishes as
    /// "ss.feat". Each player's own settings decide for them; the host serves whatever it can.
    /// </summary>
    internal static class SpecialItems
    {
        private const string SpecialArea = "special";
        // Body claims on doors: retry spacing, pause after a refusal, how long a push counts, and
        // the longest a push may hold a release back.
        private const float BodyRetry = 1f;
        private const float BodyBackoff = 3f;
        private const float BodyPushHold = 0.5f;
        private const float BodyVetoCap = 8f;

        // ----- settings and readiness per kind

        /// <summary>
        /// This player's own setting for the kind. A missing config entry counts as off.
        /// </summary>
        public static bool LocalOn(EligKind k)
        {
            switch (k)
            {
                case EligKind.Door: return Cfg.InstantDoors != null && Cfg.InstantDoors.Value;
                case EligKind.CargoSpecial:
                case EligKind.Special: return Cfg.InstantSpecialItems != null && Cfg.InstantSpecialItems.Value;
                case EligKind.Gun: return Cfg.InstantGuns != null && Cfg.InstantGuns.Value;
                default: return ToolItems.LocalOn(k);
            }
        }

        /// <summary>
        /// Whether this machine's patches and areas can run the kind, whatever the setting. Gun
        /// leaves out GunShots.Ready: guns work without shot prediction.
        /// </summary>
        public static bool ServeReady(EligKind k)
        {
            switch (k)
            {
                case EligKind.Door:
                    return SpecialPatches.HingeReady && !Safe.IsDisabled(SpecialArea) && !Safe.IsDisabled(HingeForward.Area);
                case EligKind.CargoSpecial:
                case EligKind.Special: return !Safe.IsDisabled(SpecialArea);
                case EligKind.Gun: return SpecialPatches.GunReady && !Safe.IsDisabled(SpecialArea);
                default: return ToolItems.ServeReady(k);
            }
        }

        public static bool LocalReady(EligKind k)
        {
            return LocalOn(k) && ServeReady(k);
        }

        /// <summary>
        /// Decides whether the kind may be tracked and handed over right now on this machine. Kinds
        /// without a bit always may.
        /// </summary>
        public static bool FeatureLive(EligKind k)
        {
            int bit = Bit(k);
            if (bit == 0) return true;
            // The host serves whatever it can; a client also needs the host to serve it.
            if (PhotonNetwork.IsMasterClient) return ServeReady(k);
            return LocalReady(k) && (MasterBits() & bit) != 0;
        }

        // ----- capability bits

        private static int Bit(EligKind k)
        {
            switch (k)
            {
                case EligKind.Door: return Proto.FeatDoors;
                case EligKind.CargoSpecial:
                case EligKind.Special: return Proto.FeatSpecial;
                case EligKind.Gun: return Proto.FeatGuns;
                default: return ToolItems.Bit(k);
            }
        }

        /// <summary>
        /// What this client can do with its own settings; published as "ss.feat" by a client.
        /// </summary>
        public static int LocalBits()
        {
            int bits = 0;
            if (LocalReady(EligKind.Door)) bits |= Proto.FeatDoors;
            if (LocalReady(EligKind.Special)) bits |= Proto.FeatSpecial;
            if (LocalReady(EligKind.Gun)) bits |= Proto.FeatGuns;
            return bits | ToolItems.LocalBits() | InstantInventory.LocalBits();
        }

        /// <summary>
        /// What the host can serve, ignoring its own settings; published as "ss.feat" by the master.
        /// </summary>
        public static int ServeBits()
        {
            int bits = 0;
            if (ServeReady(EligKind.Door)) bits |= Proto.FeatDoors;
            if (ServeReady(EligKind.Special)) bits |= Proto.FeatSpecial;
            if (ServeReady(EligKind.Gun))
            {
                bits |= Proto.FeatGuns;
                // Clients predict shots only while the host's bits carry this one.
                if (GunShots.Ready) bits |= Proto.FeatGunShots;
            }
            return bits | ToolItems.ServeBits() | InstantInventory.ServeBits();
        }

        /// <summary>
        /// The host's bits: its own on the master, what it published on a client, 0 when missing.
        /// </summary>
        public static int MasterBits()
        {
            if (PhotonNetwork.IsMasterClient) return ServeBits();
            Hashtable props = PhotonNetwork.MasterClient?.CustomProperties;
            return props != null && props.TryGetValue(Proto.PropFeatures, out object v) && v is int i ? i : 0;
        }

        /// <summary>
        /// A player's published bits, 0 when missing. This machine's own actor gets its live bits,
        /// not the throttled published ones.
        /// </summary>
        public static int ActorBits(int actor)
        {
            if (actor == Session.LocalActor) return PhotonNetwork.IsMasterClient ? ServeBits() : LocalBits();
            Hashtable props = PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.CustomProperties;
            return props != null && props.TryGetValue(Proto.PropFeatures, out object v) && v is int i ? i : 0;
        }

        /// <summary>
        /// Kinds without a bit (plain, cargo) are live for everyone.
        /// </summary>
        public static bool ActorLive(EligKind k, int actor)
        {
            int bit = Bit(k);
            return bit == 0 || (ActorBits(actor) & bit) != 0;
        }

        public static string KindName(EligKind k)
        {
            switch (k)
            {
                case EligKind.Door: return "doors";
                case EligKind.CargoSpecial:
                case EligKind.Special: return "special items";
                case EligKind.Gun: return "guns";
                default: return ToolItems.KindName(k);
            }
        }

        // ----- per-entry rows

        /// <summary>Sets the entry's kind and item parts. Called before e.Pgo is assigned.</summary>
        public static void Bind(Entry e, PhysGrabObject pgo)
        {
            // Nothing else sets Kind; ToolItems.Bind below reads it.
            e.Kind = Eligibility.KindOf(pgo);
            // Every reference is reset first, so an entry rebound under another kind keeps nothing
            // stale.
            e.Hinge = null; e.Equip = null; e.Toggle = null; e.Orb = null; e.Mine = null; e.Tracker = null;
            if (pgo != null)
            {
                // Eligibility only makes a door from a hinge on the root.
                if (e.Kind == EligKind.Door) e.Hinge = pgo.GetComponent<PhysGrabHinge>();
                if (e.Kind >= EligKind.Item)
                {
                    e.Equip = pgo.GetComponent<ItemEquippable>();
                    e.Toggle = pgo.GetComponent<ItemToggle>();
                }
                if (e.Kind == EligKind.Special)
                {
                    e.Orb = pgo.GetComponent<ItemOrb>();
                    e.Mine = pgo.GetComponent<ItemMine>();
                    e.Tracker = pgo.GetComponent<ItemTracker>();
                }
            }
            ToolItems.Bind(e, pgo);
        }

        /// <summary>Null when the object may travel; otherwise the reason it stays host-only. State
        /// only, not settings.</summary>
        public static string HostOnlyReason(Entry e, bool cargo = false)
        {
            if (e.Kind < EligKind.Special) return null;
            if (e.Kind >= EligKind.Tool) return ToolItems.HostOnlyReason(e, cargo);
            // Comes first and exactly "inventory": InstantInventory and AuthorityCore compare it.
            ItemEquippable eq = e.Equip;
            if (eq && (eq.currentState != ItemEquippable.ItemState.Idle || eq.isEquipped
                       || eq.isUnequipping || eq.teleportPositionForcedTimer > 0f))
                return "inventory";
            if (e.Kind != EligKind.Special || !(e.Toggle && e.Toggle.toggleState)) return null;
            // Switched on, these run host logic: mines once armed, orbs and trackers while on.
            if (e.Mine) return "mine armed";
            if (e.Orb) return "orb active";
            if (e.Tracker) return "tracker on";
            return null;
        }

        /// <summary>
        /// The host's per-player view of Entry.CargoOnly.
        /// </summary>
        public static bool CargoOnlyFor(Entry e, int actor)
        {
            if (e.Kind == EligKind.Cargo) return true;
            // Freely grabbable only if the host serves special items and that player has them on.
            if (e.Kind == EligKind.CargoSpecial)
                return !ServeReady(EligKind.CargoSpecial) || !ActorLive(EligKind.CargoSpecial, actor);
            return false;
        }

        /// <summary>Host: why a client's claim must be denied, else null.</summary>
        public static string GrantRefusal(Entry e, int reason, int actor)
        {
            return Refusal(e, actor, reason == Proto.ReasonCart);
        }

        /// <summary>Null when the object may ride in that player's cart.</summary>
        public static string CartCargoRefusal(Entry e, int actor)
        {
            return Refusal(e, actor, true);
        }

        /// <summary>Host: why a client-owned hand-held item must come back, else null.</summary>
        public static string HostReclaimReason(Entry e)
        {
            return Refusal(e, e.Owner, false);
        }

        private static string Refusal(Entry e, int actor, bool cargo)
        {
            // The cargo rules (CargoOnlyFor) already decided these kinds.
            if (e.Kind <= EligKind.CargoSpecial) return null;
            if (!ServeReady(e.Kind)) return KindName(e.Kind) + " unavailable on the host";
            if (!ActorLive(e.Kind, actor)) return KindName(e.Kind) + " off for that player";
            return HostOnlyReason(e, cargo);
        }

        /// <summary>Client: whether a claim is worth sending at all.</summary>
        public static bool ClientMayClaim(Entry e, int reason)
        {
            // The entry may have been registered while the feature was live.
            if (!FeatureLive(e.Kind)) return false;
            // An unbroken door whose joint was destroyed at Awake can't swing here.
            if (e.Kind == EligKind.Door && (!e.Hinge || (!e.Hinge.broken && !e.Hinge.joint))) return false;
            string why = HostOnlyReason(e, reason == Proto.ReasonCart);
            // "inventory" goes through: a pocket cart is claimed by its force grab while still in
            // its unequip state, and the host decides that one.
            return why == null || why == "inventory";
        }

        /// <summary>
        /// Hook before a client starts simulating. A door keeps its client joint from Awake and
        /// ClientMayClaim refuses one without it, so no kind needs preparing.
        /// </summary>
        public static void BeforeLocalSim(Entry e)
        {
        }

        /// <summary>
        /// Hook when the host simulates again after following a client. The host's own door and
        /// item logic resumes through its gates, so nothing needs restoring.
        /// </summary>
        public static void OnHostResume(Entry e)
        {
        }

        /// <summary>
        /// Client: holds a door's release back while the local body keeps pushing it. Registered
        /// as a method group, so it must not be overloaded.
        /// </summary>
        public static bool DoorReleaseVeto(Entry e)
        {
            if (e == null || e.Kind != EligKind.Door || PhotonNetwork.IsMasterClient) return false;
            float now = Time.unscaledTime;
            if (now - e.BodyPushAt >= BodyPushHold)
            {
                e.BodyVetoSince = -1f;
                return false;
            }
            if (e.BodyVetoSince < 0f) e.BodyVetoSince = now;
            // Capped, since a veto skips ReleasePolicy's own hard cap.
            return now - e.BodyVetoSince < BodyVetoCap;
        }

        // ----- body contacts

        /// <summary>A "Player"-tagged collider touches a door; only the local body counts.</summary>
        public static void OnDoorBodyContact(PhysGrabHinge hinge, Collision other)
        {
            PlayerController pc = PlayerController.instance;
            if (!hinge || !pc || other.rigidbody != pc.rb) return;
            BodyContact(hinge.physGrabObject);
        }

        /// <summary>The local player's body runs into a rigidbody.</summary>
        public static void OnPlayerCollisionEnter(PlayerController controller, Collision other)
        {
            if (!controller || controller != PlayerController.instance || !other.rigidbody) return;
            BodyContact(other.rigidbody.GetComponent<PhysGrabObject>());
        }

        private static void BodyContact(PhysGrabObject pgo)
        {
            if (!Auth.Enabled || !pgo) return;
            EligKind k = Eligibility.KindOf(pgo);
            if (PhotonNetwork.IsMasterClient)
            {
                // The host's body takes plain objects and doors back from clients.
                if (k == EligKind.Plain || k == EligKind.Door) ContactClaims.HostBodyPush(pgo);
                return;
            }
            // A client's body claims doors only (Instant Doors).
            if (k != EligKind.Door) return;
            Entry e = AuthorityCore.Register(pgo);
            if (e == null) return;
            float now = Time.unscaledTime;
            e.BodyPushAt = now;
            if (e.PendingLocal || e.Owner == Session.LocalActor && !e.ReleaseSent) return;
            if (now - e.BodyClaimTime < BodyRetry || now < e.BodyBackoffUntil) return;
            // A claim sent a retry ago that has not landed (same epoch), is neither pending nor
            // ours, was refused: pause before asking again.
            if (e.BodyClaimOpen && e.Epoch == e.BodyClaimEpoch)
            {
                e.BodyClaimOpen = false;
                e.BodyBackoffUntil = now + BodyBackoff;
                return;
            }
            e.BodyClaimOpen = AuthorityCore.RequestBodyClaim(pgo, optimistic: true);
            e.BodyClaimTime = now;
            e.BodyClaimEpoch = e.Epoch;
        }
    }
}
