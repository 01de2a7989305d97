/*
 * Turns archers marked as musketeers into direct-fire shooters by patching the game's archery,
 * arrow and shield code with Harmony. When a musketeer shoots, the Shoot prefix picks a muzzle or
 * default origin, checks for a straight, unblocked, led line to the target, and swaps the
 * projectile settings for the shared Shot instance. Later patches recognise a round only by that
 * reference: the shot audio filter, the arrow launch, IsRound and the shield. The Shoot postfix
 * sets a five-second cooldown and passes the reload end and the reserved target to other
 * components. AimAt is replaced so the bow points along the same straight, led line that the round
 * will fly.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.Ballistics;
using static Voxels.TowerDefense.Ballistics.LineOfSight;

namespace BadNorth.Musketeers {
    static class MusketeerCombat {
        const float Speed = 32;
        const float FlightTime = 0.45f;
        const float RangeMultiplier = 1.15f;
        const float MaxRange = 14.4f;
        const float ShieldDamageMultiplier = 0.75f;

        /// <summary>
        /// Normalizes the led offset and scales it, so the result always has length 32 whatever the
        /// distance, or is zero when the offset is zero.
        /// </summary>
        internal static Vector3 AimVelocity(Vector3 origin, Vector3 target, Vector3 targetVelocity) {
            return LedOffset(origin, target, targetVelocity).normalized * Speed;
        }

        /// <summary>
        /// Leads the target by its velocity over the estimated flight time, capped at 0.45 s. For
        /// example, a target 8 units away gives 8/32 = 0.25 s, so moving at 2 units/s it is led by
        /// 0.5 units; at 20 units the 0.625 s estimate is capped to 0.45 s.
        /// </summary>
        static Vector3 LedOffset(Vector3 origin, Vector3 target, Vector3 targetVelocity) {
            var current = target - origin;
            var flightTime = Mathf.Min(FlightTime, current.magnitude / Speed);
            return current + targetVelocity * flightTime;
        }

        /// <summary>
        /// Prefers the centre of the enabled collider's bounds and falls back to chestPos when
        /// there is no collider or it is disabled.
        /// </summary>
        internal static Vector3 AimPoint(Agent enemy) {
            var body = enemy.col;
            return body && body.enabled ? body.bounds.center : enemy.chestPos;
        }

        /// <summary>
        /// Merges both sight masks with the longship modules, so the same cover layers count
        /// whether the round is rising or falling.
        /// </summary>
        internal static LayerMask CoverMask(LayerMask near, LayerMask far) {
            return near | far | LayerMaster.longshipModulesMask;
        }

        internal const float ReloadSeconds = 5;

        /// <summary>
        /// For example, a native radius of 10 becomes 11.5, while 13 would become 14.95 and is
        /// capped to 14.4.
        /// </summary>
        internal static float ExtendRange(float nativeRange) {
            return Mathf.Min(nativeRange * RangeMultiplier, MaxRange);
        }

        // Reject an aim line the round could not actually fly, so fire is never wasted.
        internal static bool TryGetClearAim(Vector3 origin, Sight sight, float range, out Vector3 velocity) {
            velocity = Vector3.zero;
            var enemy = sight.agent;
            if (!MusketeerTargeting.IsAvailable(enemy)) return false;

            // The distance and cover checks use the predicted position, not the target's current
            // one.
            var flight = LedOffset(origin, AimPoint(enemy), enemy.navPos.velocity);
            var distance = flight.magnitude;
            // A near-zero distance is rejected because the velocity below divides by it, and the
            // caller's range can never exceed MaxRange.
            if (distance < 0.001f || distance > Mathf.Min(range, MaxRange)) {
                return false;
            }
            // Adding agent bodies means any other unit on the line blocks the shot; a hit counts
            // as clear only when the collider it struck carries the target's own Agent.
            var mask = CoverMask(sight.mask0, sight.mask1) | LayerMaster.viBodies.mask;
            if (UnityEngine.Physics.Raycast(origin, flight, out var hit, distance, mask)
                && hit.collider.GetComponent<Agent>() != enemy) {
                return false;
            }
            // Scales the flight vector to length Speed, the same result as normalizing it and
            // multiplying.
            velocity = flight * (Speed / distance);
            return true;
        }

        /// <summary>
        /// Damage 10 becomes 20 and knockback 1 becomes 2.4.
        /// </summary>
        internal static AttackSettings Boost(AttackSettings original) {
            original.damage *= 2;
            original.knockback *= 2.4f;
            return original;
        }

        // Runtime field, found once instead of by name on every call
        static readonly FieldInfo ArrowSettings =
            AccessTools.Field(typeof(Shootable), "projectileSettings");

        // Zero drag and gravity keep the flight dead straight, which is what a ball must do
        internal static readonly ProjectileSettings Shot =
            new ProjectileSettings { minSpeed = Speed, maxSpeed = Speed, drag = 0, gravity = 0 };

        /// <summary>
        /// The object cast forces a reference comparison with the shared Shot instance, and a null
        /// or destroyed arrow yields false.
        /// </summary>
        internal static bool IsRound(Arrow arrow) {
            return arrow && ArrowSettings.GetValue(arrow) == (object)Shot;
        }

        [HarmonyPatch(typeof(IslandGameplayManager), nameof(IslandGameplayManager.RequestCombatAudio), typeof(string), typeof(GameObject))]
        static class SuppressBowDraw {
            /// <summary>
            /// Returning false skips the native call, but only for the draw sound on a musketeer;
            /// any other event, or a missing object, plays as usual.
            /// </summary>
            static bool Prefix(string eventName, GameObject gameObject) {
                return eventName != "Sfx/English/Archer/Draw"
                    || !gameObject || !MusketeersPlugin.IsMusketeer(gameObject.GetComponent<Agent>());
            }
        }

        [HarmonyPatch(typeof(Archery), nameof(Archery.Setup))]
        static class HideArrowWhileAiming {
            static readonly AccessTools.FieldRef<Archery, Shootable> HeldShot =
                AccessTools.FieldRefAccess<Archery, Shootable>("shootable");

            /// <summary>
            /// After the native Setup, the appearance is attached. Activating the shooting state
            /// hides the held arrow only for musketeers. Deactivating it restores any held arrow
            /// that carries a MusketeerRound, whoever holds it.
            /// </summary>
            static void Postfix(Archery __instance, Transform ___bowAimer) {
                MusketeerAppearance.Attach(__instance, ___bowAimer);
                __instance.shooting.OnActivate += () => {
                    if (!MusketeersPlugin.IsMusketeer(__instance.agent)) return;
                    if (HeldShot(__instance) is Arrow held && held) MusketeerRound.For(held).HideArrow();
                };
                __instance.shooting.OnDeactivate += () => {
                    if (HeldShot(__instance) is Arrow held && held) {
                        held.GetComponent<MusketeerRound>()?.RestoreAppearance();
                    }
                };
            }
        }

        [HarmonyPatch(typeof(Archery), nameof(Archery.Shoot))]
        static class TurnRegularFireIntoDirectFire {
            /// <summary>
            /// The native two-argument audio call is what the transpiler looks for, and
            /// RequestShotSound is what replaces it.
            /// </summary>
            static readonly MethodInfo NativeShotSound = AccessTools.Method(
                typeof(IslandGameplayManager), nameof(IslandGameplayManager.RequestCombatAudio),
                new[] { typeof(string), typeof(GameObject) });
            static readonly MethodInfo FilteredShotSound = AccessTools.Method(
                typeof(TurnRegularFireIntoDirectFire), nameof(RequestShotSound));

            /// <summary>
            /// Mutes the shot sound only when the settings are Shot; any other projectile still
            /// plays it.
            /// </summary>
            static void RequestShotSound(string eventName, GameObject sender, ProjectileSettings settings) {
                if (settings != Shot) IslandGameplayManager.RequestCombatAudio(eventName, sender);
            }

            /// <summary>
            /// Before each matched audio call, loads argument 2 so the wrapper receives it as its
            /// ProjectileSettings. Moving the labels onto the new load keeps any jump that targeted
            /// the call from skipping that push.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                foreach (var instruction in instructions) {
                    if (instruction.Calls(NativeShotSound)) {
                        yield return new CodeInstruction(OpCodes.Ldarg_2).MoveLabelsFrom(instruction);
                        instruction.operand = FilteredShotSound;
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Returns true, leaving the native shot untouched, for non-musketeers, for a missing
            /// calculator, or when the settings are not the calculator's own. A musketeer that is
            /// still cooling down, or that has no available target or attack slot, gets false,
            /// which cancels the shot.
            /// </summary>
            static bool Prefix(Archery __instance, ref Vector3 shootDir,
                               ref ProjectileSettings projectileSettings, TrajectoryUtility ___trajectoryCalculator,
                               Sight ___target, Shootable ___shootable, float ___coolDownTime) {
                if (!MusketeersPlugin.IsMusketeer(__instance.agent) || !___trajectoryCalculator
                    || projectileSettings != ___trajectoryCalculator.settings) return true;

                if (Time.time < ___coolDownTime) return false;

                var enemy = ___target.agent;
                if (!MusketeerTargeting.IsAvailable(enemy)
                    || !MusketeerTargeting.HasAttackSlot(__instance, enemy)) return false;

                var archer = __instance.agent;
                // Falls back to ShootPos when no shootable is held.
                var origin = ___shootable ? ___shootable.transform.position : __instance.ShootPos;
                var range = ExtendRange(___trajectoryCalculator.maxValidRadius);
                var appearance = archer.GetComponent<MusketeerAppearance>();
                var direction = Vector3.zero;
                // The muzzle is used only when its projection toward the target, plus 0.16, is
                // still short of the target, when nothing lies between the default origin and the
                // muzzle, and when the aim from the muzzle is clear. For example, with a target 5
                // units away and a muzzle 0.4 ahead, 0.56 < 5 passes, but with a target 0.3 away
                // it fails.
                if (appearance && MusketeerAppearance.TryGetMuzzle(archer, out var muzzle)) {
                    var toTarget = AimPoint(enemy) - origin;
                    var mask = CoverMask(___target.mask0, ___target.mask1) | LayerMaster.viBodies.mask;
                    var farther = Vector3.Dot(muzzle - origin, toTarget.normalized) + 0.16f < toTarget.magnitude;
                    if (farther && !UnityEngine.Physics.Linecast(origin, muzzle, mask)
                        && TryGetClearAim(muzzle, ___target, range, out direction)) {
                        origin = muzzle;
                    }
                }
                // On failure TryGetClearAim leaves the direction zero, so zero here means the
                // muzzle attempt failed; the default origin is then tried, and if that also fails
                // the shot is dropped.
                if (direction == Vector3.zero && !TryGetClearAim(origin, ___target, range, out direction)) {
                    return false;
                }

                // Stores the chosen origin so that PrepareRound can move the launched arrow there.
                if (appearance) appearance.PrepareOrigin(origin);

                shootDir = direction;
                // Swapping in Shot is what marks this shot as a round for every later patch.
                projectileSettings = Shot;
                return true;
            }

            /// <summary>
            /// Acts only when a shootable was produced as a round. It sets the cooldown to now plus
            /// 5 s, passes that end time to the reload animation and reserves the target on the
            /// round.
            /// </summary>
            static void Postfix(Archery __instance, Shootable __result, ProjectileSettings projectileSettings,
                                Sight ___target, ref float ___coolDownTime) {
                if (!__result || projectileSettings != Shot) return;

                ___coolDownTime = Time.time + ReloadSeconds;
                var appearance = __instance.agent.GetComponent<MusketeerAppearance>();
                if (appearance) appearance.BeginReload(___coolDownTime);

                if (__result is Arrow round) {
                    var state = round.GetComponent<MusketeerRound>();
                    if (state) state.ReserveTarget(___target.agent);
                }
            }
        }

        [HarmonyPatch(typeof(Archery), "AimAt")]
        static class AimAlongShotPath {
            /// <summary>
            /// Replaces the native aim only for the musketeer's own trajectory calculator. While
            /// shooting is active and there is a target, it re-selects one within the extended
            /// range and reports failure if none remains. It then aims along the straight, led line
            /// from ShootPos, using targetPos when there is no agent, and succeeds unless that line
            /// is zero.
            /// </summary>
            static bool Prefix(Archery __instance, TrajectoryUtility trajectory, Vector3 targetPos, Vector3 targetVelocity,
                               TrajectoryUtility ___trajectoryCalculator, LineOfSight ___lineOfSight,
                               ref Sight ___target, ref bool __result) {
                if (!MusketeersPlugin.IsMusketeer(__instance.agent) || trajectory != ___trajectoryCalculator) return true;

                var enemy = ___target.agent;
                if (enemy && ___lineOfSight && (__instance.shooting?.active ?? false)) {
                    ___target = MusketeerTargeting.SelectTarget(__instance, ___lineOfSight.enemies,
                        ExtendRange(trajectory.maxValidRadius), ___target);
                    enemy = ___target.agent;
                    if (!enemy) {
                        __result = false;
                        return false;
                    }
                    targetVelocity = enemy.navPos.velocity;
                }

                __instance.aimDirTarget = AimVelocity(__instance.ShootPos, enemy ? AimPoint(enemy) : targetPos, targetVelocity);
                __result = __instance.aimDirTarget != Vector3.zero;
                return false;
            }
        }

        [HarmonyPatch(typeof(Arrow), nameof(Arrow.Shoot))]
        static class PrepareRound {
            /// <summary>
            /// For rounds only, moves the arrow to the stored origin, boosts its attack and sets
            /// both masks to the cover mask, so that rising and falling flight test the same
            /// layers.
            /// </summary>
            static void Prefix(Arrow __instance, Agent shooter, ProjectileSettings projectileSettings,
                               ref AttackSettings attackSettings, ref LayerMask mask0, ref LayerMask mask1) {
                if (projectileSettings != Shot) return;

                var appearance = shooter.GetComponent<MusketeerAppearance>();
                if (appearance && appearance.TakeOrigin(out var origin)) {
                    __instance.transform.position = origin;
                }
                attackSettings = Boost(attackSettings);
                var mask = CoverMask(mask0, mask1);
                mask0 = mask;
                mask1 = mask;
            }

            /// <summary>
            /// Starts the round's flight with the 0.45 s time and plays shot effects on the
            /// sprite's layer when it has one. An ordinary arrow that carries a MusketeerRound has
            /// its appearance restored instead.
            /// </summary>
            static void Postfix(Arrow __instance, Agent shooter, Vector3 velocity, ProjectileSettings projectileSettings) {
                if (projectileSettings == Shot) {
                    MusketeerRound.For(__instance).BeginFlight(__instance, FlightTime);
                    MusketeerShotEffects.Play(shooter, __instance.transform.position, velocity,
                        __instance.spriteRenderer ? __instance.spriteRenderer.gameObject.layer : __instance.gameObject.layer);
                }
                else __instance.GetComponent<MusketeerRound>()?.RestoreAppearance();
            }
        }

        [HarmonyPatch(typeof(Shield), nameof(Shield.ModifyAttack))]
        static class BreakFrontalGuard {
            /// <summary>
            /// Applies only to a round hitting an active shield. Otherwise, or when the hit is not
            /// frontal enough, the native shield logic runs.
            /// </summary>
            static bool Prefix(Shield __instance, ref Attack attack, AgentState ___shielding, AgentState ___rangeShield) {
                if (___shielding == null || !___shielding.active || !__instance.shield
                    || attack.monoAttacker is not Arrow round || !MusketeerCombat.IsRound(round)) return true;

                // This is the cosine between where the shield faces and where the round came from:
                // 1 when head-on, 0.5 at 60 degrees. A hit must exceed 0.5 while standing, or 0
                // while crouching behind the ranged shield.
                var frontal = Vector3.Dot(__instance.shield.forward, -attack.direction.normalized);
                var crouching = ___rangeShield != null && ___rangeShield.active;
                if (frontal <= (crouching ? 0 : 0.5f)) return true;

                // A frontal hit keeps 75% of its damage and takes the smash sound and effect, and
                // returning false skips the native block.
                attack.damage *= ShieldDamageMultiplier;
                attack.soundSuffix = "ShieldSmash";
                if (__instance.shieldSmash) attack.effect = __instance.shieldSmash;
                return false;
            }
        }
    }
}
