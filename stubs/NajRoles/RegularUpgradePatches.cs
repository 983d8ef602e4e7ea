// Stand-in for NajRoles' tumble launch values (RegularUpgradePatches): the game's launch upgrade plus NajRoles' own levels.
using UnityEngine;

namespace NuageRoles.Roles.Patches
{
    public static class RegularUpgradePatches
    {
        public const string LaunchUpgrade = "NajRolesTumbleLaunch";

        /// <summary>Launch upgrades in effect: the game's own plus NajRoles' launch upgrade; above 0 the launch is unlocked.</summary>
        public static int TumbleLaunchUnlock(PlayerTumble tumble) =>
            tumble.tumbleLaunch + RoleUpgradeSettings.Level(tumble.playerAvatar, LaunchUpgrade);

        /// <summary>Launch strength: the unlocked levels, and half a level more for each Strongman loader level (a rule of this stand-in).</summary>
        public static float TumbleLaunch(PlayerTumble tumble) =>
            TumbleLaunchUnlock(tumble) + 0.5f * RoleUpgradeSettings.Level(tumble.playerAvatar, RoleGameplayRelay.LoaderUpgrade);
    }
}
