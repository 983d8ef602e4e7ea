/*
 * Postfixes on drone and orb effect loops apply the same physics overrides again to targets that
 * this machine owns and simulates, once per Update or FixedUpdate call while the effect holds.
 * EffectMirror supplies the shared pieces: the Possible switch that every postfix checks first,
 * target filters built on ToolGates.OwnerClient, and reporting under the "effects" area. Drone
 * postfixes act on the single magnet target. Orb postfixes walk the orb's objectAffected list and
 * skip the orb's own object. Any exception is caught and reported, so the game's own method result
 * is left untouched.
 */
using System;
using HarmonyLib;
using UnityEngine;
using NetworkSync.Authority;
using NetworkSync.Core;

namespace NetworkSync.Patches
{
    // Tool effect loops act on the objects they target; a claimed object is simulated by
    // the machine that owns it, so these postfixes re-apply the same effects there for
    // targets this machine owns.
    internal static class EffectMirror
    {
        public const string Area = "effects";
        /// <summary>
        /// False while no authority entries are active or Safe has disabled the effects area, which
        /// makes every postfix here return at once.
        /// </summary>
        internal static bool Possible =>
            AuthorityCore.ActiveCount > 0 && !Safe.IsDisabled(Area);
        /// <summary>
        /// Returns null when the drone is missing, equipped, not activated, or its magnet is off,
        /// or when this client does not own the target; a null equippable counts as not equipped.
        /// </summary>
        internal static PhysGrabObject DroneTarget(ItemDrone d, ItemEquippable eq)
        {
            if (!d || (eq && eq.isEquipped) || !d.itemActivated || !d.magnetActive) return null;
            var target = d.magnetTargetPhysGrabObject;
            return target && ToolGates.OwnerClient(target) ? target : null;
        }
        /// <summary>
        /// Accepts a live object other than the orb itself, and only if this client owns it.
        /// </summary>
        internal static bool OrbTarget(PhysGrabObject item, PhysGrabObject self) =>
            item && item != self && ToolGates.OwnerClient(item);
        internal static void Report(Exception ex) => Safe.Report(Area, ex);
    }

    // ---- drone physics effects -------------------------------------------------------
    [HarmonyPatch(typeof(ItemDroneFeather), "FixedUpdate")]
    internal static class DroneFeatherOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemDroneFeather __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var target = EffectMirror.DroneTarget(__instance.itemDrone, __instance.itemEquippable);
                if (!target) return;
                // Same values as the orb feather postfix, so both tools give a target the same
                // mass, drag and angular drag.
                target.OverrideMass(1f, 0.1f);
                target.OverrideDrag(1f, 0.1f);
                target.OverrideAngularDrag(5f, 0.1f);
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ItemDroneZeroGravity), "Update")]
    internal static class DroneZeroGravityOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemDroneZeroGravity __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var target = EffectMirror.DroneTarget(__instance.itemDrone, __instance.itemEquippable);
                if (!target) return;
                // Lower drag than the orb version, which uses 0.5 instead of 0.1.
                target.OverrideDrag(0.1f, 0.1f);
                target.OverrideAngularDrag(0.1f, 0.1f);
                target.OverrideZeroGravity(0.1f);
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ItemDroneIndestructible), "Update")]
    internal static class DroneIndestructibleOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemDroneIndestructible __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var target = EffectMirror.DroneTarget(__instance.itemDrone, __instance.itemEquippable);
                if (!target) return;
                target.OverrideIndestructible(0.1f);
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    // Torque drone: the magnet math runs on the owner's machine, pulling the target toward
    // the drone owner's avatar; skipped while that avatar is disabled.
    [HarmonyPatch(typeof(ItemDroneTorque), "FixedUpdate")]
    internal static class DroneTorqueOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemDroneTorque __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var drone = __instance.itemDrone;
                var target = EffectMirror.DroneTarget(drone, __instance.itemEquippable);
                // Enemies are skipped by the torque effect.
                if (!target || target.isEnemy) return;
                var owner = drone.droneOwner;
                // No pull is applied without an owner avatar or while it is disabled.
                if (!owner || owner.isDisabled) return;
                var rb = target.rb;
                // Kinematic bodies are skipped, since Unity applies no force to them.
                if (!rb || rb.isKinematic) return;
                Transform ownerTransform = owner.transform;
                // Height is ignored, so a target directly above the owner counts as distance zero.
                float flatDistance = Vector3.Distance(
                    new Vector3(rb.position.x, 0f, rb.position.z),
                    new Vector3(ownerTransform.position.x, 0f, ownerTransform.position.z));
                Vector3 normalized = (ownerTransform.position - rb.position).normalized;
                float strength = 2f;
                float clampedMass = Mathf.Clamp(rb.mass, 0.2f, 1f);
                float slowRadius = clampedMass * 2f;
                // Inside slowRadius the strength ramps down: at mass 0.5 the radius is 1, so a
                // distance of 0.8 gives (0.8 - 0.5) / 1 = 0.3, and 0.5 or less gives 0; outside
                // the radius it stays 2.
                if (flatDistance < slowRadius)
                    strength = Mathf.Clamp(flatDistance - clampedMass, 0f, slowRadius) / slowRadius;
                Vector3 torque = SemiFunc.PhysFollowDirection(rb.transform, normalized, rb, 10f) * strength;
                // Torque and force are divided by the unclamped mass, so heavier targets react
                // less.
                rb.AddTorque(torque * 5f / rb.mass, ForceMode.Force);
                Vector3 pull = SemiFunc.PhysFollowPosition(rb.position, rb.position + normalized, rb.linearVelocity, 10f) * strength;
                rb.AddForce(pull * 2f / rb.mass);
                // Fragility is overridden on every call while the target is pulled.
                target.OverrideFragility(0.65f);
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    // ---- orb physics effects ---------------------------------------------------------
    [HarmonyPatch(typeof(ItemOrbFeather), "Update")]
    internal static class OrbFeatherOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemOrbFeather __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var orb = __instance.itemOrb;
                if (!orb || !orb.itemActive) return;
                var affected = orb.objectAffected;
                // objectAffected is read from the orb, so this loop only sees targets the orb has
                // collected.
                for (int i = 0; i < affected.Count; i++)
                {
                    var target = affected[i];
                    if (!EffectMirror.OrbTarget(target, __instance.physGrabObject)) continue;
                    target.OverrideMass(1f, 0.1f);
                    target.OverrideDrag(1f, 0.1f);
                    target.OverrideAngularDrag(5f, 0.1f);
                }
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ItemOrbZeroGravity), "Update")]
    internal static class OrbZeroGravityOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemOrbZeroGravity __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var orb = __instance.itemOrb;
                if (!orb || !orb.itemActive) return;
                var affected = orb.objectAffected;
                for (int i = 0; i < affected.Count; i++)
                {
                    var target = affected[i];
                    if (!EffectMirror.OrbTarget(target, __instance.physGrabObject)) continue;
                    target.OverrideDrag(0.5f, 0.1f);
                    target.OverrideAngularDrag(0.5f, 0.1f);
                    target.OverrideZeroGravity(0.1f);
                }
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ItemOrbIndestructible), "Update")]
    internal static class OrbIndestructibleOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemOrbIndestructible __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var orb = __instance.itemOrb;
                if (!orb || !orb.itemActive) return;
                var affected = orb.objectAffected;
                for (int i = 0; i < affected.Count; i++)
                {
                    var target = affected[i];
                    if (!EffectMirror.OrbTarget(target, __instance.physGrabObject)) continue;
                    target.OverrideIndestructible(0.1f);
                }
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    [HarmonyPatch(typeof(ItemOrbTorque), "FixedUpdate")]
    internal static class OrbTorqueOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemOrbTorque __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var orb = __instance.itemOrb;
                if (!orb || !orb.itemActive) return;
                var affected = orb.objectAffected;
                for (int i = 0; i < affected.Count; i++)
                {
                    var target = affected[i];
                    if (!EffectMirror.OrbTarget(target, __instance.physGrabObject)) continue;
                    target.OverrideFragility(0.1f);
                    // Targets become fragile and get the sticky physic material while the orb acts
                    // on them.
                    target.OverrideMaterial(SemiFunc.PhysicMaterialSticky(), 0.1f);
                }
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }

    // Magnet orb: the owner machine pulls the affected targets it owns toward the orb and
    // carries them along with the orb's velocity.
    [HarmonyPatch(typeof(ItemOrbMagnet), "FixedUpdate")]
    internal static class OrbMagnetOnOwner
    {
        [HarmonyPostfix]
        static void Postfix(ItemOrbMagnet __instance)
        {
            if (!EffectMirror.Possible) return;
            try
            {
                var orb = __instance.itemOrb;
                var po = __instance.physGrabObject;
                // The orb needs its own rigidbody, because its velocity is copied onto each
                // target.
                if (!orb || !orb.itemActive || !po || !po.rb) return;
                var affected = orb.objectAffected;
                for (int i = 0; i < affected.Count; i++)
                {
                    var target = affected[i];
                    if (!EffectMirror.OrbTarget(target, po)) continue;
                    var rb = target.rb;
                    if (!rb || rb.isKinematic) continue;
                    var toOrb = po.transform.position - target.transform.position;
                    // Beyond 0.45 units the target is pulled with force mass × 10 clamped to
                    // 0.2–5: mass 0.3 gives 3, mass 1 gives 5.
                    if (toOrb.magnitude > 0.45f)
                        rb.AddForce(toOrb.normalized * Mathf.Clamp(rb.mass * 10f, 0.2f, 5f));
                    // Every step overwrites the target's velocity with the orb's, using
                    // po.rbVelocity in place of linearVelocity when the orb's body is kinematic.
                    rb.linearVelocity = po.rb.isKinematic ? po.rbVelocity : po.rb.linearVelocity;
                    target.OverrideZeroGravity(0.1f);
                }
            }
            catch (Exception ex) { EffectMirror.Report(ex); }
        }
    }
}
