/*
 * Harmony patches that connect object lifecycle and transform sync to the authority layer. On the
 * host, four prefixes pass a client-owned entry to AuthorityCore.HostReclaim with a reason tag
 * when a PhysGrabObject gets a kinematic override, is destroyed or is hurt by a collider, or when
 * its PhotonTransformView teleports. On a client, prefixes on PhotonTransformView Update and
 * OnPhotonSerializeView skip vanilla smoothing and stream handling for entries that
 * AuthorityCore.IgnoresVanilla flags, and keep the host's last blob on the entry. PhysGrabObject
 * Start and OnDestroy register and unregister entries, and LevelGenerator.Start resets the
 * authority and tool-forwarding state before a level builds.
 */
using System;
using HarmonyLib;
using NetworkSync.Authority;
using NetworkSync.Core;
using NetworkSync.Net;
using Photon.Pun;
using Photon.Realtime;

namespace NetworkSync.Patches;

/// <summary>
/// Host: reclaim a client-owned object the instant anything other than a normal drop happens to it:
/// a kinematic override, destruction, impact hurt, or a teleport snap.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObject), "OverrideKinematic")]
internal static class PgoOverrideKinematicReclaim
{
    [HarmonyPrefix]
    private static void Prefix(PhysGrabObject __instance, float _time)
    {
        // The counter check comes first, so a session with no client-owned objects costs only this
        // test. A zero _time override never triggers a reclaim.
        if (AuthorityCore.ClientOwnedCount == 0 || _time == 0f) return;
        try
        {
            // HostAndClientOwned supplies the entry, and the reclaim runs in the prefix, before
            // the original method.
            if (ObjectPatches.HostAndClientOwned(__instance, out var e))
                AuthorityCore.HostReclaim(e, "kinematic");
        }
        catch (Exception ex) { ObjectPatches.Report(ex); }
    }
}

[HarmonyPatch(typeof(PhysGrabObject), "DestroyPhysGrabObject")]
internal static class PgoDestroyReclaim
{
    [HarmonyPrefix]
    private static void Prefix(PhysGrabObject __instance)
    {
        if (AuthorityCore.ClientOwnedCount == 0) return;
        try
        {
            if (ObjectPatches.HostAndClientOwned(__instance, out var e))
                AuthorityCore.HostReclaim(e, "destroy");
        }
        catch (Exception ex) { ObjectPatches.Report(ex); }
    }
}

[HarmonyPatch(typeof(HurtCollider), "PhysObjectHurt")]
internal static class HurtColliderReclaim
{
    [HarmonyPrefix]
    private static void Prefix(PhysGrabObject physGrabObject)
    {
        // physGrabObject is a parameter of PhysObjectHurt and may be null, so it is checked before
        // the lookup.
        if (AuthorityCore.ClientOwnedCount == 0 || physGrabObject == null) return;
        try
        {
            if (ObjectPatches.HostAndClientOwned(physGrabObject, out var e))
                AuthorityCore.HostReclaim(e, "hurt");
        }
        catch (Exception ex) { ObjectPatches.Report(ex); }
    }
}

[HarmonyPatch(typeof(PhotonTransformView), "Teleport")]
internal static class PtvTeleportReclaim
{
    [HarmonyPrefix]
    private static void Prefix(PhotonTransformView __instance)
    {
        if (AuthorityCore.ClientOwnedCount == 0 || !Auth.Enabled) return;
        try
        {
            if (!PhotonNetwork.IsMasterClient) return;
            // This reclaim looks the entry up by its PhotonTransformView and tests ownership
            // itself: any owner other than Session.MasterActor is reclaimed.
            if (AuthorityCore.ByPtv.TryGetValue(__instance, out var e) && e.Owner != Session.MasterActor)
                AuthorityCore.HostReclaim(e, "teleport");
        }
        catch (Exception ex) { ObjectPatches.Report(ex); }
    }
}

/// <summary>
/// Client: a PhotonTransformView whose object ignores vanilla sync only ticks its timers instead of
/// chasing the vanilla position.
/// </summary>
[HarmonyPatch(typeof(PhotonTransformView), "Update")]
internal static class PtvUpdateGate
{
    [HarmonyPrefix]
    private static bool Prefix(PhotonTransformView __instance)
    {
        if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled) return true;
        try
        {
            // The host always runs vanilla Update. On a client, only views whose entry ignores
            // vanilla sync are gated.
            if (PhotonNetwork.IsMasterClient) return true;
            if (!AuthorityCore.ByPtv.TryGetValue(__instance, out var e) || !AuthorityCore.IgnoresVanilla(e)) return true;
            // Only the timers advance, and returning false skips the original. If the lookup
            // throws, the original runs.
            StateStream.TickPtvTimers(__instance);
            return false;
        }
        catch (Exception ex) { ObjectPatches.Report(ex); return true; }
    }
}

/// <summary>
/// Client: a vanilla sync datagram never drives an object that ignores vanilla sync. The datagram is
/// consumed and counted, and the host's one is kept with its send time.
/// </summary>
[HarmonyPatch(typeof(PhotonTransformView), "OnPhotonSerializeView")]
internal static class PtvSerializeGate
{
    [HarmonyPrefix]
    private static bool Prefix(PhotonTransformView __instance, PhotonStream stream, PhotonMessageInfo info, bool __runOriginal)
    {
        // __runOriginal is false when an earlier prefix already skipped the original. Returning
        // false keeps it skipped, and nothing is read here.
        if (!__runOriginal) return false;
        // Writes, a null stream and sessions with no active entries go straight to vanilla.
        if (AuthorityCore.ActiveCount == 0 || !Auth.Enabled || stream == null || stream.IsWriting) return true;
        Entry e = null;
        try
        {
            // e stays non-null only on a client for an entry that ignores vanilla sync. A lookup
            // failure resets it, so the original runs.
            if (PhotonNetwork.IsMasterClient || !AuthorityCore.ByPtv.TryGetValue(__instance, out e) || !AuthorityCore.IgnoresVanilla(e))
                e = null;
        }
        catch (Exception ex) { ObjectPatches.Report(ex); e = null; }
        if (e == null) return true;
        // One value is pulled from the stream so the datagram is consumed even though the original
        // is skipped. A value that is not a byte[] becomes null.
        byte[] blob = stream.ReceiveNext() as byte[];
        NetStats.VanillaPacketsIgnored++;
        // Only a byte[] from the current master client is stored. Packets from other senders are
        // counted and dropped.
        if (blob != null && info.Sender != null && info.Sender == PhotonNetwork.MasterClient)
        {
            // Store the sender's original send time.
            e.IgnoredPacket = blob;
            e.IgnoredPacketTs = info.SentServerTimestamp;
        }
        return false;
    }
}

[HarmonyPatch(typeof(PhysGrabObject))]
internal static class PgoLifecycle
{
    [HarmonyPatch("Start"), HarmonyPostfix]
    private static void StartPost(PhysGrabObject __instance)
    {
        try { AuthorityCore.OnPgoStart(__instance); }
        catch (Exception ex) { ObjectPatches.Report(ex); }
    }

    [HarmonyPatch("OnDestroy"), HarmonyPostfix]
    private static void DestroyPost(PhysGrabObject __instance)
    {
        // Unregister is skipped while no entries exist.
        if (AuthorityCore.ByPgo.Count == 0) return;
        try { AuthorityCore.Unregister(__instance); }
        catch (Exception ex) { ObjectPatches.Report(ex); }
    }
}

[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class LevelStartReset
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        // The two resets sit in separate try blocks, so a failure in the authority reset still
        // lets the tool-forwarding reset run, and each is reported under its own area.
        try { AuthorityCore.OnLevelStart(); }
        catch (Exception ex) { ObjectPatches.Report(ex); }
        try { ToolForward.OnLevelStart(); }
        catch (Exception ex) { Safe.Report(ToolForward.Area, ex); }
    }
}
