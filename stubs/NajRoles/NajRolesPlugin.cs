// Stand-in for the NajRoles mod's plug-in class and its upgrade levels (RoleUpgradeSettings): plain per-peer state.
using System.Collections.Generic;
using BepInEx;
using NuageRoles.Roles;
using UnityEngine;

namespace NuageRoles
{
    /// <summary>
    /// The mod's plug-in. The host's part loads it like any plug-in (HostLoader.Load), which lists it in
    /// Chainloader.PluginInfos under its GUID. It gives every player avatar its RoleGameplayRelay.
    /// </summary>
    [BepInPlugin(Guid, "NajRoles", "0.4.3")]
    public class NajRolesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.najvlad.najroles";

        // Avatars come and go with levels, so they are looked for each frame.
        private void Update()
        {
            foreach (PlayerAvatar avatar in Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
                if (avatar.GetComponent<RoleGameplayRelay>() == null) avatar.gameObject.AddComponent<RoleGameplayRelay>();
        }
    }

    /// <summary>The NajRoles upgrades each player has bought, by upgrade id; 0 when none.</summary>
    public static class RoleUpgradeSettings
    {
        // Kept on this peer only: each peer is told the levels the same way (SetLevel), as buying them would.
        private static readonly Dictionary<(PlayerAvatar, string), int> Levels = new Dictionary<(PlayerAvatar, string), int>();

        public static int Level(PlayerAvatar player, string upgradeId) =>
            player != null && Levels.TryGetValue((player, upgradeId), out int level) ? level : 0;

        public static void SetLevel(PlayerAvatar player, string upgradeId, int level) => Levels[(player, upgradeId)] = level;
    }
}
