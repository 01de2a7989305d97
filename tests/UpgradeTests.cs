/*
 * Checks how the plug-in adds Musketeers as a class upgrade copied from the three-tier Archers.
 * The tests cover what loading registers and logs, and how loading refuses when the archers are
 * missing or the ID is already taken. They also cover how the upgrade menu offers the class, who
 * may buy it and at what cost, and where its localized texts come from. Definitions are read back
 * through ResourceList, and menus are built as SuperUpgradeMenu components and opened by
 * activating up.
 */
using System.Linq;
using BadNorth.Musketeers;
using HarmonyLib;
using I2.Loc;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.UI.UpgradeScreen;
using Xunit;

public class UpgradeTests {
    [Fact]
    public void LoadingRegistersMusketeersAsACopyOfTheArchers() {
        var log = Host.Load();
        var musketeers = Host.Musketeers;
        Assert.Equal(Host.MusketeerId, musketeers.name);
        Assert.Equal((Host.NameTerm, Host.DescriptionTerm), (musketeers.nameTerm, musketeers.shortDescription));
        Assert.Equal("Musketeer upgrade icon", musketeers.infoSprite.name);
        Assert.Equal(Host.Archers.infoSprite.pixelsPerUnit, musketeers.infoSprite.pixelsPerUnit);
        // The levels are a separate array, so rewriting the level-2 description and the fourth
        // squad term for Musketeers leaves the archers' terms unchanged.
        Assert.NotSame(Host.Archers.levels, musketeers.levels);
        Assert.Equal(Host.DescriptionTerm, musketeers.levels[2].description);
        Assert.Equal("Hero_Class_Archers/Level2", Host.Archers.levels[2].description);
        Assert.Equal(Host.NameTerm, Host.Field<string[]>(musketeers, "squadLevelTerms")[3]);
        Assert.Equal("Hero_Class_Archers/Squad3", Host.Field<string[]>(Host.Archers, "squadLevelTerms")[3]);
        // The logged base price of 40 is what the purchase test takes from 100 coins.
        Assert.Contains("Base price: 40", log);
        Assert.Contains("Loaded the native musketeer uniform", log);
    }

    [Fact]
    public void AwakeLogsAndChangesNothingWithoutAThreeTierArcherOrWithTheIdTaken() {
        Host.Load();
        var resources = ResourceList<HeroUpgradeDefinition>.dictionary;
        // These counts let the test show that a refused load adds no entry and patches no further
        // method.
        var patched = Harmony.GetAllPatchedMethods().Count();
        var archers = Host.Archers;
        // With the archer entry removed, start-up finds nothing to copy, and the finally block
        // puts the entry back so later tests still find it.
        resources.Remove(GameContent.ArcherId);
        try {
            var log = Host.Capture(() => new GameObject("Plugin").AddComponent<MusketeersPlugin>());
            Assert.Contains("Could not find the three-tier Archer upgrade.", log);
        }
        finally {
            resources.Add(GameContent.ArcherId, archers);
        }
        // With the archers back, a second load finds the ID taken.
        var again = Host.Capture(() => new GameObject("Plugin").AddComponent<MusketeersPlugin>());
        Assert.Contains("The Musketeers upgrade ID is already registered.", again);
        Assert.DoesNotContain("Registered", again);
        // Only the archers and the one musketeer entry remain.
        Assert.Equal(2, resources.Count);
        Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count());
    }

    static string[] Offers(HeroDefinition hero) {
        var menu = new GameObject("Menu").AddComponent<SuperUpgradeMenu>();
        menu.hero = hero;
        // Initializes and opens the menu, then gives the names of the options it offers.
        menu.MaybeInitialize();
        menu.up.SetActive(true);
        return menu.options.Select(option => option.name).ToArray();
    }

    [Fact]
    public void TheMenuOffersMusketeersRightAfterArchersToAnArcherAtLevelOne() {
        Host.NewScene();
        var menu = new GameObject("Menu").AddComponent<SuperUpgradeMenu>();
        menu.hero = Host.Hero(Host.Archers, 1);
        // Opening the menu twice must still show Archers followed by a single Musketeers option at
        // level 2, and the definition never joins ResourceList.list.
        for (var opening = 0; opening < 2; opening++) {
            menu.MaybeInitialize();
            menu.up.SetActive(true);
            Assert.Equal(new[] { "Archers", "Musketeers" }, menu.options.Select(option => option.name));
            Assert.Equal(2, menu.options.Last().level);
            Assert.DoesNotContain(Host.Musketeers, ResourceList<HeroUpgradeDefinition>.list);
            menu.up.SetActive(false);
        }
        // A hero with no class, or with archers at level 0, is not offered Musketeers.
        Assert.Equal(new[] { "Archers" }, Offers(Host.Hero(null, 0)));
        Assert.DoesNotContain("Musketeers", Offers(Host.Hero(Host.Archers, 0)));
    }

    [Fact]
    public void BuyingMusketeersReplacesTheArcherClassAndTakesTheCost() {
        var hero = Host.Hero(Host.Archers, 1);
        var coins = 100;
        // Buying level 2 puts the Musketeers definition in the class slot and takes 40, which
        // leaves 60 of 100.
        Assert.True(hero.TryPurchase(Host.Musketeers, 2, ref coins));
        Assert.Same(Host.Musketeers, hero.classUpgrade.definition);
        Assert.Equal(2, hero.classUpgrade.level);
        Assert.Equal(60, coins);
    }

    [Fact]
    public void IneligibleHeroesAreRefusedAndKeepTheirCoinsAndClass() {
        Host.Load();
        // A copy of the archer definition is a different object, so a hero holding it is refused,
        // just like the dead, unrecruited, level-0, level-2 and classless heroes.
        var other = Object.Instantiate(Host.Archers);
        var heroes = new[] {
            new HeroDefinition { alive = false, classUpgrade = new SerializableHeroUpgrade(Host.Archers, 1) },
            new HeroDefinition { recruited = false, classUpgrade = new SerializableHeroUpgrade(Host.Archers, 1) },
            Host.Hero(other, 1), Host.Hero(Host.Archers, 0), Host.Hero(Host.Archers, 2), Host.Hero(null, 0)
        };
        foreach (var hero in heroes) {
            var slot = hero.classUpgrade;
            var coins = 100;
            Assert.False(hero.TryPurchase(Host.Musketeers, 2, ref coins));
            Assert.Equal(100, coins);
            // The refused hero keeps the same slot object and level, and the null-conditional
            // reads cover the classless hero.
            Assert.Same(slot, hero.classUpgrade);
            Assert.Equal(slot?.level, hero.classUpgrade?.level);
        }
    }

    [Fact]
    public void NamesComeInEnglishOrChineseAndOtherTermsFromTheTable() {
        Host.Load();
        string Translate(string term, string language = null) =>
            LocalizationManager.TryGetTranslation(term, out var text, overrideLanguage: language) ? text : null;
        Assert.Equal("Musketeers", Translate(Host.NameTerm));
        Assert.StartsWith("Accurate direct fire", Translate(Host.DescriptionTerm));
        Assert.Equal("火枪手", Translate(Host.NameTerm, "zh-TW"));
        Assert.Equal("Archers", Translate("Hero_Class_Archers/Name"));
        // Under Simplified Chinese the musketeer description is translated, an en override still
        // gives the English name, and the archers' native name has no entry.
        LocalizationManager.CurrentLanguageCode = "Chinese (Simplified)";
        try {
            Assert.StartsWith("精准的直线射击", Translate(Host.DescriptionTerm));
            Assert.Equal("Musketeers", Translate(Host.NameTerm, "en"));
            Assert.Null(Translate("Hero_Class_Archers/Name"));
        }
        finally {
            // English is restored even when an assertion fails, because later tests expect it.
            LocalizationManager.CurrentLanguageCode = "en";
        }
    }
}
