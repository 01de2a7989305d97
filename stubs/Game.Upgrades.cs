// Stand-in for the game's hero upgrades, upgrade menu and localisation (Voxels.TowerDefense,
// Voxels.TowerDefense.UI, Voxels.TowerDefense.UI.UpgradeScreen, I2.Loc): what the plug-in calls,
// doing the plain thing that each name says.
using System;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using Voxels.TowerDefense.UI;

namespace Voxels.TowerDefense {
    public static class ResourceList<T> where T : UnityEngine.Object {
        public static readonly List<T> list = new List<T>();
        public static readonly Dictionary<string, T> dictionary = new Dictionary<string, T>();

        public static T Get(string name) => dictionary.TryGetValue(name, out var resource) ? resource : null;

        public static void Add(T resource) {
            list.Add(resource);
            dictionary.Add(resource.name, resource);
        }
    }

    public class HeroUpgradeDefinition : ScriptableObject {
        [Serializable]
        public struct Level {
            public int cost;
            public string description;
            public string prepurchaseDescription;
        }

        public Level[] levels;
        public string nameTerm;
        public string shortDescription;
        public Sprite infoSprite;

        public int numLevels => levels.Length;
        public int GetLevelCost(int level) => levels[level].cost;
        public Sprite GetSprite() => infoSprite;

        public void OnEnable() {
            if (levels == null) levels = new Level[0];
        }

        // A living, recruited hero without a class may take level 0; one with this class, the next level.
        public bool AvailableFor(HeroDefinition hero, int atLevel) {
            if (hero == null || !hero.alive || !hero.recruited || atLevel >= numLevels) return false;
            var slot = hero.classUpgrade;
            return slot == null ? atLevel == 0 : slot.definition == this && slot.level == atLevel - 1;
        }
    }

    public class HeroClassUpgradeDefinition : HeroUpgradeDefinition {
        // The squad's name at each class level, from no class up to the last level.
        internal string[] squadLevelTerms;
    }

    [Serializable]
    public class SerializableHeroUpgrade {
        public SerializableHeroUpgrade(HeroUpgradeDefinition definition, int level) {
            this.definition = definition;
            this.level = level;
        }

        public HeroUpgradeDefinition definition;
        public int level;
    }

    [Serializable]
    public class HeroDefinition {
        public bool alive = true;
        public bool recruited = true;
        public SerializableHeroUpgrade classUpgrade;

        public bool TryPurchase(HeroUpgradeDefinition upgradeDef, int level, ref int coins) {
            if (!upgradeDef.AvailableFor(this, level) || coins < upgradeDef.GetLevelCost(level)) return false;
            coins -= upgradeDef.GetLevelCost(level);
            AddUpgrade(ref classUpgrade, upgradeDef, level);
            return true;
        }

        public void AddUpgrade(ref SerializableHeroUpgrade slot, HeroUpgradeDefinition upgradeDef, int level) {
            if (slot == null) slot = new SerializableHeroUpgrade(upgradeDef, level);
            else slot.level = level;
        }
    }
}

namespace Voxels.TowerDefense.UI {
    public struct UpgradeOption {
        public HeroUpgradeDefinition upgrade;
        public int level;
        public string name;
    }
}

namespace Voxels.TowerDefense.UI.UpgradeScreen {
    public class SuperUpgradeMenu : MonoBehaviour {
        bool initialized;
        public AgentState up;
        public HeroDefinition hero;
        public readonly List<UpgradeOption> options = new List<UpgradeOption>();

        public void MaybeInitialize() {
            if (initialized) return;
            initialized = true;
            up = new AgentState { OnActivate = ShowUpgrades, OnDeactivate = options.Clear };
        }

        // Offers each listed upgrade that the hero can take at its next class level.
        void ShowUpgrades() {
            options.Clear();
            var level = hero.classUpgrade == null ? 0 : hero.classUpgrade.level + 1;
            foreach (var upgrade in ResourceList<HeroUpgradeDefinition>.list) {
                if (!upgrade.AvailableFor(hero, level)) continue;
                LocalizationManager.TryGetTranslation(upgrade.nameTerm, out var name);
                options.Add(new UpgradeOption { upgrade = upgrade, level = level, name = name });
            }
        }
    }
}

namespace I2.Loc {
    public static class LocalizationManager {
        public static string CurrentLanguageCode = "en";
        // The game's table: language code, then term, then text.
        public static readonly Dictionary<string, Dictionary<string, string>> table = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// I2 Localization's own TryGetTranslation takes more optional arguments, for right-to-left
        /// text and parameters, ahead of overrideLanguage, and it searches its loaded language
        /// sources. This one reads only the table above. A language or term missing from that table
        /// gives false and a null translation, and an empty or null overrideLanguage falls back to
        /// CurrentLanguageCode.
        /// </summary>
        public static bool TryGetTranslation(string Term, out string Translation, string overrideLanguage = null) {
            Translation = null;
            return table.TryGetValue(string.IsNullOrEmpty(overrideLanguage) ? CurrentLanguageCode : overrideLanguage, out var terms)
                && terms.TryGetValue(Term, out Translation);
        }
    }
}
