/*
 * Checks how a musketeer picks and aims at targets. The tests cover its longer search radius,
 * straight aim with lead at a moving enemy, sight blocked by cover or another body, and the rule
 * that at most two musketeers commit to one enemy. They read the private aim target from the
 * shooter's Archery and the radius from its LineOfSight.
 */
using System.Linq;
using BadNorth.Musketeers;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.Ballistics;
using Xunit;

public class TargetingTests {
    static Agent Target(Agent shooter) => Host.Field<LineOfSight.Sight>(shooter.GetComponent<Archery>(), "target").agent;

    [Fact]
    public void MusketeersAimStraightAtTheLedAimPointBeyondTheArchersRange() {
        Host.NewScene();
        var musketeer = Host.Musketeer();
        var archer = Host.Archer(4);
        // At z = 11 the enemy is inside the musketeer's 11.5 radius, but at about 11.7 from the
        // archer at x = 4 it is outside the archer's 10.
        var enemy = GameContent.SpawnEnemy(new Vector3(0, 0, 11));
        enemy.navPos.velocity = new Vector3(2, 0, 0);
        Host.Run(0.1f);
        var archery = musketeer.GetComponent<Archery>();
        Assert.True(archery.shooting.active);
        Assert.Same(enemy, Target(musketeer));
        Assert.False(archer.GetComponent<Archery>().shooting.active);
        // The lead is the enemy's velocity times the flight time at speed 32, and the aim is that
        // led offset rescaled to length 32.
        var offset = enemy.col.bounds.center - archery.ShootPos;
        var led = offset + enemy.navPos.velocity * (offset.magnitude / 32);
        Host.Near(led.normalized * 32, archery.aimDirTarget);
    }

    [Fact]
    public void TheSearchRadiusIsTheArchersTimesOnePointOneFiveUpTo14Point4() {
        Host.NewScene();
        var sight = Host.Musketeer().GetComponent<LineOfSight>();
        // 10 × 1.15 = 11.5, and the squared radius is kept to match.
        Assert.Equal(11.5f, Host.Field<float>(sight, "radius"), 4);
        Assert.Equal(11.5f * 11.5f, Host.Field<float>(sight, "sqRadius"), 3);
        // A base of 13 would give 14.95, which is capped at 14.4.
        sight.SetupLineOfSight(13);
        Assert.Equal(14.4f, Host.Field<float>(sight, "radius"), 4);
        Assert.Equal(14.4f * 14.4f, Host.Field<float>(sight, "sqRadius"), 3);
        Assert.Equal(10, Host.Field<float>(Host.Archer(3).GetComponent<LineOfSight>(), "radius"));
    }

    [Fact]
    public void EnemiesBehindCoverOrAnotherBodyAreNotInSight() {
        Host.NewScene();
        var sight = Host.Musketeer().GetComponent<LineOfSight>();
        // The line from the origin to (-3, 8) crosses z = 4 at x = -1.5, inside the wall, which
        // spans x from -2 to -1.
        GameContent.SpawnEnemy(new Vector3(-3, 0, 8));
        var wall = new GameObject("Wall") { layer = LayerMaster.Cover }.AddComponent<Collider>();
        wall.transform.position = new Vector3(-1.5f, 0, 4);
        wall.size = new Vector3(1, 2, 0.2f);
        // The line to (3, 9) crosses z = 4.5 at x = 1.5, right through the clear enemy, so that
        // enemy is the only one in sight.
        var far = GameContent.SpawnEnemy(new Vector3(3, 0, 9));
        var clear = GameContent.SpawnEnemy(new Vector3(1.5f, 0, 4.5f));
        Host.Run(0.02f);
        Assert.Equal(new[] { clear }, sight.enemies.Select(enemy => enemy.agent));
        // An aimed-at enemy that steps behind cover is given up for one in the clear.
        Host.Run(0.1f);
        // At (-3, 9) the aimed-at enemy is behind the wall, so the far one takes the round, and 8
        // damage leaves it at 2.
        clear.transform.position = new Vector3(-3, 0, 9);
        Host.Run(1);
        Assert.Equal(2, far.health);
    }

    [Fact]
    public void AtMostTwoMusketeersCommitToOneEnemyUntilOneIsGone() {
        Host.NewScene();
        var hero = Host.Hero(Host.Musketeers, 2);
        var squad = GameContent.SpawnSquad(hero, new Vector3(-1, 0, 0), Vector3.zero, new Vector3(1, 0, 0));
        var enemy = GameContent.SpawnEnemy(new Vector3(0, 0, 8));
        Host.Run(0.1f);
        // Of the three musketeers, two aim and shoot at the lone enemy and the third stays idle.
        var committed = squad.Where(musketeer => Target(musketeer) == enemy && musketeer.GetComponent<Archery>().shooting.active).ToArray();
        Assert.Equal(2, committed.Length);
        Assert.False(squad.Except(committed).Single().GetComponent<Archery>().shooting.active);
        // A second enemy in the clear takes the third shooter; the first keeps two at most.
        var second = GameContent.SpawnEnemy(new Vector3(4, 0, 8));
        Host.Run(0.1f);
        Assert.Equal(new[] { 2, 1 }, new[] { enemy, second }.Select(target => squad.Count(musketeer => Target(musketeer) == target)));
        committed = squad.Where(musketeer => Target(musketeer) == enemy).ToArray();
        // Destroying one committed musketeer frees its slot, and a newly spawned musketeer takes
        // it.
        Object.Destroy(committed[0].gameObject);
        var fourth = GameContent.SpawnSquad(hero, new Vector3(-2, 0, 0))[0];
        Host.Run(0.1f);
        Assert.Same(enemy, Target(fourth));
    }
}
