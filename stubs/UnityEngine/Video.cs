// Stand-in for UnityEngine.Video: a VideoPlayer that keeps its url, target and playing state.
// Nothing is decoded or shown.
using UnityEngine;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoPlayer : Behaviour
    {
        /// <summary>
        /// playOnAwake is never read, so unlike Unity's player this one never starts itself; only
        /// Play and Stop change isPlaying.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public bool isLooping { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public Renderer targetMaterialRenderer { get; set; }
        public string targetMaterialProperty { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public AudioSource TargetAudioSource { get; private set; }
        public bool isPlaying { get; private set; }

        public void SetTargetAudioSource(ushort track, AudioSource source) => TargetAudioSource = source;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
