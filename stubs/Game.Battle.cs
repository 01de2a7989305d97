// Stand-in for the game's battle (Voxels.TowerDefense, .Ballistics, .SpriteMagic): agents, the
// archers' line of sight, aiming and shooting, arrow flight, shields, hover, and the singletons that
// take sound and effect requests, each recorded where a run can read it.
using System;
using System.Collections.Generic;
using UnityEngine;
using Voxels.TowerDefense.Ballistics;
using Voxels.TowerDefense.SpriteMagic;

namespace Voxels.TowerDefense {
    public class AgentState {
        public Action OnActivate;
        public Action OnDeactivate;
        public bool active { get; private set; }

        public void SetActive(bool value) {
            if (active == value) return;
            active = value;
            (value ? OnActivate : OnDeactivate)?.Invoke();
        }
    }

    public class NavPos {
        public Vector3 velocity;
    }

    public class Squad : MonoBehaviour { }

    public class EnglishSquad : Squad {
        public HeroDefinition hero;
    }

    public class Agent : MonoBehaviour {
        internal static readonly List<Agent> all = new List<Agent>();

        public Squad squad;
        public Collider col;
        public SpriteAnimator spriteAnimator;
        public NavPos navPos = new NavPos();
        public AgentState aliveAndGrounded = new AgentState();
        public float health = 10;

        public Vector3 chestPos => transform.position + Vector3.up * 0.3f;

        void OnEnable() => all.Add(this);
        void OnDisable() => all.Remove(this);

        public void Setup(Squad squad) {
            this.squad = squad;
            aliveAndGrounded.SetActive(true);
            var archery = GetComponent<Archery>();
            if (archery) archery.Setup();
        }

        // Takes the damage, is pushed along the attack, shows its effect and sounds it.
        public void Harm(Attack attack) {
            health -= attack.damage;
            transform.position += attack.direction.normalized * (attack.knockback * 0.1f);
            if (attack.effect) attack.effect.PlayAt(chestPos, Quaternion.LookRotation(-attack.direction), Vector3.one);
            IslandGameplayManager.RequestCombatAudio("Sfx/Hit" + attack.soundSuffix, gameObject);
            if (health <= 0) aliveAndGrounded.SetActive(false);
        }
    }

    public struct AttackSettings {
        public float damage;
        public float knockback;
    }

    public struct Attack {
        public float damage;
        public float knockback;
        public Vector3 direction;
        public MonoBehaviour monoAttacker;
        public string soundSuffix;
        public Effect effect;
    }

    public class Shield : MonoBehaviour {
        public Transform shield;
        public Effect shieldSmash;
        public AgentState shielding = new AgentState();
        public AgentState rangeShield = new AgentState();

        // A raised shield blocks an attack that meets its front half.
        public bool ModifyAttack(ref Attack attack) {
            if (!shielding.active || !shield || Vector3.Dot(shield.forward, -attack.direction.normalized) <= 0) return false;
            attack.damage = 0;
            attack.soundSuffix = "Shield";
            return true;
        }
    }

    public class Archery : MonoBehaviour {
        public Agent agent;
        public AgentState shooting = new AgentState();
        public Vector3 aimDirTarget;
        public AttackSettings attackSettings = new AttackSettings { damage = 4, knockback = 1 };
        public float coolDown = 2;
        public float drawTime = 0.5f;
        Transform bowAimer;
        TrajectoryUtility trajectoryCalculator;
        LineOfSight lineOfSight;
        LineOfSight.Sight target;
        Shootable shootable;
        float coolDownTime;
        float drawnAt;

        public Vector3 ShootPos => bowAimer ? bowAimer.position : transform.position;

        public void Setup() {
            agent = GetComponent<Agent>();
            lineOfSight = GetComponent<LineOfSight>();
            trajectoryCalculator = GetComponent<TrajectoryUtility>();
            bowAimer = transform.Find("bowAimer");
            lineOfSight.SetupLineOfSight(trajectoryCalculator.maxValidRadius);
        }

        void Update() {
            if (!agent || !agent.aliveAndGrounded.active) return;
            if (!shooting.active) {
                if (Time.time >= coolDownTime) MaybeStartShooting();
                return;
            }
            if (!target.agent || !target.agent.aliveAndGrounded.active) {
                shooting.SetActive(false);
                return;
            }
            var aimed = AimAt(trajectoryCalculator, target.agent.chestPos, target.agent.navPos.velocity);
            if (bowAimer && aimDirTarget != Vector3.zero) bowAimer.rotation = Quaternion.LookRotation(aimDirTarget);
            if (aimed && Time.time >= drawnAt) Shoot(aimDirTarget, trajectoryCalculator.settings);
        }

        public bool MaybeStartShooting() {
            target = lineOfSight.target;
            if (!target.agent) return false;
            IslandGameplayManager.RequestCombatAudio("Sfx/English/Archer/Draw", gameObject);
            if (!shootable) shootable = HoldArrow();
            drawnAt = Time.time + drawTime;
            shooting.SetActive(true);
            return true;
        }

        // The launch velocity that meets the led target under gravity at about the top speed.
        bool AimAt(TrajectoryUtility trajectory, Vector3 targetPos, Vector3 targetVelocity) {
            var offset = targetPos - ShootPos;
            var flightTime = Mathf.Max(0.1f, offset.magnitude / trajectory.settings.maxSpeed);
            aimDirTarget = offset / flightTime + targetVelocity + Vector3.up * (0.5f * trajectory.settings.gravity * flightTime);
            return offset != Vector3.zero;
        }

        public Shootable Shoot(Vector3 shootDir, ProjectileSettings projectileSettings) {
            IslandGameplayManager.RequestCombatAudio("Sfx/English/Archer/Shoot", gameObject);
            var arrow = shootable as Arrow ?? HoldArrow();
            shootable = null;
            arrow.Shoot(agent, shootDir, projectileSettings, attackSettings, target.mask0, target.mask1);
            coolDownTime = Time.time + coolDown;
            shooting.SetActive(false);
            return arrow;
        }

        Arrow HoldArrow() {
            var arrow = Arrow.Take();
            arrow.transform.position = ShootPos;
            return arrow;
        }

        void OnDestroy() {
            if (shootable is Arrow held && held) held.ReturnToPool();
        }
    }

    public class AgentSelected : MonoBehaviour {
        static readonly int HoverProperty = Shader.PropertyToID("_Hover");

        public Agent agent;
        public bool hovered;

        void Update() => UpdateHover();

        void UpdateHover() {
            var properties = new MaterialPropertyBlock();
            foreach (var renderer in agent.GetComponentsInChildren<Renderer>(true)) {
                renderer.GetPropertyBlock(properties);
                properties.SetFloat(HoverProperty, hovered ? 1 : 0);
                renderer.SetPropertyBlock(properties);
            }
        }
    }

    public static class GameObjectExtensions {
        public static T GetComponentInParentIncludingInactive<T>(this GameObject gameObject) where T : Component {
            for (var transform = gameObject.transform; transform; transform = transform.parent) {
                var component = transform.GetComponent<T>();
                if (component) return component;
            }
            return null;
        }
    }

    public struct LayerInfo {
        public LayerInfo(int layer) => this.layer = layer;

        public readonly int layer;
        public LayerMask mask => 1 << layer;
    }

    public static class LayerMaster {
        public const int Ground = 8, Cover = 9, Bodies = 10, LongshipModules = 11;
        public static readonly LayerMask arrowLow = 1 << Ground | 1 << Cover;
        public static readonly LayerMask arrowHigh = 1 << Ground | 1 << Cover;
        public static readonly LayerMask longshipModulesMask = 1 << LongshipModules;
        public static readonly LayerInfo viBodies = new LayerInfo(Bodies);
    }

    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {
        public static T instance { get; private set; }

        protected void Awake() => instance = this as T;
    }

    public class ScriptableObjectSingleton<T> : ScriptableObject where T : ScriptableObject {
        public static T instance { get; set; }
    }

    public class IslandGameplayManager : Singleton<IslandGameplayManager> {
        public static readonly List<(string eventName, GameObject sender)> combatAudioRequests = new List<(string, GameObject)>();

        public GameObject island;

        public static void RequestCombatAudio(string eventName, GameObject gameObject) => combatAudioRequests.Add((eventName, gameObject));
    }

    public class LevelCamera : Singleton<LevelCamera> {
        public Camera cameraRef;
    }

    public class Effect : ScriptableObject {
        public readonly List<Vector3> playedAt = new List<Vector3>();

        public void PlayAt(Vector3 position, Quaternion rotation, Vector3 scale) => playedAt.Add(position);
    }

    public class PrefabManager : ScriptableObjectSingleton<PrefabManager> {
        public Effect dustEffect;
    }

    public class UserSettings : ScriptableObject {
        public int sfxVolume = 10;
    }

    public static class Profile {
        public static UserSettings userSettings;
    }
}

namespace Voxels.TowerDefense.SpriteMagic {
    public class SpriteAnimator : MonoBehaviour {
        public Sprite sprite2;
        public Transform aimer;

        public void SetSprite2(Sprite newSprite) => sprite2 = newSprite;
    }
}

namespace Voxels.TowerDefense.Ballistics {
    public class LineOfSight : MonoBehaviour {
        public struct Sight {
            public Agent agent;
            public LayerMask mask0;
            public LayerMask mask1;
        }

        public Agent agent;
        public readonly List<Sight> enemies = new List<Sight>();
        float radius;
        float sqRadius;

        // The nearest enemy in sight.
        public Sight target {
            get {
                var nearest = default(Sight);
                var nearestSq = float.MaxValue;
                foreach (var sight in enemies) {
                    var distanceSq = (sight.agent.transform.position - transform.position).sqrMagnitude;
                    if (distanceSq < nearestSq) {
                        nearestSq = distanceSq;
                        nearest = sight;
                    }
                }
                return nearest;
            }
        }

        public void SetupLineOfSight(float range) {
            agent = GetComponent<Agent>();
            radius = range;
            sqRadius = range * range;
        }

        // Arrows fly in an arc, so any enemy in range is in sight.
        public Sight GetSight(Agent targetAgent) =>
            new Sight { agent = targetAgent, mask0 = LayerMaster.arrowLow, mask1 = LayerMaster.arrowHigh };

        void Update() {
            enemies.Clear();
            if (!agent) return;
            foreach (var other in Agent.all.ToArray()) {
                if (other.squad is EnglishSquad == agent.squad is EnglishSquad || !other.aliveAndGrounded.active
                    || (other.transform.position - transform.position).sqrMagnitude > sqRadius) continue;
                var sight = GetSight(other);
                if (sight.agent) enemies.Add(sight);
            }
        }
    }

    [Serializable]
    public class ProjectileSettings {
        public float minSpeed;
        public float maxSpeed;
        public float drag;
        public float gravity;
    }

    public class TrajectoryUtility : MonoBehaviour {
        public ProjectileSettings settings;
        public float maxValidRadius = 10;
    }

    public class Projectile {
        public Vector3 pos;
        public Vector3 velocity;
    }

    public class Shootable : MonoBehaviour {
        protected ProjectileSettings projectileSettings;
    }

    public class Arrow : Shootable {
        static readonly Stack<Arrow> pool = new Stack<Arrow>();

        // Stand-in only: every launch in order, for a run to follow.
        public static readonly List<Arrow> launched = new List<Arrow>();

        public SpriteRenderer spriteRenderer;
        public AgentState projectiling = new AgentState();
        public string smashSound = "Sfx/Arrow/Smash";
        readonly Projectile projectile = new Projectile();
        LayerMask mask0;
        LayerMask mask1;
        int hitLayer = LayerMaster.viBodies.layer;
        AttackSettings attackSettings;
        Vector3 hitNormal;

        // An arrow from the pool, or a new one when the pool is empty.
        public static Arrow Take() {
            while (pool.Count > 0) {
                var arrow = pool.Pop();
                if (!arrow) continue;
                arrow.gameObject.SetActive(true);
                return arrow;
            }
            return GameContent.CreateArrow();
        }

        public void Shoot(Agent shooter, Vector3 velocity, ProjectileSettings projectileSettings, AttackSettings attackSettings,
                          LayerMask mask0, LayerMask mask1) {
            this.projectileSettings = projectileSettings;
            this.attackSettings = attackSettings;
            this.mask0 = mask0;
            this.mask1 = mask1;
            projectile.pos = transform.position;
            projectile.velocity = velocity;
            projectiling.SetActive(true);
            launched.Add(this);
        }

        // One step of flight: drag and gravity, then a look ahead for bodies and the rising or falling mask.
        void FixedUpdate() {
            if (!projectiling.active) return;
            var step = Time.fixedDeltaTime;
            projectile.velocity = projectile.velocity * Mathf.Max(0, 1 - projectileSettings.drag * step)
                + Vector3.down * (projectileSettings.gravity * step);
            var velocity = projectile.velocity;
            var mask = (velocity.y > 0 ? mask0 : mask1) | 1 << hitLayer;
            if (Physics.Raycast(projectile.pos, velocity, out var hit, velocity.magnitude * step, mask)) {
                if (hit.collider.gameObject.layer == hitLayer) HitBody(hit);
                else if (Vector3.Dot(velocity.normalized, hit.normal) > -0.3f) {
                    hitNormal = hit.normal;
                    Bounce();
                }
                else Stick(hit);
                return;
            }
            projectile.pos += velocity * step;
            transform.position = projectile.pos;
        }

        void HitBody(RaycastHit hit) {
            var target = hit.collider.GetComponent<Agent>();
            var attack = new Attack {
                damage = attackSettings.damage, knockback = attackSettings.knockback,
                direction = projectile.velocity.normalized, monoAttacker = this
            };
            var shield = target ? target.GetComponent<Shield>() : null;
            if (shield && shield.ModifyAttack(ref attack)) {
                Smash(hit.point, projectile.velocity);
                return;
            }
            if (target) target.Harm(attack);
            ReturnToPool();
        }

        void Bounce() => projectile.velocity = Vector3.Reflect(projectile.velocity, hitNormal) * 0.4f;

        public void Stick(RaycastHit hit) {
            projectiling.SetActive(false);
            projectile.pos = hit.point;
            transform.position = hit.point;
        }

        public void Smash(Vector3 pos, Vector3 dir) {
            transform.position = pos;
            IslandGameplayManager.RequestCombatAudio(smashSound, gameObject);
            ReturnToPool();
        }

        public void ReturnToPool() {
            projectiling.SetActive(false);
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
            pool.Push(this);
        }
    }
}
