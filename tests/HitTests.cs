/*
 * Checks what happens when rounds and arrows meet shields, cover and ground. Shields are tested
 * both by running live shooters and by calling Shield.ModifyAttack directly with built attacks.
 * Cover and ground are boxes placed on the matching layer. A round breaks through a shield that
 * stops an arrow, and where an arrow sticks in or bounces off a surface, the round ends in a dust
 * puff and goes back to the pool.
 */
using System.Linq;
using BadNorth.Musketeers;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.Ballistics;
using Xunit;

public class HitTests {
    /// <summary>
    /// Makes a box on the given layer, centred at position with the given full size.
    /// </summary>
    static Collider Block(int layer, Vector3 position, Vector3 size) {
        var block = new GameObject("Block") { layer = layer }.AddComponent<Collider>();
        block.transform.position = position;
        block.size = size;
        return block;
    }

    [Fact]
    public void ARoundBreaksAFrontalShieldBlockThatStopsAnArrow() {
        Host.NewScene();
        Host.Musketeer();
        var archer = Host.Archer(1.5f);
        var enemy = GameContent.SpawnEnemy(new Vector3(0, 0, 9), shield: true);
        var shield = enemy.GetComponent<Shield>();
        shield.shielding.SetActive(true);
        Host.Run(2);
        // Two seconds give one launch each from the musketeer and from the archer beside it.
        Assert.Equal(2, Arrow.launched.Count);
        // Only the round gets through: the shield takes a quarter of its 8 damage, so 6 comes off
        // 10 health and leaves 4, and the smash effect plays once.
        Assert.Equal(10 - 8 * 0.75f, enemy.health);
        Assert.Contains(("Sfx/HitShieldSmash", enemy.gameObject), IslandGameplayManager.combatAudioRequests);
        Assert.Single(shield.shieldSmash.playedAt);
        // The archer's launch is the one that is not a round, and it is stopped with its own smash
        // sound.
        var arrow = Arrow.launched.Single(launch => !MusketeerCombat.IsRound(launch));
        Assert.Contains(("Sfx/Arrow/Smash", arrow.gameObject), IslandGameplayManager.combatAudioRequests);
    }

    [Fact]
    public void OnlyHitsWithinSixtyDegreesOfTheShieldOrFromTheFrontWhileCrouchingBreakThrough() {
        Host.NewScene();
        var shield = GameContent.SpawnEnemy(Vector3.zero, shield: true).GetComponent<Shield>();
        shield.shielding.SetActive(true);
        var round = Arrow.Take();
        // Giving a pooled arrow the musket shot settings makes the shield treat it as a round.
        Traverse.Create(round).Field("projectileSettings").SetValue(MusketeerCombat.Shot);
        Attack Hit(Arrow by, float degrees, out bool blocked) {
            // At 0 degrees the attack points straight into the shield's face, and larger angles
            // turn it about the vertical axis.
            var attack = new Attack { damage = 8, monoAttacker = by, direction = Quaternion.Euler(0, degrees, 0) * -shield.shield.forward };
            blocked = shield.ModifyAttack(ref attack);
            return attack;
        }
        // At 55 degrees the round breaks through for 6 of its 8 damage, with the shield-smash
        // sound and effect. At 65 degrees it is blocked, and at 120 degrees the shield does not
        // block at all.
        var through = Hit(round, 55, out var blocked);
        Assert.False(blocked);
        Assert.Equal((6f, "ShieldSmash", shield.shieldSmash), (through.damage, through.soundSuffix, through.effect));
        Hit(round, 65, out blocked);
        Assert.True(blocked);
        Hit(round, 120, out blocked);
        Assert.False(blocked);
        Hit(Arrow.Take(), 0, out blocked);
        Assert.True(blocked);
        // With the range shield raised, even an 85-degree round gets through for 6.
        shield.rangeShield.SetActive(true);
        Assert.Equal(6, Hit(round, 85, out blocked).damage);
        Assert.False(blocked);
    }

    [Fact]
    public void ARoundStopsOnCoverWithADustPuffWhereAnArrowSticks() {
        Host.NewScene();
        Host.Musketeer();
        Host.Archer(3);
        GameContent.SpawnEnemy(new Vector3(0, 0, 9));
        GameContent.SpawnEnemy(new Vector3(3, 0, 9));
        Host.NextLaunch();
        var round = Arrow.launched.Single(MusketeerCombat.IsRound);
        var arrow = Arrow.launched.Single(launch => launch != round);
        // Each box is 0.2 deep and centred at z = 5, so its near face is at z = 4.9; the second
        // box is taller.
        Block(LayerMaster.Cover, new Vector3(0, 0, 5), new Vector3(2, 2, 0.2f));
        Block(LayerMaster.Cover, new Vector3(3, 1, 5), new Vector3(2, 4, 0.2f));
        Host.Run(1);
        var dust = PrefabManager.instance.dustEffect.playedAt;
        // Only the round makes dust, at the near face, and it goes back to the pool with a smash
        // sound, while the arrow stays stopped at the same face.
        Assert.Equal(4.9f, dust.Single().z, 3);
        Assert.Contains(("Sfx/Arrow/Smash", round.gameObject), IslandGameplayManager.combatAudioRequests);
        Assert.False(round.gameObject.activeSelf);
        Assert.True(arrow.gameObject.activeSelf && !arrow.projectiling.active);
        Assert.Equal(4.9f, arrow.transform.position.z, 3);
    }

    [Fact]
    public void AGlancingRoundPuffsWhereAnArrowBouncesAndWithoutAnIslandOnlyPools() {
        Host.NewScene();
        Host.Musketeer();
        GameContent.SpawnEnemy(new Vector3(0, 0, 9)).health = 1000;
        var round = Host.NextLaunch();
        // The floor's top is at y = 0.33, in the round's path to the enemy at z = 9.
        var floor = Block(LayerMaster.Ground, new Vector3(0, 0.165f, 8), new Vector3(4, 0.33f, 10));
        Host.Run(0.3f);
        Assert.Single(PrefabManager.instance.dustEffect.playedAt);
        Assert.False(round.gameObject.activeSelf);
        // An arrow glancing off the same floor bounces on.
        var arrow = Arrow.Take();
        arrow.transform.position = new Vector3(0, 0.4f, 4);
        // A plain arrow moving 10 forward and dropping 2 from y = 0.4 bounces instead: five frames
        // later it is still flying and rising.
        arrow.Shoot(null, new Vector3(0, -2, 10), new ProjectileSettings(), default, LayerMaster.arrowLow, LayerMaster.arrowHigh);
        Host.Run(0.1f);
        Assert.True(arrow.projectiling.active);
        Assert.True(Host.Field<Projectile>(arrow, "projectile").velocity.y > 0);
        // Without an island, a round into cover only goes back to the pool.
        Object.Destroy(Singleton<IslandGameplayManager>.instance.island);
        Object.Destroy(floor.gameObject);
        var last = Host.NextLaunch();
        Block(LayerMaster.Cover, new Vector3(0, 0, 5), new Vector3(2, 2, 0.2f));
        Host.Run(0.3f);
        Assert.Single(PrefabManager.instance.dustEffect.playedAt);
        Assert.False(last.gameObject.activeSelf);
        Assert.DoesNotContain(IslandGameplayManager.combatAudioRequests, sound => sound.sender == last.gameObject);
    }
}
