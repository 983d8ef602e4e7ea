using HarmonyLib;
using UnityEngine;
using NetworkSync.Authority;

namespace NetworkSync.Patches
{
    // Impact interception host side. Each vanilla impact/break method runs on
    // clients too (CollisionImpact RPC relay), but a PvP hit there is a no-op, so
    // routing every client copy to one host handler dedupes to exactly one collector
    // report and one player hit. Prefix false = replace: the vanilla body (particles,
    // audio, counters) is skipped. Outside a recorded window Intercepting
    // is false and every prefix is a plain pass-through.
    [HarmonyPatch]
    internal static class ImpactInterceptPatches
    {
        // lvl.ordinal = Medium 2, Heavy 3 -- the host re-derives relay strength and
        // collector weight from these exact ordinals, so map a relabeled level back.
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactHeavy")]
        [HarmonyPrefix]
        private static bool ImpactHeavy(PhysGrabObjectImpactDetector __instance, float force, Vector3 contactPoint)
            => !ImpactCtx.Intercepting || ImpactCtx.OnImpact(__instance, ImpactForward.KImpactHeavy, force, contactPoint);

        /// <summary>
        /// When Intercepting is set, OnImpact's return value decides whether the vanilla body also
        /// runs. True lets it run; false replaces it.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactMedium")]
        [HarmonyPrefix]
        private static bool ImpactMedium(PhysGrabObjectImpactDetector __instance, float force, Vector3 contactPoint)
            => !ImpactCtx.Intercepting || ImpactCtx.OnImpact(__instance, ImpactForward.KImpactMedium, force, contactPoint);

        /// <summary>
        /// Light is ordinal 1. The break levels continue at 4 to 6, so impacts and breaks share one
        /// numbering in the host handler.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "ImpactLight")]
        [HarmonyPrefix]
        private static bool ImpactLight(PhysGrabObjectImpactDetector __instance, float force, Vector3 contactPoint)
            => !ImpactCtx.Intercepting || ImpactCtx.OnImpact(__instance, ImpactForward.KImpactLight, force, contactPoint);

        /// <summary>
        /// BreakHeavy is the only break that forwards minimumValue. Medium and Light send 0f
        /// because their vanilla signatures carry no minimum.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakHeavy")]
        [HarmonyPrefix]
        private static bool BreakHeavy(PhysGrabObjectImpactDetector __instance, Vector3 contactPoint, float minimumValue)
            => !ImpactCtx.Intercepting || ImpactCtx.OnBreak(__instance, ImpactForward.KBreakHeavy, contactPoint, minimumValue);

        /// <summary>
        /// Medium break is ordinal 5. Keep it between Light (4) and Heavy (6).
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakMedium")]
        [HarmonyPrefix]
        private static bool BreakMedium(PhysGrabObjectImpactDetector __instance, Vector3 contactPoint)
            => !ImpactCtx.Intercepting || ImpactCtx.OnBreak(__instance, ImpactForward.KBreakMedium, contactPoint, 0f);

        /// <summary>
        /// Light break is ordinal 4, one above the heaviest impact (3).
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakLight")]
        [HarmonyPrefix]
        private static bool BreakLight(PhysGrabObjectImpactDetector __instance, Vector3 contactPoint)
            => !ImpactCtx.Intercepting || ImpactCtx.OnBreak(__instance, ImpactForward.KBreakLight, contactPoint, 0f);

        // Mass-driven break: skipped inside the window.
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
        [HarmonyPrefix]
        private static bool Break() => !ImpactCtx.Intercepting;

        // PlayerHurt transport (PvP): damage + vanilla damage impulse applied
        // once through the intercept handlers.
        [HarmonyPatch(typeof(PlayerHealth), "HurtOther")]
        [HarmonyPrefix]
        private static bool HurtOther(PlayerHealth __instance, int damage)
            => !ImpactCtx.Intercepting || ImpactCtx.OnPlayerHurt(__instance.playerAvatar, damage);

        /// <summary>
        /// No instance is taken here, so the freeze handler receives only the duration and no
        /// avatar.
        /// </summary>
        [HarmonyPatch(typeof(PlayerHealth), "HurtFreezeOverride")]
        [HarmonyPrefix]
        private static bool HurtFreezeOverride(float _time)
            => !ImpactCtx.Intercepting || ImpactCtx.OnPlayerFreeze(_time);

        /// <summary>
        /// The avatar comes from the tumble component, so the handler knows which player would fall
        /// over.
        /// </summary>
        [HarmonyPatch(typeof(PlayerTumble), "TumbleRequest")]
        [HarmonyPrefix]
        private static bool TumbleRequest(PlayerTumble __instance)
            => !ImpactCtx.Intercepting || ImpactCtx.OnPlayerTumble(__instance.playerAvatar);

        /// <summary>
        /// This is skipped outright inside the window; no handler sees the override time.
        /// </summary>
        [HarmonyPatch(typeof(PlayerTumble), "TumbleOverrideTime")]
        [HarmonyPrefix]
        private static bool TumbleOverrideTime() => !ImpactCtx.Intercepting;

        // Inside the window the intercepted object itself keeps vanilla FreezeForces;
        // a freeze on any other object is routed to the player-freeze handler.
        [HarmonyPatch(typeof(PhysGrabObject), "FreezeForces")]
        [HarmonyPrefix]
        private static bool FreezeForces(PhysGrabObject __instance, float _time)
            => !ImpactCtx.Intercepting || __instance == ImpactCtx.Pgo
                || ImpactCtx.OnPlayerFreeze(_time);

        // ShopKeeper hit on a player -- host path skipped inside the window.
        [HarmonyPatch(typeof(SemiFunc), "PlayerShopKeeperPhysObjectHitPlayerHost")]
        [HarmonyPrefix]
        private static bool ShopKeeperHit() => !ImpactCtx.Intercepting;

        // Enemy impact: routed to the intercept handler inside the window.
        [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
        [HarmonyPrefix]
        private static bool EnemyHurt(EnemyHealth __instance, int _damage)
            => !ImpactCtx.Intercepting || ImpactCtx.OnEnemyHurt(__instance, _damage);

        // Enemy stun is Intercepting-scoped like every other impact gate,
        // so it never fires from a replayed impact inside the window.
        [HarmonyPatch(typeof(EnemyStateStunned), "Set")]
        [HarmonyPrefix]
        private static bool EnemyStun() => !ImpactCtx.Intercepting;
    }
}
