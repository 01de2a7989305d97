/*
 * Shows a brief muzzle flash, muzzle smoke and a gunshot sound when an agent fires. Play attaches
 * one effects component per shooter, moves the origin to the musket muzzle when
 * MusketeerAppearance finds one, and calls Fire. Fire builds the flash sprite and a smoke object
 * on first use. LateUpdate fades and shrinks the flash over 0.075 s of unscaled time, turns it
 * along the shot's on-screen direction, and then disables itself.
 */
using Voxels.TowerDefense;using UnityEngine;using UnityEngine.SceneManagement;
namespace BadNorth.Musketeers{internal sealed class MusketeerShotEffects:MonoBehaviour{
const float FlashSeconds=.075f;static Sprite flashSprite;
static Camera battleCamera;SpriteRenderer flash;MusketeerMuzzleSmoke smoke;Vector3 position,direction;float firedAt;
internal static void Play(Agent shooter,Vector3 origin,Vector3 velocity,int layer){
    if(!shooter||!shooter.gameObject.activeInHierarchy)return;
    var effects=shooter.GetComponent<MusketeerShotEffects>();if(!effects)effects=shooter.gameObject.AddComponent<MusketeerShotEffects>();
    if(MusketeerAppearance.TryGetMuzzle(shooter,out Vector3 muzzle))origin=muzzle;
    effects.Fire(origin,velocity.normalized,layer);
}
void Fire(Vector3 origin,Vector3 heading,int layer){
    if(!flash){var container=new GameObject("Musketeer shot effects"){layer=layer};container.transform.SetParent(transform,false);flash=container.AddComponent<SpriteRenderer>();if(!flashSprite)flashSprite=CreateFlashSprite();flash.sprite=flashSprite;flash.sortingOrder=1;}
    // The flash sits 0.07 units ahead of the origin. Calling LateUpdate directly places it this
    // frame and resolves battleCamera before the smoke and audio receive it.
    position=origin+heading*.07f;direction=heading;firedAt=Time.unscaledTime;flash.enabled=true;enabled=true;LateUpdate();
    // The smoke is moved into the shooter's scene rather than parented to it, so it can outlive
    // the shooter; OnDestroy schedules its removal.
    if(!smoke){var smokeObject=new GameObject("Musketeer muzzle smoke"){layer=layer};SceneManager.MoveGameObjectToScene(smokeObject,gameObject.scene);smoke=smokeObject.AddComponent<MusketeerMuzzleSmoke>();}
    smoke.Play(origin,heading,battleCamera);
    MusketeerShotAudio.Play(position,battleCamera);
}
/// <summary>
/// Active smoke gets Lifetime seconds to finish, and inactive smoke is destroyed at once.
/// </summary>
void OnDestroy(){if(smoke)Destroy(smoke.gameObject,smoke.gameObject.activeSelf?MusketeerMuzzleSmoke.Lifetime:0f);}
void LateUpdate(){
    // Alpha falls as 1−p² while scale shrinks toward 0.65; at p = 0.5 the alpha is 0.75 and the
    // scale 0.825.
    float progress=(Time.unscaledTime-firedAt)/FlashSeconds;if(progress>=1){flash.enabled=false;enabled=false;return;}
    flash.transform.position=position;flash.transform.localScale=Vector3.one*Mathf.Lerp(1,.65f,progress);
    flash.color=new Color(1,1,1,1-progress*progress);
    // screenAngle is the heading's angle in the camera plane. A heading along the camera's up
    // gives 90°, which turns the sprite's rightward rays to point up on screen.
    if(!battleCamera||!battleCamera.isActiveAndEnabled){var cameraController=Singleton<LevelCamera>.instance;battleCamera=cameraController&&cameraController.cameraRef?cameraController.cameraRef:Camera.main;}if(battleCamera){var cameraTransform=battleCamera.transform;float screenAngle=Mathf.Atan2(Vector3.Dot(direction,cameraTransform.up),Vector3.Dot(direction,cameraTransform.right))*Mathf.Rad2Deg;flash.transform.rotation=cameraTransform.rotation*Quaternion.AngleAxis(screenAngle,Vector3.forward);}
}
/// <summary>
/// Pixels map to points centred on pixel (14, 16). Intensity is the brightest of a halo and three
/// tapered rays pointing right. Colour runs from orange to pale yellow, and alpha reaches full at
/// intensity 0.625.
/// </summary>
static Sprite CreateFlashSprite(){var pixels=new Color32[48*32];for(int y=0;y<32;y++)for(int x=0;x<48;x++){var point=new Vector2((x+.5f-14)/20f,(y+.5f-16)/14f);float halo=Mathf.Clamp01(1.25f-point.magnitude*2.8f);float across=RayIntensity(point,new Vector2(1.6f,0),.20f);float upper=RayIntensity(point,new Vector2(.72f,.64f),.14f);float lower=RayIntensity(point,new Vector2(.58f,-.55f),.14f);float intensity=Mathf.Max(halo,across,upper,lower);Color color=Color.Lerp(new Color(1,.32f,.055f),new Color(1,.96f,.74f),intensity);color.a=Mathf.Clamp01(intensity*1.6f);pixels[y*48+x]=color;}
    // A pivot x of 0.2917, about 14/48, puts the halo centre on the sprite's position.
    var texture=new Texture2D(48,32,TextureFormat.RGBA32,false){name="Musketeer muzzle flash",wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};texture.SetPixels32(pixels);texture.Apply(false,true);return Sprite.Create(texture,new Rect(0,0,48,32),new Vector2(.29166666f,.5f),110);}
/// <summary>
/// distance01 projects the point onto the segment from the origin to the tip. Width narrows
/// linearly to zero at the tip, and brightness falls with a square root, so halfway along the width
/// halves and the peak is about 0.71.
/// </summary>
static float RayIntensity(Vector2 point,Vector2 tip,float width){float distance01=Vector2.Dot(point,tip)/tip.sqrMagnitude;if(distance01<0||distance01>=1)return 0;float normalWidth=width*(1-distance01);float offset=(point-tip*distance01).magnitude;return Mathf.Clamp01(1-offset/normalWidth)*Mathf.Sqrt(1-distance01);}}}
