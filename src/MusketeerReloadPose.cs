/*
 * Animates a reload gesture by offsetting this object's local pose from the rest pose captured in
 * Awake, and shows a small glove child while loading. Play builds the glove on first use, sets the
 * deadline and enables the component. LateUpdate then drives the pose each frame until the
 * deadline passes. OnDisable restores the rest pose and hides the glove. The glove mesh is static
 * and built once, so every instance uses the first caller's paletteU.
 */
using UnityEngine;
namespace BadNorth.Musketeers{internal sealed class MusketeerReloadPose:MonoBehaviour{private static Mesh gloveMesh;private Vector3 restPosition;private Quaternion restRotation;private Transform glove;private float readyAt;void Awake(){restPosition=transform.localPosition;restRotation=transform.localRotation;enabled=false;}
/// <summary>
/// The glove child is created only on the first call, using this object's layer and the given
/// material; later calls only move the deadline. It starts hidden because LateUpdate shows it only
/// for progress in [0.13, 0.87).
/// </summary>
internal void Play(float deadline,Material material,float paletteU){if(!glove){if(!gloveMesh)gloveMesh=MakeGlove(paletteU);var hand=new GameObject("Musketeer reload hand"){layer=gameObject.layer};glove=hand.transform;glove.SetParent(transform,false);hand.AddComponent<MeshFilter>().sharedMesh=gloveMesh;hand.AddComponent<MeshRenderer>().sharedMaterial=material;hand.SetActive(false);}readyAt=deadline;enabled=true;}
/// <summary>
/// Progress covers only the last five seconds before readyAt; with 2.5 s left, it is 0.5. Past the
/// deadline the pose disables itself, and OnDisable puts back the rest pose.
/// </summary>
void LateUpdate(){if(Time.time>=readyAt){enabled=false;return;}float progress=Mathf.Clamp01(1-(readyAt-Time.time)/MusketeerCombat.ReloadSeconds);float pull=Ease(progress,.02f,.17f)*(1-Ease(progress,.79f,1));float tap=Gesture(progress,.22f,.59f)+.55f*Gesture(progress,.57f,.76f);transform.localPosition=restPosition+new Vector3(-.016f,-.043f,-.030f)*pull;transform.localRotation=restRotation*Quaternion.Euler(44f*pull-9f*tap,-17f*pull,-14f*pull);bool loading=progress>=.13f&&progress<.87f;if(glove.gameObject.activeSelf!=loading)glove.gameObject.SetActive(loading);if(loading){float reachAndReturn=Ease(progress,.13f,.25f)*(1-Ease(progress,.74f,.87f));glove.localPosition=new Vector3(-.068f+.048f*reachAndReturn,-.011f+.025f*tap,-.022f+.126f*reachAndReturn-.052f*tap);glove.localRotation=Quaternion.Euler(12f-30f*tap,0,-18f);}}
/// <summary>
/// Runs whether the disable came from LateUpdate passing the deadline or from elsewhere, so the arm
/// is returned to rest either way.
/// </summary>
void OnDisable(){transform.localPosition=restPosition;transform.localRotation=restRotation;if(glove)glove.gameObject.SetActive(false);}
/// <summary>
/// Returns 0 before start, 1 after end, and a smoothstep ramp between, because InverseLerp clamps.
/// </summary>
static float Ease(float progress,float start,float end)=>Mathf.SmoothStep(0,1,Mathf.InverseLerp(start,end,progress));
/// <summary>
/// A single sine bump that is about 0 at start and end and peaks at 1 at the midpoint, for example
/// 0.405 within (0.22, 0.59).
/// </summary>
static float Gesture(float progress,float start,float end)=>Mathf.Sin(Mathf.PI*Mathf.InverseLerp(start,end,progress));
/// <summary>
/// Six vertices and eight triangles form a closed solid. Every UV is (paletteU, 0.5), so the
/// material is sampled at one palette point. UploadMeshData(true) drops the CPU-side copy.
/// </summary>
static Mesh MakeGlove(float paletteU){var color=new Vector2(paletteU,.5f);var mesh=new Mesh{name="Musketeer reload glove",vertices=new[]{new Vector3(0,.014f,0),new Vector3(0,-.012f,0),new Vector3(.018f,0,0),new Vector3(0,0,.026f),new Vector3(-.018f,0,0),new Vector3(0,0,-.022f)},triangles=new[]{0,3,2,0,4,3,0,5,4,0,2,5,1,2,3,1,3,4,1,4,5,1,5,2},uv=new[]{color,color,color,color,color,color}};mesh.RecalculateNormals();mesh.UploadMeshData(true);return mesh;}}}
