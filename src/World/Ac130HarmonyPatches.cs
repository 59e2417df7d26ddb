/*
 * Harmony patches that tie game events and input to the briefcase spawner and sortie controller.
 * The postfix on the interaction raycast replaces the vanilla target with the nearest pickable
 * briefcase on the aim ray when nothing else blocks it. Other postfixes report wall breaks,
 * attacks on or by the King, wave ends and day/night phase changes to the spawner, and end-game to
 * the sortie controller. Prefixes return false to skip vanilla input handling while the local
 * player carries the case or the sortie blocks the body. Every postfix swallows its own
 * exceptions, so a mod failure leaves vanilla behaviour in place.
 */
using HarmonyLib;
using Mirror;
using GaltaRia.Combat;
using UnityEngine;

namespace GaltaRia.World
{
    [HarmonyPatch]
    internal static class Ac130HarmonyPatches
    {
        /// <summary>
        /// Re-ranks the interaction target so that an in-world briefcase hit by the
        /// player's aim ray wins over the vanilla target, unless another collider
        /// stands between the player and the case.
        /// </summary>
        [HarmonyPatch(typeof(PlayerInteraction), nameof(PlayerInteraction.RaycastForTarget))]
        [HarmonyPostfix]
        private static void PostfixRaycastForTarget(
            ref ICrosshairTarget __result,
            Transform ___raycastSource, FPSSettingsSO ___fpsSettingsSO)
        {
            // The empty catch keeps the vanilla __result if anything below throws.
            try
            {
                // The triple-underscore parameters are private fields that Harmony injects; if any
                // is missing, the vanilla target is kept.
                if (Ac130BriefcaseInteractable.All.Count == 0 || ___raycastSource == null
                    || ___fpsSettingsSO == null)
                    return;

                Ray ray = new Ray(___raycastSource.position, ___raycastSource.forward);

                Ac130BriefcaseInteractable best = null;
                // bestDist starts at float.MaxValue so the first hit always wins. The strict <
                // below means that on equal distances the earlier entry in All is kept.
                float bestDist = float.MaxValue;
                for (int i = 0; i < Ac130BriefcaseInteractable.All.Count; i++)
                {
                    Ac130BriefcaseInteractable ac = Ac130BriefcaseInteractable.All[i];
                    if (ac == null || !ac.CanBePickedUp)
                        continue;
                    // Each case is tested only within its own interaction distance. t is the
                    // distance along the ray, which is later used to size the occlusion check.
                    if (ac.AimHit(ray, ac.GetInteractionDistance(), out float t) && t < bestDist)
                    {
                        best = ac;
                        bestDist = t;
                    }
                }

                if (best != null)
                {
                    // Anything in front of the case blocks it, except the case itself
                    // and colliders under a player root.
                    bool occluded = false;
                    // The ray stops 0.12 short of the case hit, so only colliders clearly in front
                    // of it are counted. For example, a hit at t = 3.0 checks up to 2.88. ~0 tests
                    // every layer, and triggers are ignored.
                    RaycastHit[] aimHits = Physics.RaycastAll(ray, bestDist - 0.12f, ~0,
                        QueryTriggerInteraction.Ignore);
                    for (int a = 0; a < aimHits.Length; a++)
                    {
                        Collider c = aimHits[a].collider;
                        // Players, including the local body that casts the ray, never count as
                        // blockers.
                        if (c == null || c.gameObject == best.gameObject
                            || c.GetComponentInParent<FirstPersonController>() != null)
                            continue;
                        // A King holding the briefcase isn't an occluder.
                        if (best.State == BriefcaseState.KingHeld
                            && c.GetComponentInParent<King>() != null)
                            continue;
                        // One real blocker is enough to reject the case.
                        occluded = true;
                        break;
                    }
                    if (occluded)
                        best = null;
                }

                // __result is changed only for an unblocked case; otherwise the vanilla target
                // stands.
                if (best != null)
                    __result = best;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fires when a wall segment is destroyed and forwards it to the spawner.
        /// </summary>
        [HarmonyPatch(typeof(WallStats), nameof(WallStats.DestroySegment))]
        [HarmonyPostfix]
        private static void PostfixWallDestroySegment(WallStats __instance)
        {
            try
            {
                // With no spawner instance, nothing is reported.
                Ac130BriefcaseSpawner.Instance?.ServerOnWallBreached(__instance);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The method is named by string, so the parameter types written in the name must match the
        /// game's method or the patch cannot bind.
        /// </summary>
        [HarmonyPatch(typeof(King), "UserCode_CmdApplyDamage__DamageResult__WeaponType__NetworkIdentity__Vector3")]
        [HarmonyPostfix]
        private static void PostfixKingTakeDamage()
        {
            try
            {
                Ac130BriefcaseSpawner.Instance?.ServerOnKingAttacked();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A King attack reports the same event as damage to the King.
        /// </summary>
        [HarmonyPatch(typeof(King), nameof(King.LaunchAttack))]
        [HarmonyPostfix]
        private static void PostfixKingLaunchAttack()
        {
            try
            {
                Ac130BriefcaseSpawner.Instance?.ServerOnKingAttacked();
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(King), nameof(King.OnEndWave))]
        [HarmonyPostfix]
        private static void PostfixKingOnEndWave()
        {
            try
            {
                Ac130BriefcaseSpawner.Instance?.ServerOnWaveEnded();
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(DayNightManager), "OnSyncCurrentPhaseChanged")]
        [HarmonyPostfix]
        private static void PostfixCyclePhaseChanged(DayNightManager.CyclePhase old, DayNightManager.CyclePhase newPhase)
        {
            try
            {
                // Only Night and Day matter; other phases are ignored. Night reports a wave end,
                // as OnEndWave does, so the spawner may receive both.
                if (newPhase == DayNightManager.CyclePhase.Night)
                    Ac130BriefcaseSpawner.Instance?.ServerOnWaveEnded();
                else if (newPhase == DayNightManager.CyclePhase.Day)
                    Ac130BriefcaseSpawner.Instance?.ServerOnWaveStarted();
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(NetworkHelper), nameof(NetworkHelper.RPCEndGame))]
        [HarmonyPostfix]
        private static void PostfixRpcEndGame()
        {
            try
            {
                // Game end aborts any running sortie through the controller.
                Ac130SortieController.Instance?.ForceAbortAndSilenceAll();
            }
            catch
            {
            }
        }

        /// <summary>
        /// While the local player carries the AC-130 briefcase, suppress the vanilla
        /// "hold to release" arm/cancel cycle.
        /// </summary>
        [HarmonyPatch(typeof(PlayerEquipment), nameof(PlayerEquipment.StartHoldRelease))]
        [HarmonyPrefix]
        private static bool PrefixStartHoldRelease()
        {
            // A false return skips the original method. With no spawner, vanilla runs.
            return Ac130BriefcaseSpawner.Instance == null || !Ac130BriefcaseSpawner.Instance.IsLocalPlayerCarryingCase();
        }

        [HarmonyPatch(typeof(PlayerEquipment), nameof(PlayerEquipment.CancelHoldRelease))]
        [HarmonyPrefix]
        private static bool PrefixCancelHoldRelease()
        {
            // Blocking both start and cancel keeps the hold-release cycle from running in either
            // direction while the case is carried.
            return Ac130BriefcaseSpawner.Instance == null || !Ac130BriefcaseSpawner.Instance.IsLocalPlayerCarryingCase();
        }

        /// <summary>
        /// Local-player Update is skipped entirely while the sortie controller blocks
        /// the local player's body (see Ac130SortieController.IsBlockingLocalPlayerBody).
        /// </summary>
        [HarmonyPatch(typeof(FirstPersonController), "Update")]
        [HarmonyPrefix]
        private static bool PrefixLocalPlayerUpdate(FirstPersonController __instance)
        {
            // Only the local player's controller is frozen; remote players' Update still runs.
            if (__instance != null && __instance.isLocalPlayer
                && Ac130SortieController.Instance != null
                && Ac130SortieController.Instance.IsBlockingLocalPlayerBody)
                return false;
            return true;
        }

        [HarmonyPatch(typeof(PlayerInteraction), nameof(PlayerInteraction.OnPrimaryAction))]
        [HarmonyPrefix]
        private static bool PrefixPrimaryAction()
        {
            // The sortie body block is checked first, then carrying.
            if (Ac130SortieController.Instance != null
                && Ac130SortieController.Instance.IsBlockingLocalPlayerBody)
                return false;
            // A briefcase in hand must never get shot or used as anything else.
            if (Ac130BriefcaseSpawner.Instance != null && Ac130BriefcaseSpawner.Instance.IsLocalPlayerCarryingCase())
                return false;
            return true;
        }

        [HarmonyPatch(typeof(PlayerInteraction), nameof(PlayerInteraction.OnSecondaryAction))]
        [HarmonyPrefix]
        private static bool PrefixSecondaryAction()
        {
            // Unlike the primary action, carrying the case does not block this one; only the
            // sortie body block does.
            if (Ac130SortieController.Instance != null
                && Ac130SortieController.Instance.IsBlockingLocalPlayerBody)
                return false;
            return true;
        }
    }
}
