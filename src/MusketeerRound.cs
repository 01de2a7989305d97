/*
 * Swaps an Arrow's visuals for a dark billboard pellet while it flies and holds one in-flight
 * count on a target. For keeps at most one round per arrow. BeginFlight hides the arrow's other
 * renderers, creates the pellet once, and starts a lifetime after which FixedUpdate returns the
 * arrow to its pool. OnDisable releases the reservation, ends the flight and restores the hidden
 * renderers together.
 */
using Voxels.TowerDefense;using Voxels.TowerDefense.Ballistics;using UnityEngine;using System.Collections.Generic;
namespace BadNorth.Musketeers{internal sealed class MusketeerRound:MonoBehaviour{private static Sprite pelletSprite;private readonly List<Renderer> hiddenRenderers=new List<Renderer>();private static Camera viewCamera;private SpriteRenderer pellet;private Arrow arrow;private Agent reservedTarget;private float expiresAt;private bool inFlight;
internal static MusketeerRound For(Arrow arrow){var round=arrow.GetComponent<MusketeerRound>();return round?round:arrow.gameObject.AddComponent<MusketeerRound>();}

internal void HideArrow(){
    // Only renderers that are enabled are recorded, including those on inactive children, so
    // RestoreAppearance re-enables exactly those. A second call adds nothing because its renderers
    // are already off.
    foreach(var renderer in GetComponentsInChildren<Renderer>(true))if(renderer!=pellet&&renderer.enabled){hiddenRenderers.Add(renderer);renderer.enabled=false;}
}

internal void BeginFlight(Arrow projectile,float lifetime){
    HideArrow();
    if(!pellet){var container=new GameObject("Musketeer pellet");container.layer=projectile.spriteRenderer?projectile.spriteRenderer.gameObject.layer:gameObject.layer;container.transform.SetParent(transform,false);pellet=container.AddComponent<SpriteRenderer>();if(!pelletSprite)pelletSprite=CreatePelletSprite();pellet.sprite=pelletSprite;pellet.color=new Color32(25,23,22,255);}
    pellet.enabled=true;arrow=projectile;expiresAt=Time.time+lifetime;inFlight=true;
}

internal void RestoreAppearance(){
    if(pellet)pellet.enabled=false;
    foreach(var renderer in hiddenRenderers)if(renderer)renderer.enabled=true;
    hiddenRenderers.Clear();
}

internal void ReserveTarget(Agent target){
    // Does nothing when not flying, for a destroyed target, or when this target is already held,
    // so each round adds at most one to one target's count.
    if(!inFlight||!target||reservedTarget==target)return;
    ReleaseTarget();reservedTarget=target;MusketeerTargeting.ChangeInFlightCount(target,1);
}
/// <summary>
/// The object cast checks the raw reference, so a target destroyed after reservation still has its
/// count decremented rather than being skipped by Unity's null comparison.
/// </summary>
void ReleaseTarget(){if((object)reservedTarget==null)return;MusketeerTargeting.ChangeInFlightCount(reservedTarget,-1);reservedTarget=null;}
void LateUpdate(){
    if(!inFlight)return;
    // The camera is cached statically and looked up again only when it is missing or inactive,
    // preferring the level camera over Camera.main.
    if(!viewCamera||!viewCamera.isActiveAndEnabled){var cameraController=Singleton<LevelCamera>.instance;viewCamera=cameraController&&cameraController.cameraRef?cameraController.cameraRef:Camera.main;}
    pellet.transform.rotation=viewCamera?viewCamera.transform.rotation:Quaternion.identity;
}
/// <summary>
/// Ends the shot after its lifetime, but only while the arrow is still projectiling.
/// </summary>
void FixedUpdate(){if(inFlight&&Time.time>=expiresAt&&arrow.projectiling.active)arrow.ReturnToPool();}
void OnDisable(){ReleaseTarget();inFlight=false;arrow=null;RestoreAppearance();}
/// <summary>
/// Builds a 16×16 white disc whose alpha fades over the last pixel before radius 7.5, so distance 7
/// gives alpha 127. Because the disc is white, the SpriteRenderer colour tints it. At 400 pixels
/// per unit it is 0.04 units wide.
/// </summary>
static Sprite CreatePelletSprite(){var pixels=new Color32[16*16];for(int y=0;y<16;y++)for(int x=0;x<16;x++){float distance=new Vector2(x-7.5f,y-7.5f).magnitude;byte alpha=(byte)(255*Mathf.Clamp01(7.5f-distance));pixels[y*16+x]=new Color32(255,255,255,alpha);}var texture=new Texture2D(16,16,TextureFormat.RGBA32,false){name="Musketeer pellet",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};texture.SetPixels32(pixels);texture.Apply(false,true);return Sprite.Create(texture,new Rect(0,0,16,16),Vector2.one*.5f,400);}}}
