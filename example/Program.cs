// The start: does the loader's part and the game's calls, through the stand-ins in stubs/.
using System;
using System.Linq;
using BadNorth.Musketeers;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.Ballistics;
using Voxels.TowerDefense.UI.UpgradeScreen;

GameContent.Load();
// The loader adds the plugin component to a GameObject, so its Awake runs.
new GameObject("BepInEx_Manager").AddComponent<MusketeersPlugin>();

var hero = new HeroDefinition { classUpgrade = new SerializableHeroUpgrade(ResourceList<HeroUpgradeDefinition>.Get(GameContent.ArcherId), 1) };
var menu = new GameObject("Upgrade menu").AddComponent<SuperUpgradeMenu>();
menu.hero = hero;
menu.MaybeInitialize();
menu.up.SetActive(true);
Console.WriteLine("Offers: " + string.Join(", ", menu.options.Select(option => option.name)));
var musketeers = menu.options.First(option => option.upgrade.name != GameContent.ArcherId);
var coins = 60;
hero.TryPurchase(musketeers.upgrade, musketeers.level, ref coins);
menu.up.SetActive(false);
Console.WriteLine($"Bought {musketeers.name}: class {hero.classUpgrade.definition.name} at level {hero.classUpgrade.level}, {coins} coins left");

// The hero's musketeer squad meets an enemy beyond the archers' range of 10 but within its own;
// frames run until a round is fired.
GameContent.SpawnSquad(hero, Vector3.zero);
var enemy = GameContent.SpawnEnemy(new Vector3(0, 0, 11));
while (Arrow.launched.Count == 0 && Time.time < 10) EngineLoop.RunFrame();
var round = Traverse.Create(Arrow.launched[0]);
var flight = round.Field<Projectile>("projectile").Value;
Console.WriteLine($"Round fired at {Time.time:F2} s from {flight.pos}, speed {flight.velocity.magnitude:F1}, damage {round.Field<AttackSettings>("attackSettings").Value.damage}");
var health = enemy.health;
for (var frame = 0; frame < 30; frame++) EngineLoop.RunFrame();
Console.WriteLine($"The round hit: the enemy took {health - enemy.health} damage");
