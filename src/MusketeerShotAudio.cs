/*
 * Plays a gunshot through a pool of twelve AudioSources on one object kept across scene loads,
 * with the clip loaded from an embedded resource on first use. Play caps shots at three per
 * rendered frame and uses the first idle voice. It sets pan and volume from the shot's viewport
 * position, the game's SFX setting and the number of shots already played this frame. Report logs
 * only the first message ever passed to it.
 */
using BepInEx.Logging;using System.IO;
using UnityEngine;
namespace BadNorth.Musketeers{internal static class MusketeerShotAudio{
private const int VoiceCount=12;
private const float MainShotGain=.99f,VolleyGainFalloff=3.5f;private static GameObject emitter;private static AudioSource[] voices;private static int soundFrame=-1,soundsThisFrame;private static bool reportedPlayback;
internal static ManualLogSource Logger{private get;set;}
internal static void Play(Vector3 position,Camera camera){
    // The SFX setting is on a 0–10 scale; with no user settings it is treated as 10.
    int sfxVolume=Voxels.TowerDefense.Profile.userSettings?Voxels.TowerDefense.Profile.userSettings.sfxVolume:10;
    if(sfxVolume<=0){Report("Musketeer gunshot suppressed because the game's SFX volume is zero.");return;}
    if(soundFrame!=Time.frameCount){soundFrame=Time.frameCount;soundsThisFrame=0;}
    if(soundsThisFrame>=3)return;
    if(!emitter)CreateVoices();
    // If all twelve voices are busy, the shot is dropped silently.
    foreach(var voice in voices)if(!voice.isPlaying){
        Vector3 screen=camera&&camera.isActiveAndEnabled?camera.WorldToViewportPoint(position):new Vector3(.5f,.5f,1);
        float horizontal=screen.x*2-1,vertical=screen.y*2-1;
        // outside measures how far past the screen edge the shot is, in half-viewport units.
        // Viewport x 1.25 gives horizontal 1.5, outside 0.5 and framingGain 0.725.
        float outside=Mathf.Max(Mathf.Abs(horizontal),Mathf.Abs(vertical))-1;
        float framingGain=Mathf.Lerp(1,.45f,Mathf.Clamp01(outside));
        voice.panStereo=Mathf.Clamp(horizontal,-1,1)*.45f;
        // Later shots in the same frame are quieter: the second is divided by 4.5 and the third by
        // 8.
        voice.volume=MainShotGain*Mathf.Clamp01(sfxVolume/10f)*framingGain/(1+soundsThisFrame*VolleyGainFalloff);voice.Play();soundsThisFrame++;Report("Musketeer gunshot submitted. SFX volume "+sfxVolume+", listener paused "+AudioListener.pause+", listener gain "+AudioListener.volume+".");return;
    }
}
static void CreateVoices(){
    emitter=new GameObject("Musketeer gunshot audio");Object.DontDestroyOnLoad(emitter);
    var clip=LoadShotClip();voices=new AudioSource[VoiceCount];
    for(int i=0;i<voices.Length;i++){var voice=emitter.AddComponent<AudioSource>();voice.playOnAwake=false;voice.priority=32;voice.clip=clip;voices[i]=voice;}
}
static void Report(string message){if(reportedPlayback)return;reportedPlayback=true;Logger?.LogInfo(message);}
static AudioClip LoadShotClip(){
    using(var stream=typeof(MusketeerShotAudio).Assembly.GetManifestResourceStream("BadNorth.Musketeers.MusketCharleville.wav"))using(var reader=new BinaryReader(stream)){
        // Skips the first 44 bytes and reads the rest as little-endian 16-bit samples, then plays
        // them as one channel at 24000 Hz.
        var samples=new float[(stream.Length-44)/2];stream.Position=44;
        for(int i=0;i<samples.Length;i++)samples[i]=reader.ReadInt16()/32768f;
        var clip=AudioClip.Create("Musketeer shot - Charleville",samples.Length,1,24000,false);clip.SetData(samples,0);return clip;
    }
}}}
