/*
 * Maps the script names found on grabbable objects to the tool, melee, death-head, trap-valuable
 * and active-trap rows. For each row it answers whether the local player has it switched on,
 * whether this side can serve it, and which protocol bit advertises it. Lookups use ordinal
 * tables, and PrimaryKind also requires the script to be patch-ready. Bind caches an entry's
 * component references. HostOnlyReason then reads those references, together with equip state, to
 * name why an object must stay with the host, passing trap rows and tools that clear their own
 * checks on to ValuableItems.
 */
using System;
using System.Collections.Generic;
using NetworkSync.Core;
using NetworkSync.Net;
using NetworkSync.Patches;
using Photon.Pun;
using UnityEngine;

namespace NetworkSync.Authority
{
    /// <summary>
    /// EligKind 7..11 rows of <see cref="SpecialItems"/>: role tools, melee weapons, death heads
    /// and trap valuables. Objects held in inventories stay on the host.
    /// </summary>
    internal static class ToolItems
    {
        /// <summary>
        /// Area doubles as the Tool row's name in KindName and as the key ServeReady checks with
        /// Safe.IsDisabled for tools, melee and heads.
        /// </summary>
        public const string Area = "tools";

        // Script name -> row.
        private static readonly Dictionary<string, EligKind> Primary =
            new Dictionary<string, EligKind>(StringComparer.Ordinal)
        {
            // Role tools
            { "ItemStaffTorque", EligKind.Tool }, { "ItemStaffVoid", EligKind.Tool },
            { "ItemStaffZeroGravity", EligKind.Tool }, { "ItemLadder", EligKind.Tool },
            { "ItemLeafBlower", EligKind.Tool }, { "ItemWalkieTalkie", EligKind.Tool },
            { "ItemWalkieBox", EligKind.Tool }, { "ItemRubberDuck", EligKind.Tool },
            { "ItemReviveItem", EligKind.Tool }, { "ItemValuableBox", EligKind.Tool },
            { "ItemDrone", EligKind.Tool }, { "ItemCartCannonMain", EligKind.Tool },
            { "ItemUpgrade", EligKind.Tool },
            // Valuables used as tools
            { "ValuableFlashlight", EligKind.Tool }, { "ValuableWizardTimeGlass", EligKind.Tool },
            { "ValuableWizardStaff", EligKind.Tool }, { "ValuableShootingCowboy", EligKind.Tool },
            { "ValuableSmallPotion", EligKind.Tool }, { "ValuableDesertPopcornStand", EligKind.Tool },
            { "ValuableWizardCrystal", EligKind.Tool }, { "ValuableDesertZeroGravCrystal", EligKind.Tool },
            { "ValuableScale", EligKind.Tool }, { "ValuableDesertEnergyCrystalChunk", EligKind.Tool },
            { "ValuableDesertBirdCage", EligKind.Tool }, { "ValuableCauldronBox", EligKind.Tool },
            { "ValuableStarWand", EligKind.Tool }, { "LighterValuable", EligKind.Tool },
            { "PhoneValuable", EligKind.Tool }, { "ScreamDollValuable", EligKind.Tool },
            { "ValuableCubeBall", EligKind.Tool }, { "CrystalBallValuable", EligKind.Tool },
            { "JackhammerValuable", EligKind.Tool }, { "SnakeInACanValuable", EligKind.Tool },
            { "FireExtinguisherValuable", EligKind.Tool }, { "FlamethrowerValuable", EligKind.Tool },
            // Trap valuables
            { "ValuableBoombox", EligKind.TrapValuable }, { "ValuableCocktail", EligKind.TrapValuable },
            { "ValuableTray", EligKind.TrapValuable }, { "BarrelValuable", EligKind.TrapValuable },
            { "BlenderValuable", EligKind.TrapValuable }, { "GumballValuable", EligKind.TrapValuable },
            { "MilkValuable", EligKind.TrapValuable },
            { "MusicBoxTrap", EligKind.TrapValuable }, { "GrandfatherClockTrap", EligKind.TrapValuable },
            { "TrapGramophone", EligKind.TrapValuable }, { "TrapRadio", EligKind.TrapValuable },
            { "TrapTV", EligKind.TrapValuable },
            // Active trap valuables
            { "ValuableCar", EligKind.ActiveTrap }, { "ValuableHorseOnWheels", EligKind.ActiveTrap },
            { "ValuablePlane", EligKind.ActiveTrap }, { "FrogTrap", EligKind.ActiveTrap },
            { "AnimalCrateTrap", EligKind.ActiveTrap }, { "ToyMonkeyTrap", EligKind.ActiveTrap },
            { "BottleTrap", EligKind.ActiveTrap }, { "PropaneTankTrap", EligKind.ActiveTrap },
            { "ChompBookTrap", EligKind.ActiveTrap }, { "IceSawValuable", EligKind.ActiveTrap },
            { "WizardBroomValuable", EligKind.ActiveTrap }, { "BabyHeadValuable", EligKind.ActiveTrap },
            { "ValuableEgg", EligKind.ActiveTrap },
            { "TrafficLightValuable", EligKind.ActiveTrap }, { "ClownTrap", EligKind.ActiveTrap },
            { "FanTrap", EligKind.ActiveTrap },
            // Weapons and death heads
            { "ItemMelee", EligKind.Melee }, { "PlayerDeathHead", EligKind.Head }
        };

        // Auxiliary scripts reported by IsAux.
        private static readonly HashSet<string> Aux = new HashSet<string>(StringComparer.Ordinal)
        {
            "ItemDroneBattery", "ItemDroneFeather", "ItemDroneHeal", "ItemDroneIndestructible",
            "ItemDroneTorque", "ItemDroneZeroGravity", "ItemDroneSounds", "ItemDroneTargetingCondition",
            "ItemCartCannon", "ItemCartLaser", "ItemCartLaserBuildupMeter",
            "PhysGrabObjectComponentInsideBoxChecker",
            "ItemUpgradeDeathHeadBattery", "ItemUpgradeMapPlayerCount", "ItemUpgradeParticleEffects",
            "ItemUpgradePlayerCrouchRest", "ItemUpgradePlayerEnergy", "ItemUpgradePlayerExtraJump",
            "ItemUpgradePlayerGrabRange", "ItemUpgradePlayerGrabStrength", "ItemUpgradePlayerGrabThrow",
            "ItemUpgradePlayerHealth", "ItemUpgradePlayerSprintSpeed", "ItemUpgradePlayerTumbleClimb",
            "ItemUpgradePlayerTumbleLaunch", "ItemUpgradePlayerTumbleWings",
            "ItemMeleeInflatableHammer", "ItemStunBaton",
            "EnemySlowMouthParticlePukeCollision",
            "PlayerCosmetics", "PlayerEyes", "PlayerCrown", "PlayerExpression",
            "PlayerSpringImpulse",
            "PlayerAvatarEyelids"
        };

        /// <summary>
        /// A script counts only if it is in the table and ToolPatches reports it ready; otherwise
        /// the result is None, so an unpatched script is never treated as special.
        /// </summary>
        public static EligKind PrimaryKind(string scriptName)
        {
            EligKind k;
            if (!Primary.TryGetValue(scriptName, out k)) return EligKind.None;
            // A build that couldn't patch a gated script doesn't carry it either
            if (!ToolPatches.ScriptReady(scriptName)) return EligKind.None;
            return k;
        }

        public static bool IsAux(string scriptName)
        {
            // The lookup is ordinal, so a name must match exactly, including case.
            return Aux.Contains(scriptName);
        }

        public static bool GrabAreaChecked(string scriptName)
        {
            // ClownTrap is the only valuable script whose grab area is checked; every non-valuable
            // script is checked.
            return scriptName == "ClownTrap" || !ValuableItems.IsValuableScript(scriptName);
        }

        public static EligKind? TableKind(string scriptName)
        {
            EligKind k;
            // Unlike PrimaryKind, this ignores patch readiness, and a null result (not None) marks
            // a name that is absent from the table.
            return Primary.TryGetValue(scriptName, out k) ? k : null;
        }

        /// <summary>
        /// Exposes every row, including rows whose scripts aren't patch-ready.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, EligKind>> PrimaryTable { get { return Primary; } }

        /// <summary>
        /// Readiness of two scripts that aren't table rows, asked of ToolPatches in the same way.
        /// </summary>
        public static bool RevolverReady { get { return ToolPatches.ScriptReady("ItemGunRevolver"); } }
        public static bool InstrumentReady { get { return ToolPatches.ScriptReady("ValuableMusicInstrument"); } }

        public static bool LocalOn(EligKind k)
        {
            switch (k)
            {
                // Each row follows its own config switch, and a null config entry counts as off;
                // kinds outside these rows are always on.
                case EligKind.Tool: return Cfg.InstantTools != null && Cfg.InstantTools.Value;
                case EligKind.Melee: return Cfg.InstantMelee != null && Cfg.InstantMelee.Value;
                case EligKind.Head: return Cfg.InstantHeads != null && Cfg.InstantHeads.Value;
                case EligKind.TrapValuable: return Cfg.InstantTrapValuables != null && Cfg.InstantTrapValuables.Value;
                case EligKind.ActiveTrap: return Cfg.InstantActiveTraps != null && Cfg.InstantActiveTraps.Value;
                default: return true;
            }
        }

        public static bool ServeReady(EligKind k)
        {
            switch (k)
            {
                case EligKind.Tool:
                case EligKind.Melee:
                // Tool, melee and head rows also need ToolForward.Ready, which requires
                // ToolForward to be initialised with its own area enabled.
                case EligKind.Head: return !Safe.IsDisabled(Area) && ToolForward.Ready;
                case EligKind.TrapValuable:
                // Trap rows depend only on the ValuableItems area.
                case EligKind.ActiveTrap: return !Safe.IsDisabled(ValuableItems.Area);
                default: return true;
            }
        }

        // ----- capability bits per kind

        public static int Bit(EligKind k)
        {
            switch (k)
            {
                // Rows map one-to-one onto protocol feature bits; None and any other kind
                // contribute no bit.
                case EligKind.Tool: return Proto.FeatTools;
                case EligKind.Melee: return Proto.FeatMelee;
                case EligKind.Head: return Proto.FeatHeads;
                case EligKind.TrapValuable: return Proto.FeatValuables;
                case EligKind.ActiveTrap: return Proto.FeatActiveTraps;
                default: return 0;
            }
        }

        /// <summary>
        /// Builds the mask of rows this client has ready, from SpecialItems.LocalReady.
        /// </summary>
        public static int LocalBits()
        {
            int bits = 0;
            if (SpecialItems.LocalReady(EligKind.Tool)) bits |= Proto.FeatTools;
            if (SpecialItems.LocalReady(EligKind.Melee)) bits |= Proto.FeatMelee;
            if (SpecialItems.LocalReady(EligKind.Head)) bits |= Proto.FeatHeads;
            if (SpecialItems.LocalReady(EligKind.TrapValuable)) bits |= Proto.FeatValuables;
            if (SpecialItems.LocalReady(EligKind.ActiveTrap)) bits |= Proto.FeatActiveTraps;
            return bits;
        }

        /// <summary>
        /// Uses the same bit positions as LocalBits, built from SpecialItems.ServeReady to describe
        /// what this side can serve.
        /// </summary>
        public static int ServeBits()
        {
            int bits = 0;
            if (SpecialItems.ServeReady(EligKind.Tool)) bits |= Proto.FeatTools;
            if (SpecialItems.ServeReady(EligKind.Melee)) bits |= Proto.FeatMelee;
            if (SpecialItems.ServeReady(EligKind.Head)) bits |= Proto.FeatHeads;
            if (SpecialItems.ServeReady(EligKind.TrapValuable)) bits |= Proto.FeatValuables;
            if (SpecialItems.ServeReady(EligKind.ActiveTrap)) bits |= Proto.FeatActiveTraps;
            return bits;
        }

        public static string KindName(EligKind k)
        {
            switch (k)
            {
                // The Tool row reuses Area, so its name reads as "tools".
                case EligKind.Tool: return Area;
                case EligKind.Melee: return "melee weapons";
                case EligKind.Head: return "death heads";
                case EligKind.TrapValuable: return "trap valuables";
                case EligKind.ActiveTrap: return "active trap valuables";
                default: return "objects";
            }
        }

        /// <summary>Component references for the rows, resolved at Add time. Only cleared for rows below Tool.</summary>
        public static void Bind(Entry e, PhysGrabObject pgo)
        {
            // Every reference is reset first, so a rebind never keeps a component left over from
            // an earlier kind.
            e.ToolDrone = null; e.ToolLadder = null; e.ToolWalkie = null; e.ToolRevive = null;
            e.ToolCannon = null; e.ToolBox = null; e.ToolHead = null; e.ValScript = null;
            // A null object, or a kind ordered below Tool, leaves every reference null.
            if (pgo == null || e.Kind < EligKind.Tool) return;
            // ValScript is looked up for every row from Tool upward, trap rows included.
            e.ValScript = ValuableItems.FindScript(pgo);
            // Trap rows stop here, so their tool component fields stay null.
            if (e.Kind >= EligKind.TrapValuable) return;
            // Any of these lookups may return null, and HostOnlyReason tests each reference before
            // it uses it.
            e.ToolDrone = pgo.GetComponent<ItemDrone>();
            e.ToolLadder = pgo.GetComponent<ItemLadder>();
            e.ToolWalkie = pgo.GetComponent<ItemWalkieTalkie>();
            e.ToolRevive = pgo.GetComponent<ItemReviveItem>();
            e.ToolCannon = pgo.GetComponent<ItemCartCannonMain>();
            e.ToolBox = pgo.GetComponent<ItemValuableBox>();
            e.ToolHead = pgo.GetComponent<PlayerDeathHead>();
        }

        /// <summary>Null when the object may travel; otherwise the reason it stays host-only.</summary>
        public static string HostOnlyReason(Entry e, bool cargo = false)
        {
            // Kinds below Tool are not judged here and get null.
            if (e.Kind < EligKind.Tool) return null;
            // Trap rows are judged entirely by ValuableItems.
            if (e.Kind >= EligKind.TrapValuable) return ValuableItems.HostOnlyReason(e, cargo);

            // Anything the game's equip state is handling stays put.
            ItemEquippable eq = e.Equip;
            // A non-idle state, an equipped or unequipping flag, or a pending forced teleport pins
            // the object; this applies to tool, melee and head rows alike.
            if (eq && (eq.currentState != ItemEquippable.ItemState.Idle || eq.isEquipped
                       || eq.isUnequipping || eq.teleportPositionForcedTimer > 0f))
                return "inventory";
            PhysGrabObject pgo = e.Pgo;
            switch (e.Kind)
            {
                case EligKind.Tool:
                {
                    ItemDrone drone = e.ToolDrone;
                    // A drone stays while it is in any non-idle state, activated, magnetised, or
                    // toggled on.
                    if (drone && (drone.currentState != ItemDrone.State.Idle || drone.itemActivated
                                  || drone.magnetActive || (e.Toggle && e.Toggle.toggleState)))
                        return "drone on";
                    if (e.ToolRevive && e.ToolRevive.hasTarget) return "revive target";
                    ItemLadder ladder = e.ToolLadder;
                    // An extended ladder (extensionIndex above 0) stays when moved as cargo, or on
                    // the master while no one holds it.
                    if (ladder && ladder.extensionIndex > 0
                        && (cargo || (PhotonNetwork.IsMasterClient && pgo && pgo.playerGrabbing.Count == 0)))
                        return "ladder bridge";
                    if (e.ToolWalkie && e.ToolWalkie.someoneInThisWalkie) return "walkie in use";
                    ItemCartCannonMain cannon = e.ToolCannon;
                    // A cannon moved as cargo always stays; otherwise it stays while it isn't idle
                    // or while its impact detector reports a cart.
                    if (cannon && (cargo || cannon.stateCurrent != ItemCartCannonMain.state.Idle
                                   || (pgo && pgo.impactDetector
                                       && (pgo.impactDetector.inCart || pgo.impactDetector.currentCart))))
                        return "cart mounted";
                    ItemValuableBox box = e.ToolBox;
                    // This relies on the order of the box's state enum: ExtractionStart and every
                    // later state pin the box.
                    if (box && box.currentState >= ItemValuableBox.State.ExtractionStart)
                        return "box extracting";
                    // Tools that pass all these checks still go through the valuable checks.
                    return ValuableItems.HostOnlyReason(e, cargo);
                }
                case EligKind.Head:
                {
                    PlayerDeathHead head = e.ToolHead;
                    // A head needs its script, must be triggered with its trigger timer run out,
                    // and must not be under a spectate override or a scripted position override.
                    if (!head) return "head script missing";
                    if (!head.triggered || head.triggeredTimer > 0f) return "head not active";
                    if (head.overrideSpectated) return "head held by the game";
                    if (head.overridePositionRotationTimer > 0f) return "head scripted move";
                    return null;
                }
            }
            // Melee has no row-specific checks, so it may travel once the equip checks pass.
            return null;
        }
    }
}
