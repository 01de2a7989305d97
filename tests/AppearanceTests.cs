/*
 * Checks the musketeer look built onto an archer agent. Setup swaps the bow mesh for a musket and
 * a strap-and-pouch kit that share one material, and the uniform strip resists later SetSprite2
 * calls. After a shot, a reload pose moves the musket and shows a glove for about five seconds.
 * Destroying the look component restores the bow, the archer strip and the child objects. An
 * archer built in the same scene is the control case, and each test begins with Host.NewScene.
 */
using System.Linq;
using BadNorth.Musketeers;
using UnityEngine;
using Voxels.TowerDefense;
using Xunit;

public class AppearanceTests {
    /// <summary>
    /// PropertyToID gives the same id for the same name within the process, so this id matches
    /// whatever the look code writes under "_Hover".
    /// </summary>
    static readonly int Hover = Shader.PropertyToID("_Hover");

    static Transform BowPose(Agent agent) => agent.transform.Find("bowAimer").Find("BowAnim");
    static Transform Musket(Agent agent) => agent.transform.Find("Musketeer weapon mount").Find("Musketeer musket");

    /// <summary>
    /// Reads a copy of the renderer's block. A key that was never set reads as 0, so 0 here means
    /// unset or set to 0.
    /// </summary>
    static float HoverOf(Renderer renderer) {
        var properties = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(properties);
        return properties.GetFloat(Hover);
    }

    [Fact]
    public void SettingUpAMusketeerShowsAMusketAndKitInUniformInPlaceOfTheBow() {
        Host.NewScene();
        var musketeer = Host.Musketeer();
        var archer = Host.Archer(2);
        musketeer.GetComponent<Archery>().Setup();
        var bow = BowPose(musketeer).Find("Bow");
        Assert.Null(bow.GetComponent<MeshFilter>().sharedMesh);
        Assert.False(bow.GetComponent<MeshRenderer>().enabled);
        var musket = Musket(musketeer).GetComponent<MeshRenderer>();
        var kit = musketeer.transform.Find("Musketeer strap and pouch").GetComponent<MeshRenderer>();
        Assert.True(musket.enabled && kit.enabled);
        Assert.Equal("Musketeer equipment palette", musket.sharedMaterial.mainTexture.name);
        Assert.Same(musket.sharedMaterial, kit.sharedMaterial);
        Assert.Equal(new Rect(0, 128, 64, 126), musketeer.spriteAnimator.sprite2.rect);
        Assert.Single(musketeer.GetComponentsInChildren<MusketeerAppearance>());
        Assert.Single(musketeer.GetComponentsInChildren<Transform>(), child => child.name == "Musketeer weapon mount");
        var archerBow = BowPose(archer).Find("Bow");
        Assert.NotNull(archerBow.GetComponent<MeshFilter>().sharedMesh);
        Assert.True(archerBow.GetComponent<MeshRenderer>().enabled);
        Assert.Equal("PartTex_Archer", archer.spriteAnimator.sprite2.name);
        // The mount follows the bow pose and hides with it; hovering leaves the equipment rigid.
        MusketeerAppearance.TryGetMuzzle(musketeer, out var muzzle);
        musketeer.transform.Find("bowAimer").rotation = Quaternion.Euler(0, 40, 0);
        musketeer.GetComponent<AgentSelected>().hovered = true;
        // One frame lets the behaviours react to the rotation and the hover flag before positions
        // and property blocks are compared.
        EngineLoop.RunFrame();
        Host.Near(BowPose(musketeer).TransformPoint(bow.localPosition), Musket(musketeer).position);
        Assert.True(MusketeerAppearance.TryGetMuzzle(musketeer, out var turned) && (turned - muzzle).magnitude > 0.1f);
        // The bow, though hidden, gets hover 1, while the musket and kit stay at 0.
        Assert.Equal((1f, 0f, 0f), (HoverOf(bow.GetComponent<MeshRenderer>()), HoverOf(musket), HoverOf(kit)));
        BowPose(musketeer).gameObject.SetActive(false);
        EngineLoop.RunFrame();
        // A frame after the bow pose is hidden, the mount, which is the musket's parent, must be
        // inactive too.
        Assert.False(Musket(musketeer).parent.gameObject.activeSelf);
    }

    [Fact]
    public void TheUniformStaysWhenTheGameSetsAnotherStrip() {
        Host.NewScene();
        var musketeer = Host.Musketeer();
        var archer = Host.Archer(2);
        var uniform = musketeer.spriteAnimator.sprite2;
        // Any sprite serves here. The musketeer must keep its uniform strip, while the archer
        // takes the new one.
        var drawPose = Sprite.Create(new Texture2D(64, 126), new Rect(0, 0, 64, 126), Vector2.one, 100);
        musketeer.spriteAnimator.SetSprite2(drawPose);
        archer.spriteAnimator.SetSprite2(drawPose);
        Assert.Same(uniform, musketeer.spriteAnimator.sprite2);
        Assert.Same(drawPose, archer.spriteAnimator.sprite2);
    }

    [Fact]
    public void AfterAShotTheReloadPoseMovesTheMusketAndShowsTheGloveForFiveSeconds() {
        Host.NewScene();
        var musketeer = Host.Musketeer();
        GameContent.SpawnEnemy(new Vector3(0, 0, 9)).health = 1000;
        var musket = Musket(musketeer);
        var rest = (musket.localPosition, musket.localRotation);
        // Run(2.5) puts the check partway through the reload. A further Run(2.6) makes 5.1
        // seconds, just past five, when the glove must be hidden and the musket back at its rest
        // pose.
        Host.NextLaunch();
        Host.Run(2.5f);
        var glove = musket.Find("Musketeer reload hand").gameObject;
        Assert.True(glove.activeSelf);
        Assert.NotEqual(rest, (musket.localPosition, musket.localRotation));
        Host.Run(2.6f);
        Assert.False(glove.activeSelf);
        Assert.Equal(rest, (musket.localPosition, musket.localRotation));
    }

    [Fact]
    public void DestroyingTheLookPutsTheBowAndTheOldStripBack() {
        Host.NewScene();
        var musketeer = Host.Musketeer();
        var bow = BowPose(musketeer).Find("Bow");
        // In this stub, Destroy releases the component immediately, so the restored state can be
        // checked without running a frame.
        Object.Destroy(musketeer.GetComponent<MusketeerAppearance>());
        Assert.NotNull(bow.GetComponent<MeshFilter>().sharedMesh);
        Assert.True(bow.GetComponent<MeshRenderer>().enabled);
        Assert.Equal("PartTex_Archer", musketeer.spriteAnimator.sprite2.name);
        Assert.Null(musketeer.transform.Find("Musketeer weapon mount"));
        Assert.Null(musketeer.transform.Find("Musketeer strap and pouch"));
    }
}
