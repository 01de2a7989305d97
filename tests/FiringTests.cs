/*
 * Drives the game's frame loop through Host to check how a musketeer's shot looks and behaves once
 * an enemy is in range. The tests cover where a round starts, its speed and boosted attack, the
 * sprite it shows, how long the flash and smoke stay up, the five-second reload, which sounds
 * play, and how the target's in-flight count follows the round. Each test starts from
 * Host.NewScene and waits with Host.NextLaunch or Host.Run, which step 0.02-second frames, so
 * every timing here is a whole number of frames.
 */
using System.Linq;
using BadNorth.Musketeers;
using HarmonyLib;
using UnityEngine;
using Voxels.TowerDefense;
using Voxels.TowerDefense.Ballistics;
using Xunit;

public class FiringTests {
    [Fact]
    public void AMusketeerFiresAStraightHarderRoundFromTheMuzzleWithFlashAndSmoke() {
        Host.NewScene();
        var musketeer = Host.Musketeer();
        GameContent.SpawnEnemy(new Vector3(0, 0, 9));
        var round = Host.NextLaunch();
        Assert.True(MusketeerAppearance.TryGetMuzzle(musketeer, out var muzzle));
        Assert.Equal(muzzle, round.transform.position);
        // The round holds the shared MusketeerCombat.Shot settings object itself, read from its
        // private field.
        Assert.Same(MusketeerCombat.Shot, Host.Field<ProjectileSettings>(round, "projectileSettings"));
        var velocity = Host.Field<Projectile>(round, "projectile").velocity;
        // Checked to three decimal places, so the round flies at a speed of 32 in the direction it
        // was aimed.
        Assert.Equal(32, velocity.magnitude, 3);
        var native = musketeer.GetComponent<Archery>().attackSettings;
        var boosted = Host.Field<AttackSettings>(round, "attackSettings");
        // Compared with the musketeer's own archery stats, the round does twice the damage and 2.4
        // times the knockback.
        Assert.Equal((native.damage * 2, native.knockback * 2.4f), (boosted.damage, boosted.knockback));
        // The arrow sprite on the root is hidden, and only the child named Musketeer pellet is
        // drawn.
        Assert.False(round.spriteRenderer.enabled);
        Assert.True(round.GetComponentsInChildren<SpriteRenderer>().Single(renderer => renderer.name == "Musketeer pellet").enabled);
        var effects = musketeer.GetComponent<MusketeerShotEffects>();
        var flash = Host.Field<SpriteRenderer>(effects, "flash");
        var smoke = Host.Field<MusketeerMuzzleSmoke>(effects, "smoke").gameObject;
        Assert.True(flash.enabled && smoke.activeSelf);
        // After three frames the round sits exactly velocity × 0.06 from the muzzle, so nothing
        // bends its path, and the flash is still shown.
        Host.Run(0.06f);
        Host.Near(muzzle + velocity * 0.06f, round.transform.position);
        Assert.True(flash.enabled);
        // The flash is gone at four frames, 0.08 seconds.
        Host.Run(0.02f);
        Assert.False(flash.enabled);
        // 77 more frames reach 1.62 seconds with the smoke still up, and two more, at 1.66
        // seconds, turn it off.
        Host.Run(1.54f);
        Assert.True(smoke.activeSelf);
        Host.Run(0.04f);
        Assert.False(smoke.activeSelf);
    }

    [Fact]
    public void ArchersStillShootPlainArrowsThatLookLikeArrowsAfterARound() {
        Host.NewScene();
        var archer = Host.Archer();
        GameContent.SpawnEnemy(new Vector3(0, 0, 9));
        var arrow = Host.NextLaunch();
        // A plain arrow keeps the archer's own trajectory settings and unchanged attack settings.
        Assert.Same(archer.GetComponent<TrajectoryUtility>().settings, Host.Field<ProjectileSettings>(arrow, "projectileSettings"));
        Assert.Equal(archer.GetComponent<Archery>().attackSettings, Host.Field<AttackSettings>(arrow, "attackSettings"));
        Assert.True(arrow.spriteRenderer.enabled);
        // A round back in the pool shows as an arrow when an archer takes it.
        Host.NewScene();
        Host.Musketeer();
        GameContent.SpawnEnemy(new Vector3(0, 0, 9));
        var round = Host.NextLaunch();
        // Within 25 frames the round has gone back to the pool inactive.
        Host.Run(0.5f);
        Assert.False(round.gameObject.activeSelf);
        // An archer three units over takes the next launch, which must be that same pooled object,
        // drawn as an arrow with the pellet hidden.
        Host.Archer(3);
        Assert.Same(round, Host.NextLaunch());
        Assert.True(round.spriteRenderer.enabled);
        Assert.False(round.GetComponentsInChildren<SpriteRenderer>().Single(renderer => renderer.name == "Musketeer pellet").enabled);
    }

    [Fact]
    public void NoSecondRoundIsFiredOrArrowSpentForFiveSeconds() {
        Host.NewScene();
        var archery = Host.Musketeer().GetComponent<Archery>();
        // A thousand health keeps the enemy alive, so the musketeer has a target throughout the
        // reload.
        GameContent.SpawnEnemy(new Vector3(0, 0, 9)).health = 1000;
        Host.NextLaunch();
        var fired = Time.time;
        // 249 frames, just short of five seconds after the first launch.
        Host.Run(4.98f);
        // The game's own call to shoot is refused while reloading.
        Assert.Null(archery.Shoot(Vector3.forward * 32, archery.GetComponent<TrajectoryUtility>().settings));
        // The refused call leaves only the first launch recorded, no shootable held, and the
        // shooting state inactive.
        Assert.Single(Arrow.launched);
        Assert.Null(Host.Field<Shootable>(archery, "shootable"));
        Assert.False(archery.shooting.active);
        Host.NextLaunch();
        // The next round comes at least 5 seconds after the first, and no more than 0.6 seconds
        // later than that.
        Assert.InRange(Time.time - fired, 5, 5.6f);
    }

    [Fact]
    public void MusketeersMakeNoBowSoundsAndTheirGunshotFollowsTheSfxSetting() {
        Host.NewScene();
        var musketeer = Host.Musketeer();
        var archer = Host.Archer(3);
        GameContent.SpawnEnemy(new Vector3(0, 0, 9)).health = 1000;
        GameContent.SpawnEnemy(new Vector3(3, 0, 9)).health = 1000;
        Profile.userSettings.sfxVolume = 5;
        // Thirty frames are enough for the archer to draw and shoot and for the musketeer to fire.
        Host.Run(0.6f);
        var sounds = IslandGameplayManager.combatAudioRequests;
        // Requests are pairs of a clip path and its sender, and none may come from the musketeer.
        Assert.DoesNotContain(sounds, sound => sound.sender == musketeer.gameObject);
        Assert.Contains(("Sfx/English/Archer/Draw", archer.gameObject), sounds);
        Assert.Contains(("Sfx/English/Archer/Shoot", archer.gameObject), sounds);
        // Reads the private static voices of MusketeerShotAudio and keeps those now playing.
        AudioSource[] Playing() => Traverse.Create(typeof(MusketeerShotAudio)).Field<AudioSource[]>("voices").Value.Where(voice => voice.isPlaying).ToArray();
        // With the setting at 5, which is half the default of 10, exactly one voice plays at 0.99
        // × 0.5.
        Assert.Equal(0.99f * 0.5f, Playing().Single().volume, 3);
        Profile.userSettings.sfxVolume = 0;
        var rounds = Arrow.launched.Count;
        // 5.5 seconds outlasts the reload, so more rounds fire, yet with the setting at 0 no voice
        // plays.
        Host.Run(5.5f);
        Assert.True(Arrow.launched.Count > rounds);
        Assert.Empty(Playing());
    }

    [Fact]
    public void TheTargetsInFlightCountFollowsTheRoundUntilItReturnsAfterItsFlightTime() {
        Host.NewScene();
        Host.Musketeer();
        var enemy = GameContent.SpawnEnemy(new Vector3(0, 0, 11));
        var round = Host.NextLaunch();
        Assert.Equal(1, MusketeerTargeting.InFlightCount(enemy));
        // With the enemy's collider off, the round cannot hit it and flies for its full time.
        enemy.col.enabled = false;
        // After 22 frames the round is still flying and still counted, and one frame later it is
        // back in the pool and the count is 0.
        Host.Run(0.44f);
        Assert.True(round.projectiling.active);
        Assert.Equal(1, MusketeerTargeting.InFlightCount(enemy));
        Host.Run(0.02f);
        Assert.False(round.gameObject.activeSelf);
        Assert.Equal(0, MusketeerTargeting.InFlightCount(enemy));
    }
}
