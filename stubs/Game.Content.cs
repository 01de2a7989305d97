// Stand-in for the game's content and scene set-up (Voxels.TowerDefense): the archer class upgrade
// with its terms, the island's singletons, and the agents as the game builds them. Stand-in only:
// the example and the tests call these in place of the game's own loading.
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using UnityEngine;
using Voxels.TowerDefense.Ballistics;
using Voxels.TowerDefense.SpriteMagic;

namespace Voxels.TowerDefense {
    public static class GameContent {
        public const string ArcherId = "Hero_Class_Archers";
        static readonly ProjectileSettings ArrowFlight = new ProjectileSettings { minSpeed = 6, maxSpeed = 12, drag = 0, gravity = 9.81f };
        static readonly Sprite ArcherStrip = BlankSprite("PartTex_Archer", 64, 126, 100);
        static readonly Mesh BowMesh = new Mesh { name = "Bow", vertices = new Vector3[3], triangles = new[] { 0, 1, 2 } };
        static readonly Material BowMaterial = new Material((Shader)null) { name = "Agent palette" };

        // Registers the archer class upgrade and its English terms once, and sets up the island anew.
        public static void Load() {
            if (!ResourceList<HeroUpgradeDefinition>.dictionary.ContainsKey(ArcherId)) {
                var levels = new[] { 15, 25, 40 }.Select((cost, level) => new HeroUpgradeDefinition.Level {
                    cost = cost, description = ArcherId + "/Level" + level, prepurchaseDescription = ArcherId + "/Buy" + level
                });
                ResourceList<HeroUpgradeDefinition>.Add(new HeroClassUpgradeDefinition {
                    name = ArcherId, nameTerm = ArcherId + "/Name", shortDescription = ArcherId + "/Description",
                    infoSprite = BlankSprite("Archers icon", 64, 64, 64), levels = levels.ToArray(),
                    squadLevelTerms = Enumerable.Range(0, 4).Select(level => ArcherId + "/Squad" + level).ToArray()
                });
                LocalizationManager.table["en"] = new Dictionary<string, string> {
                    [ArcherId + "/Name"] = "Archers", [ArcherId + "/Description"] = "Shoot arrows over the enemy's shields.",
                    [ArcherId + "/Level2"] = "Volleys of arrows.", [ArcherId + "/Squad3"] = "Longbowmen"
                };
            }
            if (!Singleton<IslandGameplayManager>.instance) {
                new GameObject("IslandGameplayManager").AddComponent<IslandGameplayManager>().island = new GameObject("Island");
                var camera = new GameObject("Main Camera").AddComponent<Camera>();
                camera.transform.SetPositionAndRotation(new Vector3(0, 10, -10), Quaternion.Euler(45, 0, 0));
                new GameObject("LevelCamera").AddComponent<LevelCamera>().cameraRef = camera;
            }
            if (!PrefabManager.instance) PrefabManager.instance = new PrefabManager { name = "PrefabManager", dustEffect = new Effect { name = "Dust" } };
            if (!Profile.userSettings) Profile.userSettings = new UserSettings();
        }

        // A squad of archers led by the hero, one at each position, facing +z.
        public static Agent[] SpawnSquad(HeroDefinition hero, params Vector3[] positions) {
            var squad = new GameObject("EnglishSquad").AddComponent<EnglishSquad>();
            squad.hero = hero;
            return positions.Select(position => SpawnArcher(squad, position)).ToArray();
        }

        static Agent SpawnArcher(Squad squad, Vector3 position) {
            var agent = Body("Archer", position);
            agent.gameObject.AddComponent<LineOfSight>();
            agent.gameObject.AddComponent<TrajectoryUtility>().settings = ArrowFlight;
            agent.gameObject.AddComponent<Archery>();
            agent.gameObject.AddComponent<AgentSelected>().agent = agent;
            var aimer = Child("bowAimer", agent.transform, new Vector3(0, 0.35f, 0.1f));
            var bow = Child("Bow", Child("BowAnim", aimer, Vector3.zero), new Vector3(0, 0, 0.05f)).gameObject;
            bow.AddComponent<MeshFilter>().sharedMesh = BowMesh;
            bow.AddComponent<MeshRenderer>().sharedMaterial = BowMaterial;
            agent.spriteAnimator = Child("Sprite", agent.transform, Vector3.zero).gameObject.AddComponent<SpriteAnimator>();
            agent.spriteAnimator.aimer = aimer;
            agent.spriteAnimator.sprite2 = ArcherStrip;
            agent.Setup(squad);
            return agent;
        }

        // An enemy facing -z, towards archers placed before it; with a shield when asked.
        public static Agent SpawnEnemy(Vector3 position, bool shield = false) {
            var agent = Body("Viking", position);
            agent.transform.rotation = Quaternion.Euler(0, 180, 0);
            if (shield) {
                var guard = agent.gameObject.AddComponent<Shield>();
                guard.shield = Child("Shield", agent.transform, new Vector3(0, 0.3f, 0.2f));
                guard.shieldSmash = new Effect { name = "ShieldSmash" };
            }
            agent.Setup(new GameObject("VikingSquad").AddComponent<Squad>());
            return agent;
        }

        internal static Arrow CreateArrow() {
            var arrow = new GameObject("Arrow").AddComponent<Arrow>();
            arrow.spriteRenderer = Child("ArrowSprite", arrow.transform, Vector3.zero).gameObject.AddComponent<SpriteRenderer>();
            arrow.spriteRenderer.sprite = BlankSprite("Arrow", 16, 4, 100);
            return arrow;
        }

        static Agent Body(string name, Vector3 position) {
            var body = new GameObject(name) { layer = LayerMaster.viBodies.layer };
            body.transform.position = position;
            var agent = body.AddComponent<Agent>();
            agent.col = body.AddComponent<Collider>();
            agent.col.center = new Vector3(0, 0.3f, 0);
            agent.col.size = new Vector3(0.4f, 0.6f, 0.4f);
            return agent;
        }

        static Transform Child(string name, Transform parent, Vector3 localPosition) {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        static Sprite BlankSprite(string name, int width, int height, float pixelsPerUnit) {
            var sprite = Sprite.Create(new Texture2D(width, height), new Rect(0, 0, width, height), Vector2.one * 0.5f, pixelsPerUnit);
            sprite.name = name;
            return sprite;
        }
    }
}
