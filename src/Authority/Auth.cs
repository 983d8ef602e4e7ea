using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;

namespace NetworkSync.Authority;

// Thin routing + accessor wrapper around AuthorityCore; the Impl calls report any failure to the safety scope
// instead of letting it escape.
internal static class Auth
{
    public const string Area = "auth";

    // Requires an active session, not being yielded to another client-auth mod, the area not disabled, and
    // hand authority switched on (or being the master). The client-authority code paths are dormant behind this.
    public static bool Enabled
        => Net.Session.Active && !Core.Conflicts.BlockAuthority && !Core.Safe.IsDisabled(Area)
           && (Core.Cfg.HandAuthority.Value || PhotonNetwork.IsMasterClient);
    public static void RequestClaim(PhysGrabObject pgo, int reason) => ImplRequestClaim(pgo, reason);
    public static void HostGrant(PhysGrabObject pgo, int actor, int reason) => ImplHostGrant(pgo, actor, reason);
    public static void HostReclaim(PhysGrabObject pgo, string why) => ImplHostReclaim(pgo, why);
    public static void ReleaseNow(PhysGrabObject pgo) => ImplReleaseNow(pgo);

    public static IEnumerable<Entry> All => Entries.Values;
    public static int Count => Entries.Count;

    public static Entry Get(int viewId)
    {
        return Entries.TryGetValue(viewId, out var e) ? e : null;
    }

    public static Entry Get(PhysGrabObject pgo)
    {
        if (pgo == null)
        {
            return null;
        }
        var pv = pgo.photonView;
        return pv != null && Entries.TryGetValue(pv.ViewID, out var e) ? e : null;
    }

    public static Entry GetOrAdd(PhysGrabObject pgo)
    {
        if (pgo == null || pgo.photonView == null)
        {
            return null;
        }
        var id = pgo.photonView.ViewID;
        if (Entries.TryGetValue(id, out var e))
        {
            // An entry can outlive its object reference. Rebind Pgo, Rb and Ptv but keep Owner and
            // Epoch, so ownership survives the object being re-resolved.
            if (e.Pgo == null)
            {
                e.Pgo = pgo;
                e.Rb = pgo.rb;
                e.Ptv = pgo.photonTransformView;
            }
            return e;
        }
        // New entries start master-owned at epoch 0, matching what OwnerOf and EpochOf return
        // without an entry. Adding an entry therefore changes no ownership answer.
        e = new Entry
        {
            ViewId = id, Pgo = pgo, Rb = pgo.rb, Ptv = pgo.photonTransformView,
            Owner = Net.Session.MasterActor, Epoch = 0,
        };
        Entries[id] = e;
        return e;
    }

    public static void Remove(int viewId) { Entries.Remove(viewId); }

    /// <summary>
    /// Entries are emptied before the core is told, so the core sees an empty table. Remove, unlike
    /// this, does not notify the core.
    /// </summary>
    public static void ClearAll()
    {
        Entries.Clear();
        ImplCleared();
    }

    // Master-owned (host flow) when there is no entry — the default for every object until a claim is granted.
    public static int OwnerOf(PhysGrabObject pgo) { var e = Get(pgo); return e?.Owner ?? Net.Session.MasterActor; }
    public static int EpochOf(PhysGrabObject pgo) { return Get(pgo)?.Epoch ?? 0; }

    // True when the owner is a client rather than the master — i.e. the host yields, and the StreamsToRemote
    // bridge suppresses master's sync for it. False for master-owned objects and when not enabled.
    public static bool IsClientOwned(PhysGrabObject pgo)
    {
        if (!Enabled)
        {
            return false;
        }
        var e = Get(pgo);
        // Also true on a client for objects that client owns itself.
        return e != null && e.Owner != Net.Session.MasterActor;
    }

    // Which machine computes this object's physics (incl. grab-follow)? True for master host; for a client-auth
    // object, true only on its actual owner. Gates PhysGrabObject.LateFixedUpdate so exactly one writer moves it.
    public static bool IsLocalSim(PhysGrabObject pgo)
    {
        if (!Enabled)
        {
            // When disabled, fall back to the plain rule of master or singleplayer simulating
            // everything.
            return SemiFunc.IsMasterClientOrSingleplayer();
        }
        var e = Get(pgo);
        if (e == null)
        {
            return PhotonNetwork.IsMasterClient; // master-auth safety net
        }
        if (e.PendingLocal)
        {
            return true; // we just grabbed a master-owned object: simulate it locally until the grant lands
        }
        // A client-owned object is simulated only on that owner, and a master-owned one only on
        // the master.
        return e.Owner == Net.Session.LocalActor;
    }

    // PhysGrabObject.LateFixedUpdate gate: runs the local simulation iff we are the simulator.
    public static bool LocalSimGate(PhysGrabObject pgo)
    {
        return IsLocalSim(pgo);
    }

    // True when the object is owned by a client other than us and the master, so this machine follows the
    // owner's streamed pose instead of simulating it. Carried objects are excluded — the carrier drives them.
    // Returns false when not enabled, without an entry, pending a local claim, or stale.
    public static bool FollowsStream(PhysGrabObject pgo)
    {
        if (!Enabled)
        {
            return false;
        }
        var e = Get(pgo);
        if (e == null || e.PendingLocal || e.StaleFollow || e.Role == Role.Carried)
        {
            return false;
        }
        // Objects owned by us or by the master are never followed; only a third client's stream
        // is.
        return e.Owner != Net.Session.LocalActor && e.Owner != Net.Session.MasterActor;
    }

    // Inbound: drop the vanilla PhotonTransformView move/rot for an object we don't simulate. Never on the master.
    public static bool IgnoreVanillaStream(PhysGrabObject pgo)
    {
        if (!Enabled || PhotonNetwork.IsMasterClient)
        {
            return false;
        }
        var e = Get(pgo);
        if (e == null)
        {
            return false;
        }
        // Carried objects ride their carrier's rig, so the vanilla stream is ignored for them as well.
        return e.PendingLocal || e.Role == Role.Carried
               || (e.Owner != Net.Session.MasterActor && !e.StaleFollow);
    }

    /// <summary>
    /// The Impl wrappers report failures to the safety scope and return normally, so callers cannot
    /// tell a failed request from a completed one.
    /// </summary>
    private static void ImplRequestClaim(PhysGrabObject pgo, int reason)
    {
        try
        {
            AuthorityCore.RequestClaim(pgo, reason);
        }
        catch (Exception ex)
        {
            Core.Safe.Report(Area, ex);
        }
    }

    private static void ImplHostGrant(PhysGrabObject pgo, int actor, int reason)
    {
        try
        {
            AuthorityCore.HostGrant(pgo, actor, reason);
        }
        catch (Exception ex)
        {
            Core.Safe.Report(Area, ex);
        }
    }

    private static void ImplHostReclaim(PhysGrabObject pgo, string why)
    {
        try
        {
            AuthorityCore.HostReclaim(pgo, why);
        }
        catch (Exception ex)
        {
            Core.Safe.Report(Area, ex);
        }
    }

    private static void ImplReleaseNow(PhysGrabObject pgo)
    {
        try
        {
            AuthorityCore.ReleaseNow(pgo);
        }
        catch (Exception ex)
        {
            Core.Safe.Report(Area, ex);
        }
    }

    private static void ImplCleared()
    {
        try
        {
            AuthorityCore.OnCleared();
        }
        catch (Exception ex)
        {
            Core.Safe.Report(Area, ex);
        }
    }

    // ---------------- event bus ----------------
    public static event Action<Entry, int, int> OwnerChanged; // entry, oldOwner, newOwner (post-update)

    internal static void RaiseOwnerChanged(Entry e, int oldOwner, int newOwner)
    {
        // Copy the delegate first so a subscriber added or removed while raising cannot change
        // this invocation.
        var h = OwnerChanged;
        if (h == null)
        {
            return;
        }
        // Each subscriber is invoked separately in its own area, so one failing handler neither
        // stops the others nor blames another mod.
        foreach (Action<Entry, int, int> d in h.GetInvocationList())
        {
            Core.Safe.Run(HandlerArea("ownerChanged", d), () => d(e, oldOwner, newOwner));
        }
    }

    public static readonly List<Func<Entry, bool>> ReleaseVetoes = new();

    internal static bool ReleaseVetoed(Entry e)
    {
        // Indexed loop over a list other mods can modify; Count is re-read on each pass. Any
        // single veto blocks the release.
        for (int i = 0; i < ReleaseVetoes.Count; i++)
        {
            var f = ReleaseVetoes[i];
            if (f != null && Core.Safe.Run(HandlerArea("veto", f), () => f(e), false))
            {
                return true;
            }
        }
        return false;
    }

    public static readonly List<Func<Entry, int, int, string>> GrantVetoes = new();

    // Outputs the veto reason of the first objection (null if none) and returns whether there was one.
    internal static bool GrantVetoed(Entry e, int actor, int reason, out string why)
    {
        why = null;
        for (int i = 0; i < GrantVetoes.Count; i++)
        {
            // Null slots in the public list are skipped rather than treated as objections.
            var f = GrantVetoes[i];
            if (f == null)
            {
                continue;
            }
            why = Core.Safe.Run(HandlerArea("grantVeto", f), () => f(e, actor, reason), null);
            // The first non-null reason wins and later vetoes are not asked.
            if (why != null)
            {
                return true;
            }
        }
        return false;
    }

    public static event Action<Entry, int, int> HostGranted; // entry, grantee, reason — host-side, after decision

    internal static void RaiseHostGranted(Entry e, int actor, int reason)
    {
        var h = HostGranted;
        if (h == null)
        {
            return;
        }
        foreach (Action<Entry, int, int> d in h.GetInvocationList())
        {
            Core.Safe.Run(HandlerArea("hostGranted", d), () => d(e, actor, reason));
        }
    }

    private static readonly Dictionary<int, Entry> Entries = new();

    // Subscriber attribution: handlers from other mods run in the safety scope under a per-handler area id,
    // so an exception in any of them fails only that hook and is attributed to the right type.
    private static readonly Dictionary<(string hook, Delegate d), string> HandlerAreas = new();

    // Compiler-generated closures (iterators, lambdas) carry a <Outer>d__N/<>c nested name; the outermost
    // enclosing type is the real entry class, which is what the area id should show.
    private static string HandlerArea(string hook, Delegate d)
    {
        // Cached per (hook, delegate) pair, so the reflection walk below runs once per handler and
        // hook.
        if (HandlerAreas.TryGetValue((hook, d), out var a))
        {
            return a;
        }
        var t = d.Method?.DeclaringType;
        // Walk outward only while the type name starts with "<". For example, a handler whose
        // method sits in a "<>c" type nested in Foo is attributed as "auth.veto.Foo". A normally
        // named nested type stops the walk and is used as is.
        while (t != null && t.IsNested && t.Name.StartsWith("<", StringComparison.Ordinal))
        {
            t = t.DeclaringType;
        }
        // A handler with no declaring type is attributed as "?".
        a = "auth." + hook + "." + (t != null ? t.Name : "?");
        HandlerAreas[(hook, d)] = a;
        return a;
    }
}

/// <summary>
/// Compares by reference identity only, so two distinct instances that are equal by value remain
/// separate keys.
/// </summary>
internal sealed class RefEq<T> : IEqualityComparer<T> where T : class
{
    public static readonly RefEq<T> I = new();
    public bool Equals(T a, T b) { return ReferenceEquals(a, b); }
    public int GetHashCode(T o) { return RuntimeHelpers.GetHashCode(o); }
}
