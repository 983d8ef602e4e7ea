/*
 * Decides whether a grabbable object's network authority may be handed over, and under which
 * setting, by sorting it into an EligKind. Compute first checks live fields: a rigidbody, a photon
 * view with a nonzero ID, a transform view, and that it is not an enemy or player. Classify then
 * scans every behaviour on the object and its children by type name, collecting flags before
 * ordered rules pick the kind. KindOf caches results per instance ID until ClearCache. Why and
 * Describe run the same logic without the cache, Describe on a prefab's components. IsTrackable
 * and RidesWithCart are read from KindOf.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using NetworkSync.Core;

namespace NetworkSync.Authority
{
    // Which prefabs are safe to hand over, and under which setting. Game behaviours are
    // checked against a denylist; known item, tool, gun and door logic routes to its own kind.
    // Cached per object instance (components don't change at runtime).
    internal static class Eligibility
    {
        /// <summary>
        /// Keyed by GetInstanceID and holding every computed result, None included, so a denied
        /// object is never rescanned until ClearCache runs.
        /// </summary>
        private static readonly Dictionary<int, EligKind> Kinds = new Dictionary<int, EligKind>();
        /// <summary>
        /// Reused only by live classification; Classify clears it before and after each scan so it
        /// holds no leftover behaviours.
        /// </summary>
        private static readonly List<MonoBehaviour> Scratch = new List<MonoBehaviour>(32);
        /// <summary>
        /// After this, the next KindOf for each object recomputes it and, when verbose, logs its
        /// eligibility again.
        /// </summary>
        public static void ClearCache() { Kinds.Clear(); }

        public static EligKind KindOf(PhysGrabObject pgo)
        {
            // A null object gets None and is not cached.
            if (pgo == null) return EligKind.None;
            int id = pgo.GetInstanceID();
            EligKind kind;
            if (Kinds.TryGetValue(id, out kind)) return kind;
            string why;
            // Only a cache miss reaches Compute, so the verbose log below appears once per object
            // per cache lifetime.
            kind = Compute(pgo, out why);
            Kinds[id] = kind;
            if (Cfg.Verbose != null && Cfg.Verbose.Value)
                Plugin.Log.LogInfo("[auth] eligibility " + pgo.name + ": " + Label(kind, why));
            return kind;
        }

        public static bool IsTrackable(PhysGrabObject pgo)
        {
            EligKind kind = KindOf(pgo);
            // Relies on the enum order: any kind ordered at or below CargoSpecial is trackable
            // outright, while kinds above it count only while SpecialItems.FeatureLive reports
            // that kind's feature as live.
            return kind != EligKind.None && (kind <= EligKind.CargoSpecial || SpecialItems.FeatureLive(kind));
        }

        public static bool RidesWithCart(PhysGrabObject pgo)
        {
            EligKind kind = KindOf(pgo);
            // Cart riders are exactly Plain, Cargo and CargoSpecial; doors, guns, tools and the
            // other instant kinds never ride with a cart.
            return kind == EligKind.Plain || kind == EligKind.Cargo || kind == EligKind.CargoSpecial;
        }

        public static string Why(PhysGrabObject pgo)
        {
            if (pgo == null) return "null";
            string why;
            // Bypasses and does not update the cache, so it reflects the components the object has
            // right now.
            return Label(Compute(pgo, out why), why);
        }

        // prefab form: no live fields, the components themselves are inspected
        public static EligKind Describe(GameObject prefab, out string reason)
        {
            // Reason stays "null" only for a null prefab; every other path overwrites it.
            reason = "null";
            if (prefab == null) return EligKind.None;
            PhysGrabObject pgo = prefab.GetComponent<PhysGrabObject>();
            if (pgo == null)
            {
                reason = "no PhysGrabObject";
                return EligKind.None;
            }
            string why, script;
            // The prefab form passes live=false, so Classify checks component presence instead of
            // the PhysGrabObject's runtime fields.
            EligKind kind = Classify(pgo, false, out why, out script);
            if (kind == EligKind.None)
                reason = why;
            else
                reason = SettingName(kind) + (script != null ? ": " + script : "")
                    + (string.IsNullOrEmpty(why) || why == script ? "" : " (" + why + ")");
            return kind;
        }

        /// <summary>
        /// Setting names shown to the user; None, and any kind not listed, maps to "vanilla".
        /// </summary>
        public static string SettingName(EligKind k)
        {
            switch (k)
            {
                case EligKind.Plain: return "Hand Authority";
                case EligKind.Cargo: return "Cart Authority (cargo only)";
                case EligKind.CargoSpecial: return "Instant Special Items (cargo otherwise)";
                case EligKind.Door: return "Instant Doors";
                case EligKind.Special: return "Instant Special Items";
                case EligKind.Gun: return "Instant Guns";
                case EligKind.Tool: return "Instant Tools & Weapons";
                case EligKind.Melee: return "Instant Melee Weapons";
                case EligKind.Head: return "Instant Death Heads";
                case EligKind.TrapValuable: return "Instant Trap Valuables";
                case EligKind.ActiveTrap: return "Instant Active Trap Valuables (Experimental)";
                default: return "vanilla";
            }
        }

        /// <summary>
        /// Log text for KindOf and Why; only Cargo, CargoSpecial and refusals include the why
        /// string.
        /// </summary>
        private static string Label(EligKind k, string why)
        {
            switch (k)
            {
                case EligKind.Plain: return "eligible";
                case EligKind.Cargo: return "cargo only (" + why + ")";
                case EligKind.CargoSpecial: return "cargo only, grab with Instant Special Items (" + why + ")";
                case EligKind.Door: return "door (Instant Doors)";
                case EligKind.Special: return "special item (Instant Special Items)";
                case EligKind.Gun: return "gun (Instant Guns)";
                case EligKind.Tool: return "tool (Instant Tools & Weapons)";
                case EligKind.Melee: return "melee weapon (Instant Melee Weapons)";
                case EligKind.Head: return "death head (Instant Death Heads)";
                case EligKind.TrapValuable: return "trap valuable (Instant Trap Valuables)";
                case EligKind.ActiveTrap: return "active trap valuable (Instant Active Trap Valuables)";
                default: return "no (" + why + ")";
            }
        }

        private static EligKind Compute(PhysGrabObject pgo, out string why)
        {
            why = "";
            if (pgo.rb == null)
            {
                why = "no rigidbody";
                return EligKind.None;
            }
            // Falls back to GetComponent when the field is unset; a view ID of 0 counts the same
            // as no view at all.
            PhotonView view = pgo.photonView != null ? pgo.photonView : pgo.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0)
            {
                why = "no view";
                return EligKind.None;
            }
            if (pgo.photonTransformView == null)
            {
                why = "no PTV";
                return EligKind.None;
            }
            // These cheap field checks run before Classify so enemies and players are never
            // scanned.
            if (pgo.isEnemy || pgo.isPlayer)
            {
                why = "enemy/player";
                return EligKind.None;
            }
            string script;
            return Classify(pgo, true, out why, out script);
        }

        /// <summary>
        /// The scan loop only gathers flags and the first script name of each group; the ordered
        /// rules after it decide, with denials first, then door, gun, tool, special item and
        /// finally valuable or cart.
        /// </summary>
        private static EligKind Classify(PhysGrabObject pgo, bool live, out string why, out string script)
        {
            why = "";
            script = null;
            GameObject root = pgo.gameObject;
            if (!live)
            {
                // Prefab form: component presence replaces the live checks in Compute, with
                // EnemyRigidbody or PlayerTumble standing in for the enemy and player flags.
                if (root.GetComponent<Rigidbody>() == null) { why = "no rigidbody"; return EligKind.None; }
                if (root.GetComponent<PhotonView>() == null) { why = "no view"; return EligKind.None; }
                if (root.GetComponent<PhotonTransformView>() == null) { why = "no PTV"; return EligKind.None; }
                if (root.GetComponent<EnemyRigidbody>() != null || root.GetComponent<PlayerTumble>() != null)
                {
                    why = "enemy/player";
                    return EligKind.None;
                }
            }

            // Parsed as (live && flag) || component, so the prefab form judges melee and gun only
            // by the ItemMelee and ItemGun components.
            bool melee = live && pgo.isMelee || root.GetComponent<ItemMelee>() != null;
            bool gun = live && pgo.isGun || root.GetComponent<ItemGun>() != null;
            bool hasValuable = false, hasCart = false, hasNotValuable = false, hasGrabArea = false;
            bool hinge = false, special = false, gunLogic = false, toolUncheckedArea = false;
            bool specialOffCart = false, musical = false;
            string cargo = null;
            EligKind tool = EligKind.None;
            string toolScript = null, aux = null, specialScript = null, gunScript = null, syncedEvent = null;

            // The prefab form allocates its own list, leaving Scratch to live calls.
            List<MonoBehaviour> behaviours = live ? Scratch : new List<MonoBehaviour>(32);
            behaviours.Clear();
            // The true argument includes inactive children, so disabled logic anywhere under the
            // object still counts.
            pgo.GetComponentsInChildren<MonoBehaviour>(true, behaviours);
            for (int i = 0; i < behaviours.Count; i++)
            {
                MonoBehaviour mb = behaviours[i];
                if (mb == null) continue;
                Type type = mb.GetType();
                string name = type.Name;
                // These markers are set without continue, so they still pass the deny walk below,
                // where the Allowed set exempts them.
                if (name == "ValuableObject") hasValuable = true;
                else if (name == "PhysGrabCart") hasCart = true;
                else if (name == "NotValuableObject") hasNotValuable = true;
                else if (name == "PhysGrabObjectGrabArea") hasGrabArea = true;

                // Only non-namespaced types are matched against the known lists; any match ends
                // with continue and skips the deny walk for that behaviour.
                if (string.IsNullOrEmpty(type.Namespace))
                {
                    if (CargoSafe.Contains(name))
                    {
                        if (cargo == null) cargo = name;
                        continue;
                    }
                    // A hinge counts only on the object's own GameObject; one on a child falls
                    // through to the deny walk, where PhysGrabHinge is in Denied.
                    if (name == "PhysGrabHinge" && mb.gameObject == root)
                    {
                        hinge = true;
                        continue;
                    }
                    if (SpecialSafe.Contains(name))
                    {
                        special = true;
                        if (specialScript == null) specialScript = name;
                        // Any special script other than equip, toggle or battery marks the object
                        // as unfit to share with a cart.
                        if (!CartItemSafe(name)) specialOffCart = true;
                        continue;
                    }
                    if (GunSafe.Contains(name))
                    {
                        gunLogic = true;
                        if (gunScript == null) gunScript = name;
                        continue;
                    }
                    EligKind toolKind = ToolItems.PrimaryKind(name);
                    if (toolKind != EligKind.None)
                    {
                        // With several tool scripts, the one whose kind orders highest wins and
                        // names the script.
                        if (toolKind > tool)
                        {
                            tool = toolKind;
                            toolScript = name;
                        }
                        // One tool script without a checked grab area is enough to deny a grab
                        // area later.
                        if (!ToolItems.GrabAreaChecked(name)) toolUncheckedArea = true;
                        continue;
                    }
                    if (ToolItems.IsAux(name))
                    {
                        if (aux == null) aux = name;
                        continue;
                    }
                    // Recorded rather than judged here: whether a synced event denies depends on
                    // the tool kind found over the whole scan.
                    if (name == "SyncedEventTimer" || name == "SyncedEventRandom")
                    {
                        if (syncedEvent == null) syncedEvent = name;
                        continue;
                    }
                    if (name == "MusicalValuableLogic")
                    {
                        musical = true;
                        continue;
                    }
                    // Only once the revolver is ready; otherwise the name starts with "Item" and
                    // the deny walk rejects it.
                    if (name == "ItemGunRevolver" && ToolItems.RevolverReady)
                    {
                        gunLogic = true;
                        if (gunScript == null) gunScript = name;
                        continue;
                    }
                }

                // the behaviour and its game base classes
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                {
                    if (IsDeniedName(t.Name, t.Namespace))
                    {
                        // The first denied name becomes the reason and ends classification at
                        // once.
                        why = t.Name;
                        behaviours.Clear();
                        return EligKind.None;
                    }
                }
            }
            behaviours.Clear();

            // Synced events deny unless the tool kind orders at or above TrapValuable.
            if (syncedEvent != null && tool < EligKind.TrapValuable)
            {
                why = syncedEvent;
                return EligKind.None;
            }
            // Auxiliary scripts are accepted only beside a primary tool script.
            if (aux != null && tool == EligKind.None)
            {
                why = aux;
                return EligKind.None;
            }
            // A melee object must be classed as the Melee tool kind, or it is refused.
            if (melee && tool != EligKind.Melee)
            {
                why = "melee";
                return EligKind.None;
            }
            // Example: a grab area with no cart and no tool is refused unless it is a musical
            // valuable (MusicalValuableLogic plus ValuableObject); with a tool it is refused only
            // when a tool script left the grab area unchecked.
            if (hasGrabArea && !hasCart && (tool == EligKind.None ? !(musical && hasValuable) : toolUncheckedArea))
            {
                why = "grab area on non-cart";
                return EligKind.None;
            }
            if (hinge)
            {
                // A hinge becomes a door only when no cart, gun, special item, cargo or tool logic
                // sits beside it.
                if (hasCart || gunLogic || special || cargo != null || tool != EligKind.None)
                {
                    why = "hinge with other logic";
                    return EligKind.None;
                }
                script = "PhysGrabHinge";
                return EligKind.Door;
            }
            if (gunLogic)
            {
                // Gun logic needs the gun flag as well, and no cart, cargo or tool logic.
                if (hasCart || cargo != null || !gun || tool != EligKind.None)
                {
                    why = "gun with other logic";
                    return EligKind.None;
                }
                script = gunScript;
                return EligKind.Gun;
            }
            // Reached only without recognised gun logic, so an unrecognised gun is refused.
            if (gun)
            {
                why = "gun";
                return EligKind.None;
            }
            if (tool != EligKind.None)
            {
                if (hasCart || cargo != null)
                {
                    why = "tool logic on a cart / with cargo-only logic";
                    return EligKind.None;
                }
                script = toolScript;
                // A host-only note goes into why but does not change the returned tool kind.
                string note = ValuableItems.HostOnlyNote(toolScript);
                if (note != null) why = "host only while " + note;
                return tool;
            }
            if (special)
            {
                // Groups as (cart and off-cart special) or cargo: cargo logic always refuses here,
                // while a cart refuses only non equip/toggle/battery scripts.
                if (hasCart && specialOffCart || cargo != null)
                {
                    why = "item logic on a cart / with cargo-only logic";
                    return EligKind.None;
                }
                script = specialScript;
                return EligKind.Special;
            }
            if (hasCart || hasValuable || hasNotValuable)
            {
                // Carts, valuables and non-valuables with none of the logic above become Plain.
                if (cargo == null) return EligKind.Plain;
                if (hasCart)
                {
                    why = cargo + " on a cart";
                    return EligKind.None;
                }
                why = cargo;
                script = cargo;
                // The monkey box always, and the instrument only once its feature is ready, become
                // CargoSpecial; other cargo stays Cargo.
                if (cargo == "MonkeyBox" || (cargo == "ValuableMusicInstrument" && ToolItems.InstrumentReady))
                    return EligKind.CargoSpecial;
                return EligKind.Cargo;
            }
            // Anything without a valuable, cart, non-valuable marker or recognised script is
            // refused.
            why = "not a valuable, cart, plain prop, door or known item";
            return EligKind.None;
        }

        // item behaviours that may sit on a cart
        private static bool CartItemSafe(string n)
        {
            // The three special scripts that leave specialOffCart unset.
            return n == "ItemEquippable" || n == "ItemToggle" || n == "ItemBattery";
        }

        // only game (non-namespaced) behaviours can deny
        private static bool IsDeniedName(string n, string ns)
        {
            // Order matters: the Allowed exemption beats every pattern, and the Valuable checks
            // return before the Enemy prefix check, so "EnemyValuable" passes through
            // SafeValuables while "EnemyFoo" is denied.
            if (!string.IsNullOrEmpty(ns)) return false;
            if (Allowed.Contains(n)) return false;
            if (n.StartsWith("Item", StringComparison.Ordinal)) return true;
            if (n.StartsWith("Valuable", StringComparison.Ordinal)) return !SafeValuables.Contains(n);
            if (n.EndsWith("Valuable", StringComparison.Ordinal)) return !SafeValuables.Contains(n);
            if (n.EndsWith("Trap", StringComparison.Ordinal)) return true;
            if (n.StartsWith("Enemy", StringComparison.Ordinal) || n.StartsWith("Player", StringComparison.Ordinal)) return true;
            return Denied.Contains(n);
        }

        // Logic that is never handed over by hand: Cargo, or CargoSpecial for the monkey box
        // and an instrument once its feature is ready. On a cart it is not eligible at all.
        private static readonly HashSet<string> CargoSafe = new HashSet<string>(StringComparer.Ordinal)
        {
            "ValuableMusicInstrument",
            "MonkeyBox",
        };

        // Item behaviours handed over under Instant Special Items. On a cart only the
        // equip/toggle/battery ones are allowed; cargo-only logic beside them denies.
        private static readonly HashSet<string> SpecialSafe = new HashSet<string>(StringComparer.Ordinal)
        {
            "ItemEquippable", "ItemToggle", "ItemBattery", "ItemLight", "ItemVolume",
            "ItemEquipCube", "ItemDuckBucket", "ItemHealthPack", "ItemGrenade",
            "ItemGrenadeExplosive", "ItemGrenadeShockwave", "ItemGrenadeStun",
            "ItemGrenadeDuctTaped", "ItemGrenadeHuman", "ItemMine", "ItemMineExplosive",
            "ItemMineStun", "ItemMineTrigger", "ItemOrb", "ItemOrbBattery", "ItemOrbFeather",
            "ItemOrbHeal", "ItemOrbIndestructible", "ItemOrbMagnet", "ItemOrbTorque",
            "ItemOrbZeroGravity", "ItemTracker",
        };

        // Guns handed over under Instant Guns when no other logic is present.
        private static readonly HashSet<string> GunSafe = new HashSet<string>(StringComparer.Ordinal)
        {
            "ItemGun", "ItemGunLaser", "ItemGunTranq"
        };

        // Game behaviours that never deny, even when their name matches a denied pattern.
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            "PhysGrabObject", "PhysGrabObjectImpactDetector", "PhysGrabObjectCollider",
            "PhysGrabCart", "PhysGrabInCart", "PhysGrabObjectGrabArea",
            "ValuableObject", // analysed in Classify
            "NotValuableObject",
            "ItemAttributes",
            "RoomVolumeCheck", "MapCustom", "HurtCollider",
            "ValuableDiscover", "ValuableDiscoverCustom", "ValuableDiscoverGraphic",
            "PhysAudio", "PhysAttribute", "Durability",
            "PlayerPhysRiderPoint",
            "ItemGunMuzzleFlash",
            "PlayerMaterial", "EnemyValuableExplosion", "ItemGunBullet"
        };
        // only harmless Valuable* meshes/celebration/tracking helpers pass the Valuable name check.
        // These are observers or visuals, not gameplay authority.
        private static readonly HashSet<string> SafeValuables = new HashSet<string>(StringComparer.Ordinal)
        {
            "ValuableCamera", "ValuableEyeOfOrpigox", "ValuableForeverCandle", "ValuableLevitationPotion", "ValuableLovePotion",
            "ValuablePills", "ValuablePropSwitch", "ValuableRattleSnake", "ValuableSawBlade", "ValuableSpiderPotion",
            "ValuableSprings", "ValuableTeethBot", "ValuableDesertSnowGlobe", "ValuableExtracting", "ValuableVolumeDebugDisplay",
            "EnemyValuable", "MapValuable", "MoneyValuable", "PowerCrystalValuable", "SurplusValuable"
        };
        // Game behaviours with gameplay logic that stays with the host.
        private static readonly HashSet<string> Denied = new HashSet<string>(StringComparer.Ordinal)
        {
            "PhysGrabHinge", "StaticGrabObject",
            "Trap", "BreakableFloor", "BreakableFloorTrigger", "BreakableWall",
            "KineticUngrabbablePhysGrabObject", "CosmeticShopMachine", "CosmeticWorldObject",
            "DeathPitForce", "FloaterAttackLogic", "Larva", "LarvaPimpleSpawner",
            "LevitationSphere", "MineCart", "MuseumMegaSemiBot", "MuseumPropMoneyHead",
            "MuseumLaserLogic", "MonkeyBox", "FlatScreenTV", "PaperInteraction",
            "KnowledgePlatform", "RockSlide", "RockSlideRock", "SemiAffectBounce",
            "SemiAffectExploding", "SemiAffectTorque", "SemiAffectZeroGravity",
            "SemiAreaOfEffect", "SemiMounting", "SemiShipZone", "ShopKeeper",
            "ShopKeycard", "ShopKeycardDoor", "ShopRadio", "SlowProjectile",
            "SlowWalkerAttack", "ToiletFun", "WizardAquaHabitat", "Cauldron",
            "ChargingStation", "BirthdayBoyBalloon", "AnimatronicScene",
            "ArenaRaceTrackPiece", "ExtractionHalloweenPumpkin", "ExtractionHalloweenTower",
            "PhysGrabObjectComponentInsideBoxChecker", "UpgradeStand",
            "VacuumSpot",
            // synced event timers/randomisers are host objects
            "SyncedEventRandom", "SyncedEventTimer",
            "TruckScreenText",
        };
    }
}
