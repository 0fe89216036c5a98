// Stand-in for the Unity engine (UnityEngine.dll): AudioSource, which records every request in StandInPlayer.Sounds.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        [NoClone] bool playing;
        [NoClone] int playFrame;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;

        // A looping sound plays until Stop; any other ends after the frame it started in.
        public bool isPlaying { get { return playing && (loop || Time.frameCount == playFrame); } }

        static string Name(AudioClip c) { return c == null ? "null" : c.name; }

        public void Play()
        {
            StandInPlayer.Sounds.Add("play:" + Name(clip) + (loop ? "+loop" : ""));
            playing = true;
            playFrame = Time.frameCount;
        }

        public void Stop()
        {
            StandInPlayer.Sounds.Add("stop:" + Name(clip));
            playing = false;
        }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        public void PlayOneShot(AudioClip clip, float volumeScale) { StandInPlayer.Sounds.Add("oneshot:" + Name(clip)); }
    }
}
