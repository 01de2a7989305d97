/*
 * Shared helpers that load the plug-in once per test run, reset the game's static recordings
 * before each test, spawn level-2 musketeers and archers, and step the engine in 0.02-second
 * frames. Private fields of game objects are read with Harmony's Traverse.
 */
using System;
using System.IO;
using BadNorth.Musketeers;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.Ballistics;
using Xunit;

// Harmony and the game keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host {
    internal const string MusketeerId = "BadNorth_Class_Musketeers";
    internal const string NameTerm = "BADNORTH_MUSKETEERS/NAME";
    internal const string DescriptionTerm = "BADNORTH_MUSKETEERS/DESCRIPTION";
    /// <summary>
    /// Console output from the single plug-in load, which stays null until Load first runs.
    /// </summary>
    static string log;

    internal static HeroClassUpgradeDefinition Archers => (HeroClassUpgradeDefinition)ResourceList<HeroUpgradeDefinition>.Get(GameContent.ArcherId);
    internal static HeroClassUpgradeDefinition Musketeers => (HeroClassUpgradeDefinition)ResourceList<HeroUpgradeDefinition>.Get(MusketeerId);

    // Loads the plug-in once, as the loader does, and gives what it logged then.
    internal static string Load() {
        if (log == null) {
            GameContent.Load();
            // Adding the plug-in component to a fresh object runs its start-up, and the console
            // output of that start-up is kept.
            log = Capture(() => new GameObject("BepInEx_Manager").AddComponent<MusketeersPlugin>());
        }
        return log;
    }

    internal static string Capture(Action action) {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try {
            action();
        }
        finally {
            // The console is restored even when the action throws.
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // A new scene, with the plug-in loaded.
    internal static void NewScene() {
        Load();
        // Wipes all objects, reloads the base content and clears the launch, sound and dust lists
        // the tests assert on, with the effects volume back at 10.
        EngineLoop.DestroyAll();
        GameContent.Load();
        IslandGameplayManager.combatAudioRequests.Clear();
        Arrow.launched.Clear();
        PrefabManager.instance.dustEffect.playedAt.Clear();
        Profile.userSettings.sfxVolume = 10;
    }

    internal static HeroDefinition Hero(HeroUpgradeDefinition definition, int level) =>
        new HeroDefinition { classUpgrade = definition ? new SerializableHeroUpgrade(definition, level) : null };

    internal static Agent Musketeer(float x = 0) => GameContent.SpawnSquad(Hero(Musketeers, 2), new Vector3(x, 0, 0))[0];
    internal static Agent Archer(float x = 0) => GameContent.SpawnSquad(Hero(Archers, 2), new Vector3(x, 0, 0))[0];

    internal static void Run(float seconds) {
        // Rounding rather than truncating keeps a float quotient that lands just under a whole
        // number from losing a frame; 0.5 seconds gives 25 frames.
        for (var frames = (int)System.Math.Round(seconds / 0.02f); frames > 0; frames--) EngineLoop.RunFrame();
    }

    // Runs frames until the next launch, and gives that arrow.
    internal static Arrow NextLaunch() {
        var launches = Arrow.launched.Count;
        // Gives up after 500 frames, which is 10 seconds. If nothing launched by then, the index
        // is past the end and the read fails.
        for (var frames = 0; frames < 500 && Arrow.launched.Count == launches; frames++) EngineLoop.RunFrame();
        return Arrow.launched[launches];
    }

    /// <summary>
    /// Vectors count as equal when they are less than 0.001 apart.
    /// </summary>
    internal static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"{expected} != {actual}");

    internal static T Field<T>(object instance, string name) => Traverse.Create(instance).Field<T>(name).Value;
}
