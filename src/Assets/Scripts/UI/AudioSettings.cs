/*
 * Keeps four linear mixer volume levels (master, music, SFX, voice), saves them in PlayerPrefs,
 * and pushes them to an AudioMixer as decibels. Each parameter-name string is used both as the
 * PlayerPrefs key and as the exposed mixer parameter. Initialize loads the saved values, falling
 * back to the defaults, and applies them. Each setter updates its field, saves it, then reapplies
 * all four levels.
 */
using UnityEngine;
using UnityEngine.Audio;

[CreateAssetMenu(fileName = "AudioSettings", menuName = "Settings/Audio Settings")]
public class AudioSettings : ScriptableObject
{
    [Header("Mixer")]
    public AudioMixer mainMixer;

    [Header("Mixer Parameter Names")]
    public string masterVolumeParam = "MasterVolume";
    public string musicVolumeParam = "MusicVolume";
    public string sfxVolumeParam = "SFXVolume";
    public string voiceVolumeParam = "VoiceVolume";
    
    [Header("Default Values")]
    [Range(0.0001f, 1f)] public float defaultMaster = 1f;
    [Range(0.0001f, 1f)] public float defaultMusic = 1f;
    [Range(0.0001f, 1f)] public float defaultSfx = 1f;
    [Range(0.0001f, 1f)] public float defaultVoice = 1f;

    /// <summary>
    /// These hold runtime levels and stay at zero until Initialize or a setter runs.
    /// </summary>
    [HideInInspector] public float masterVolume;
    [HideInInspector] public float musicVolume;
    [HideInInspector] public float sfxVolume;
    [HideInInspector] public float voiceVolume;

    public void Initialize()
    {
        masterVolume = PlayerPrefs.GetFloat(masterVolumeParam, defaultMaster);
        musicVolume = PlayerPrefs.GetFloat(musicVolumeParam, defaultMusic);
        sfxVolume = PlayerPrefs.GetFloat(sfxVolumeParam, defaultSfx);
        voiceVolume = PlayerPrefs.GetFloat(voiceVolumeParam, defaultVoice);
        ApplyToMixer();
    }

    public void SetMasterVolume(float value) { masterVolume = value; PlayerPrefs.SetFloat(masterVolumeParam, value); ApplyToMixer(); }
    public void SetMusicVolume(float value) { musicVolume = value; PlayerPrefs.SetFloat(musicVolumeParam, value); ApplyToMixer(); }
    public void SetSfxVolume(float value) { sfxVolume = value; PlayerPrefs.SetFloat(sfxVolumeParam, value); ApplyToMixer(); }
    public void SetVoiceVolume(float value) { voiceVolume = value; PlayerPrefs.SetFloat(voiceVolumeParam, value); ApplyToMixer(); }

    public void ApplyToMixer()
    {
        // mainMixer must be assigned; every call sends all four levels, not just the one that
        // changed.
        mainMixer.SetFloat(masterVolumeParam, ConvertToDecibels(masterVolume));
        mainMixer.SetFloat(musicVolumeParam, ConvertToDecibels(musicVolume));
        mainMixer.SetFloat(sfxVolumeParam, ConvertToDecibels(sfxVolume));
        mainMixer.SetFloat(voiceVolumeParam, ConvertToDecibels(voiceVolume));
    }

    private float ConvertToDecibels(float linearValue)
    {
        // Converts linear gain with 20·log10. For example, 1 gives 0 dB and 0.5 gives about -6.02
        // dB. Zero or negative input is clamped to 0.0001, giving 20·(-4) = -80 dB.
        return Mathf.Log10(Mathf.Max(linearValue, 0.0001f)) * 20f;
    }
}
