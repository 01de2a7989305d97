/*
 * Adds a Musketeers class as an alternate final tier of the Archer upgrade and changes how
 * Musketeer squads pick targets. Awake copies the Archer class definition, applies every Harmony
 * patch in the assembly and registers the copy. The prefixes then decide who may buy it, swap the
 * class slot on purchase, add it to the upgrade menu only while that menu is shown, and supply its
 * name and description text. Musketeer line-of-sight lookups are widened and sent through
 * SelectTarget, which spreads shooters across enemies using shared static state: the set of
 * committed aims and a per-enemy count of shots in flight, adjusted through ChangeInFlightCount.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using BepInEx;
using HarmonyLib;
using I2.Loc;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.UI;
using Voxels.TowerDefense.UI.UpgradeScreen;

namespace BadNorth.Musketeers
{
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public sealed class MusketeersPlugin : BaseUnityPlugin
    {
        private const string PluginId = "local.badnorth.musketeers";
        private const string PluginName = "Bad North Musketeers";
        private const string PluginVersion = "0.7.10";
        private const string ArcherId = "Hero_Class_Archers";
        private const string MusketeerId = "BadNorth_Class_Musketeers";
        private const string NameTerm = "BADNORTH_MUSKETEERS/NAME";
        private const string DescriptionTerm = "BADNORTH_MUSKETEERS/DESCRIPTION";
        /// <summary>
        /// musketeers is assigned only after patching and registration both succeed; until then
        /// IsMusketeer returns false and each prefix lets the game's own code run.
        /// </summary>
        private static HeroClassUpgradeDefinition archers;
        private static HeroClassUpgradeDefinition musketeers;
        /// <summary>
        /// Index of the Archer's last level; with three levels it is 2.
        /// </summary>
        private static int finalTier;

        private void Awake()
        {
            MusketeerShotAudio.Logger = Logger;
            // The cast yields null if the entry is not a class upgrade, and the next check treats
            // that like a missing entry.
            archers = ResourceList<HeroUpgradeDefinition>.Get(ArcherId) as HeroClassUpgradeDefinition;
            // Fewer than three levels stops setup before anything is patched or registered.
            if (!archers || archers.numLevels < 3)
            {
                Logger.LogError("Could not find the three-tier Archer upgrade.");
                return;
            }

            finalTier = archers.numLevels - 1;
            // A taken ID stops setup instead of reaching Dictionary.Add, which would throw on the
            // duplicate key.
            if (ResourceList<HeroUpgradeDefinition>.dictionary.ContainsKey(MusketeerId))
            {
                Logger.LogError("The Musketeers upgrade ID is already registered.");
                return;
            }

            FieldInfo terms = AccessTools.Field(typeof(HeroClassUpgradeDefinition), "squadLevelTerms");
            // The private term array is cloned, so writing the Musketeer name leaves the Archer's
            // own array unchanged.
            string[] archerTerms = (string[])((string[])terms.GetValue(archers)).Clone();
            // Writes one past the final tier, clamped to the last entry: with finalTier 2 and four
            // terms it writes index 3; with three terms it writes index 2.
            archerTerms[Math.Min(finalTier + 1, archerTerms.Length - 1)] = NameTerm;

            // Instantiate gives a separate definition object that starts with all of the Archer's
            // settings.
            HeroClassUpgradeDefinition upgrade = Instantiate(archers);
            upgrade.name = MusketeerId;
            upgrade.OnEnable();
            upgrade.nameTerm = NameTerm;
            upgrade.shortDescription = DescriptionTerm;
            // Uses the Archer sprite's pixels-per-unit so the new icon is built at the same scale;
            // if no icon loads, the copy keeps the Archer's infoSprite.
            Sprite icon = LoadUpgradeIcon(archers.GetSprite().pixelsPerUnit);
            if (icon)
            {
                upgrade.infoSprite = icon;
            }
            // The level array is cloned before the final level's two description fields are
            // pointed at the Musketeer term.
            upgrade.levels = (HeroUpgradeDefinition.Level[])archers.levels.Clone();
            upgrade.levels[finalTier].description = DescriptionTerm;
            upgrade.levels[finalTier].prepurchaseDescription = DescriptionTerm;
            // Stores the edited term array on the copy only.
            terms.SetValue(upgrade, archerTerms);

            Harmony harmony = new Harmony(PluginId);
            try
            {
                // If patching or registration throws, the catch removes this Harmony ID's patches
                // and destroys the copy before rethrowing, so neither outlives a failed setup.
                harmony.PatchAll(typeof(MusketeersPlugin).Assembly);
                ResourceList<HeroUpgradeDefinition>.dictionary.Add(MusketeerId, upgrade);
                musketeers = upgrade;
            }
            catch
            {
                harmony.UnpatchSelf();
                Destroy(upgrade);
                throw;
            }
            // Logs the cost of the new definition's final tier.
            Logger.LogInfo("Registered Musketeers as an alternate final Archer upgrade. Base price: " + musketeers.GetLevelCost(finalTier));
            MusketeerAppearance.Initialize(Logger);
        }

        /// <summary>
        /// Returns null after logging a warning when the embedded PNG is missing or cannot be
        /// decoded; Awake then keeps the Archer icon.
        /// </summary>
        private Sprite LoadUpgradeIcon(float pixelsPerUnit)
        {
            using (Stream stream = typeof(MusketeersPlugin).Assembly.GetManifestResourceStream("BadNorth.Musketeers.MusketeerUpgradeIcon.png"))
            {
                if (stream == null)
                {
                    Logger.LogWarning("The Musketeer upgrade icon resource is missing.");
                    return null;
                }
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The 2×2 size is a placeholder: LoadImage resizes the texture to the decoded
                    // image, and its true argument marks the texture non-readable after upload.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    texture.name = "Musketeer upgrade icon";
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    if (!ImageConversion.LoadImage(texture, reader.ReadBytes((int)stream.Length), true))
                    {
                        Destroy(texture);
                        Logger.LogWarning("The Musketeer upgrade icon could not be decoded.");
                        return null;
                    }
                    // The sprite covers the whole texture, with a centred pivot, no extrusion and
                    // a full-rect mesh.
                    Sprite sprite = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        Vector2.one * 0.5f,
                        pixelsPerUnit,
                        0u,
                        SpriteMeshType.FullRect);
                    sprite.name = texture.name;
                    return sprite;
                }
            }
        }

        /// <summary>
        /// True only for a living, recruited hero whose class is Archers exactly one tier below the
        /// final one and who is buying the final tier. With three Archer levels finalTier is 2, so
        /// a hero at Archer level 1 may buy Musketeers at level 2; a hero already at Archer level
        /// 2, or already a Musketeer, may not.
        /// </summary>
        private static bool CanBecomeMusketeers(HeroDefinition hero, int level)
        {
            return level == finalTier
                && hero != null
                && hero.alive
                && hero.recruited
                && hero.classUpgrade != null
                && hero.classUpgrade.definition == archers
                && hero.classUpgrade.level == finalTier - 1;
        }

        /// <summary>
        /// Any missing link, whether no Musketeer definition, no agent, a squad that is not an
        /// EnglishSquad, or no hero or class upgrade, gives false.
        /// </summary>
        internal static bool IsMusketeer(Agent agent)
        {
            if (musketeers && agent && agent.squad is EnglishSquad squad && squad)
            {
                return squad.hero?.classUpgrade?.definition == musketeers;
            }
            return false;
        }

        [HarmonyPatch(typeof(HeroUpgradeDefinition), nameof(HeroUpgradeDefinition.AvailableFor), new[] { typeof(HeroDefinition), typeof(int) })]
        private static class BranchEligibility
        {
            // Answers AvailableFor for the Musketeer definition with CanBecomeMusketeers and skips
            // the game's check; every other upgrade runs the original.
            private static bool Prefix(HeroUpgradeDefinition __instance, HeroDefinition hero, int atLevel, ref bool __result)
            {
                if (__instance != musketeers)
                {
                    return true;
                }
                __result = CanBecomeMusketeers(hero, atLevel);
                return false;
            }
        }

        [HarmonyPatch(typeof(HeroDefinition), nameof(HeroDefinition.TryPurchase), new[] { typeof(HeroUpgradeDefinition), typeof(int), typeof(int) }, new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
        private static class ValidatePurchase
        {
            // An ineligible Musketeer purchase is refused with false before the game's code runs;
            // eligible ones and all other upgrades go through unchanged.
            private static bool Prefix(HeroDefinition __instance, HeroUpgradeDefinition upgradeDef, int level, ref bool __result)
            {
                if (upgradeDef != musketeers || CanBecomeMusketeers(__instance, level))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(HeroDefinition), nameof(HeroDefinition.AddUpgrade), new[] { typeof(SerializableHeroUpgrade), typeof(HeroUpgradeDefinition), typeof(int) }, new[] { ArgumentType.Ref, ArgumentType.Normal, ArgumentType.Normal })]
        private static class ReplaceClassSlot
        {
            // Swaps the caller's slot for a fresh Musketeer slot at level 0, so the game's
            // AddUpgrade continues from that slot rather than from the one passed in.
            private static void Prefix(ref SerializableHeroUpgrade slot, HeroUpgradeDefinition upgradeDef)
            {
                if (upgradeDef == musketeers)
                {
                    slot = new SerializableHeroUpgrade(upgradeDef, 0);
                }
            }
        }

        [HarmonyPatch(typeof(SuperUpgradeMenu), nameof(SuperUpgradeMenu.MaybeInitialize))]
        private static class OfferInUpgradeMenu
        {
            /// <summary>
            /// Records whether the menu was still uninitialized, so the Postfix wraps OnActivate
            /// only on the call that initializes it and later calls do not wrap it again.
            /// </summary>
            private static void Prefix(bool ___initialized, out bool __state)
            {
                __state = !___initialized;
            }

            private static void Postfix(AgentState ___up, bool __state)
            {
                if (!__state || ___up == null || !musketeers)
                {
                    return;
                }
                // The existing handler is captured and called from inside the wrapper, keeping the
                // menu's own behaviour.
                Action showUpgrades = ___up.OnActivate;
                ___up.OnActivate = () => WithTemporaryUpgrade(showUpgrades);
            }

            /// <summary>
            /// Musketeers sits in the shared upgrade list only while showUpgrades runs; the finally
            /// removes it even if showing throws. If it is already listed, nothing is inserted or
            /// removed.
            /// </summary>
            private static void WithTemporaryUpgrade(Action showUpgrades)
            {
                List<HeroUpgradeDefinition> available = ResourceList<HeroUpgradeDefinition>.list;
                if (available.Contains(musketeers))
                {
                    showUpgrades();
                    return;
                }
                int archerIndex = available.IndexOf(archers);
                // Placed just after Archers, so Archers at index 3 puts Musketeers at 4; if
                // Archers is absent, IndexOf gives -1 and the entry is appended.
                available.Insert(archerIndex < 0 ? available.Count : archerIndex + 1, musketeers);
                try
                {
                    showUpgrades();
                }
                finally
                {
                    available.Remove(musketeers);
                }
            }
        }

        [HarmonyPatch(typeof(LocalizationManager), nameof(LocalizationManager.TryGetTranslation))]
        private static class TranslateBranch
        {
            /// <summary>
            /// The two Musketeer terms are answered here and the game's lookup is skipped; any
            /// other term goes through normally.
            /// </summary>
            private static bool Prefix(string Term, string overrideLanguage, ref string Translation, ref bool __result)
            {
                if (Term != NameTerm && Term != DescriptionTerm)
                {
                    return true;
                }
                // A null or empty override falls back to the current language code.
                string language = string.IsNullOrEmpty(overrideLanguage) ? LocalizationManager.CurrentLanguageCode : overrideLanguage;
                // Chinese is chosen when the code starts with "zh" or "Chinese", ignoring case;
                // any other code, or null, gets English.
                bool chinese = language != null && (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) || language.StartsWith("Chinese", StringComparison.OrdinalIgnoreCase));
                if (Term == NameTerm)
                {
                    Translation = chinese ? "火枪手" : "Musketeers";
                }
                else
                {
                    Translation = chinese
                        ? "精准的直线射击，伤害和击退更强，可以打破正面举盾格挡。"
                        : "Accurate direct fire with increased damage and knockback that breaks frontal shield blocks.";
                }
                // Reports the translation as found, alongside the text placed in Translation.
                __result = true;
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(Voxels.TowerDefense.Ballistics.LineOfSight), "target", MethodType.Getter)]
    internal static class MusketeerTargeting
    {
        /// <summary>
        /// SelectTarget only accepts enemies with fewer than two counted attacks.
        /// </summary>
        private const int MaxAttackers = 2;
        private static readonly AccessTools.FieldRef<Archery, Voxels.TowerDefense.Ballistics.LineOfSight.Sight> AimedTarget =
            AccessTools.FieldRefAccess<Archery, Voxels.TowerDefense.Ballistics.LineOfSight.Sight>("target");
        /// <summary>
        /// Musketeer Archery components that have committed to a shot and have not yet left the
        /// shooting state or been destroyed.
        /// </summary>
        private static readonly HashSet<Archery> ActiveAims = new HashSet<Archery>();
        /// <summary>
        /// ChangeInFlightCount removes an entry once its count drops to zero or below, so a missing
        /// key means zero.
        /// </summary>
        private static readonly Dictionary<Agent, int> ShotsInFlight = new Dictionary<Agent, int>();

        /// <summary>
        /// Overrides only when the game found a target and the owner is a Musketeer with an Archery
        /// component; the result can become default, meaning no target, if every visible enemy is
        /// taken or has no clear aim.
        /// </summary>
        private static void Postfix(Voxels.TowerDefense.Ballistics.LineOfSight __instance, float ___radius, ref Voxels.TowerDefense.Ballistics.LineOfSight.Sight __result)
        {
            if (!__result.agent || !MusketeersPlugin.IsMusketeer(__instance.agent))
            {
                return;
            }
            Archery shooter = __instance.GetComponent<Archery>();
            if (!shooter)
            {
                return;
            }
            __result = SelectTarget(shooter, __instance.enemies, ___radius);
        }

        /// <summary>
        /// Returns the first clearly aimed enemy with no other attacks; failing that, the one with
        /// the fewest, below MaxAttackers, with the current target winning ties. Example: current
        /// has one other attack, so it becomes the fallback with fewestAttackers 1; the loop then
        /// accepts only enemies with zero and returns the first, otherwise current is returned.
        /// </summary>
        internal static Voxels.TowerDefense.Ballistics.LineOfSight.Sight SelectTarget(
            Archery shooter,
            List<Voxels.TowerDefense.Ballistics.LineOfSight.Sight> visible,
            float radius,
            Voxels.TowerDefense.Ballistics.LineOfSight.Sight current = default)
        {
            int fewestAttackers = MaxAttackers;
            var fallback = default(Voxels.TowerDefense.Ballistics.LineOfSight.Sight);
            // The current target is kept outright when nobody else attacks it, as long as its aim
            // is still clear within the radius. With other attackers it is only a fallback.
            if (current.agent && MusketeerCombat.TryGetClearAim(shooter.ShootPos, current, radius, out _))
            {
                int currentAttackers = CountOtherAttacks(shooter, current.agent);
                if (currentAttackers == 0)
                {
                    return current;
                }
                if (currentAttackers < fewestAttackers)
                {
                    fallback = current;
                    fewestAttackers = currentAttackers;
                }
            }
            Vector3 shootPos = shooter.ShootPos;
            foreach (Voxels.TowerDefense.Ballistics.LineOfSight.Sight sight in visible)
            {
                Agent enemy = sight.agent;
                if (!IsAvailable(enemy))
                {
                    continue;
                }
                int attackers = CountOtherAttacks(shooter, enemy);
                // The count is checked before the costlier aim test; an enemy replaces the
                // fallback only with strictly fewer attacks, so earlier entries win ties.
                if (attackers >= fewestAttackers || !MusketeerCombat.TryGetClearAim(shootPos, sight, radius, out _))
                {
                    continue;
                }
                if (attackers == 0)
                {
                    return sight;
                }
                fallback = sight;
                fewestAttackers = attackers;
            }
            // default when no enemy qualified.
            return fallback;
        }

        /// <summary>
        /// An enemy must exist, be active in the hierarchy and have an active alive-and-grounded
        /// state.
        /// </summary>
        internal static bool IsAvailable(Agent enemy)
        {
            return enemy && enemy.gameObject.activeInHierarchy && enemy.aliveAndGrounded != null && enemy.aliveAndGrounded.active;
        }

        internal static bool HasAttackSlot(Archery shooter, Agent enemy)
        {
            return CountOtherAttacks(shooter, enemy) < MaxAttackers;
        }

        internal static int InFlightCount(Agent enemy)
        {
            int count;
            return ShotsInFlight.TryGetValue(enemy, out count) ? count : 0;
        }

        /// <summary>
        /// change may be negative; counts at zero or below drop the entry instead of being stored.
        /// </summary>
        internal static void ChangeInFlightCount(Agent enemy, int change)
        {
            int count = InFlightCount(enemy) + change;
            if (count > 0)
            {
                ShotsInFlight[enemy] = count;
            }
            else
            {
                ShotsInFlight.Remove(enemy);
            }
        }

        /// <summary>
        /// Adds shots in flight at the enemy, whoever fired them, to the active Musketeer aims of
        /// other shooters on it, skipping destroyed, disabled or unavailable ones. Counting stops
        /// at MaxAttackers, because both callers only compare against values at or below it.
        /// </summary>
        private static int CountOtherAttacks(Archery shooter, Agent enemy)
        {
            int count = InFlightCount(enemy);
            if (count >= MaxAttackers)
            {
                return count;
            }
            foreach (Archery archery in ActiveAims)
            {
                if (!archery || archery == shooter || !archery.isActiveAndEnabled
                    || AimedTarget(archery).agent != enemy || !IsAvailable(archery.agent))
                {
                    continue;
                }
                if (++count == MaxAttackers)
                {
                    break;
                }
            }
            return count;
        }

        [HarmonyPatch(typeof(Archery), nameof(Archery.MaybeStartShooting))]
        private static class TrackCommittedAim
        {
            /// <summary>
            /// Registers an aim only when the game started shooting and the shooting state is
            /// active; Add returns false for a shooter already tracked, so Forget is subscribed
            /// once per entry.
            /// </summary>
            private static void Postfix(Archery __instance, bool __result)
            {
                if (!__result || !MusketeersPlugin.IsMusketeer(__instance.agent))
                {
                    return;
                }
                AgentState shooting = __instance.shooting;
                if (!shooting.active)
                {
                    return;
                }
                if (ActiveAims.Add(__instance))
                {
                    shooting.OnDeactivate += Forget;
                }

                // Forget removes the aim and unsubscribes itself when shooting deactivates, so the
                // next committed shot subscribes afresh.
                void Forget()
                {
                    ActiveAims.Remove(__instance);
                    shooting.OnDeactivate -= Forget;
                }
            }
        }

        [HarmonyPatch(typeof(Archery), "OnDestroy")]
        private static class ForgetDestroyedShooter
        {
            /// <summary>
            /// Drops a destroyed component even if its shooting state never deactivated.
            /// </summary>
            private static void Prefix(Archery __instance)
            {
                ActiveAims.Remove(__instance);
            }
        }

        [HarmonyPatch(typeof(Voxels.TowerDefense.Ballistics.LineOfSight), "SetupLineOfSight")]
        private static class SetMusketeerSearchRange
        {
            /// <summary>
            /// Extends the search radius for Musketeers only; sqRadius is recomputed to match, e.g.
            /// radius 12 gives 144.
            /// </summary>
            private static void Postfix(Voxels.TowerDefense.Ballistics.LineOfSight __instance, ref float ___radius, ref float ___sqRadius)
            {
                if (!MusketeersPlugin.IsMusketeer(__instance.agent))
                {
                    return;
                }

                ___radius = MusketeerCombat.ExtendRange(___radius);
                ___sqRadius = ___radius * ___radius;
            }
        }

        [HarmonyPatch(typeof(Voxels.TowerDefense.Ballistics.LineOfSight), nameof(Voxels.TowerDefense.Ballistics.LineOfSight.GetSight))]
        private static class DiscoverDirectTargets
        {
            /// <summary>
            /// Replaces GetSight for Musketeers: an unavailable target yields no sight, a shooter
            /// without Archery falls back to the game's method, and otherwise a sight using the
            /// arrow layer masks is returned only if TryGetClearAim finds a clear line within the
            /// radius.
            /// </summary>
            private static bool Prefix(Voxels.TowerDefense.Ballistics.LineOfSight __instance, Agent targetAgent, float ___radius, ref Voxels.TowerDefense.Ballistics.LineOfSight.Sight __result)
            {
                if (!MusketeersPlugin.IsMusketeer(__instance.agent))
                {
                    return true;
                }
                __result = default;
                if (!MusketeerTargeting.IsAvailable(targetAgent))
                {
                    return false;
                }
                Archery shooter = __instance.GetComponent<Archery>();
                if (!shooter)
                {
                    return true;
                }

                Voxels.TowerDefense.Ballistics.LineOfSight.Sight sight = new Voxels.TowerDefense.Ballistics.LineOfSight.Sight
                {
                    agent = targetAgent,
                    mask0 = LayerMaster.arrowLow,
                    mask1 = LayerMaster.arrowHigh
                };
                if (MusketeerCombat.TryGetClearAim(shooter.ShootPos, sight, ___radius, out _))
                {
                    __result = sight;
                }
                return false;
            }
        }
    }
}
