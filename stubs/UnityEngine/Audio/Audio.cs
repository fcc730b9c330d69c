// Stand-in for Unity's audio: the mixer writes each value set on it to standard output and has the groups Master,
// Master/Music, Master/SFX and Master/Voice; an AudioSource stands in for the speakers and writes what it plays.
using System.Globalization;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        private readonly AudioMixerGroup[] groups =
            new[] { "Master", "Master/Music", "Master/SFX", "Master/Voice" }.Select(path => new AudioMixerGroup { name = path }).ToArray();

        /// <summary>
        /// Always returns true here; Unity returns false when the mixer exposes no parameter by
        /// that name.
        /// </summary>
        public bool SetFloat(string name, float value)
        {
            Debug.Log($"[Mixer] {name} = {value.ToString("0.##", CultureInfo.InvariantCulture)} dB");
            return true;
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(g => g.name.StartsWith(subPath)).ToArray();
    }
}

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal float[] samples;
        private int frequency;

        public float length => samples.Length / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples], frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            data.CopyTo(samples, offsetSamples);
            return true;
        }
    }

    public class AudioSource : MonoBehaviour
    {
        public AudioMixerGroup outputAudioMixerGroup;

        // the speakers: the Steam microphone stand-in records words one 16-bit sample a character, so they read back as words
        public void PlayOneShot(AudioClip clip)
        {
            string heard = new string(clip.samples.Select(s => (char)Mathf.RoundToInt(s * 32768f)).ToArray());
            Debug.Log($"[Speaker] {name} plays \"{heard}\" on {outputAudioMixerGroup?.name}");
        }
    }
}
