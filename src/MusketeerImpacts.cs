/*
 * Ends a round's flight at its first contact. The game's bounce, stick and smash handlers are
 * pre-empted for rounds and routed to StopOnCover, which plays a small dust puff and the smash
 * sound, then returns the arrow to its pool. Arrows that are not rounds run the native code
 * unchanged.
 */
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.Ballistics;

namespace BadNorth.Musketeers {
    // Cover stops a round with the common dust puff instead of embedding it
    static class MusketeerImpacts {
        /// <summary>
        /// The finally block pools the arrow even when the effect or audio throws, and also when
        /// the early return skips them because there is no manager or island.
        /// </summary>
        static void StopOnCover(Arrow arrow, Vector3 point, Vector3 normal) {
            try {
                var manager = Singleton<IslandGameplayManager>.instance;
                if (!manager || !manager.island) return;
                var dust = ScriptableObjectSingleton<PrefabManager>.instance.dustEffect;
                // The dust faces along the surface normal at 0.45 scale.
                if (dust) dust.PlayAt(point, Quaternion.LookRotation(normal), Vector3.one * 0.45f);
                IslandGameplayManager.RequestCombatAudio(arrow.smashSound, arrow.gameObject);
            }
            finally {
                arrow.ReturnToPool();
            }
        }

        [HarmonyPatch(typeof(Arrow), "Bounce")]
        static class StopAtFirstContact {
            static bool Prefix(Arrow __instance, Projectile ___projectile, LayerMask ___mask0, LayerMask ___mask1,
                               int ___hitLayer) {
                // A round never bounces, since this prefix always returns false for it. It
                // raycasts one physics step ahead with the mask chosen by vertical direction; for
                // example, 32 units/s at a 0.02 s step probes 0.64 units. A hit on a layer other
                // than hitLayer stops the round with dust, and otherwise it is pooled silently.
                if (!MusketeerCombat.IsRound(__instance)) return true;

                var velocity = ___projectile.velocity;
                var mask = velocity.y > 0 ? ___mask0 : ___mask1;
                if (UnityEngine.Physics.Raycast(___projectile.pos, velocity, out var hit,
                        velocity.magnitude * Time.fixedDeltaTime, mask)
                    && hit.collider.gameObject.layer != ___hitLayer) {
                    StopOnCover(__instance, hit.point, hit.normal);
                }
                else __instance.ReturnToPool();
                return false;
            }
        }

        [HarmonyPatch(typeof(Arrow), nameof(Arrow.Stick))]
        static class SkipEmbeddedArrow {
            static bool Prefix(Arrow __instance, RaycastHit hit) {
                if (!MusketeerCombat.IsRound(__instance)) return true;
                StopOnCover(__instance, hit.point, hit.normal);
                return false;
            }
        }

        [HarmonyPatch(typeof(Arrow), nameof(Arrow.Smash))]
        static class ReplaceArrowFragments {
            static bool Prefix(Arrow __instance, Vector3 pos, Vector3 dir) {
                if (!MusketeerCombat.IsRound(__instance)) return true;
                // The smash direction stands in as the dust normal.
                StopOnCover(__instance, pos, dir);
                return false;
            }
        }
    }
}
