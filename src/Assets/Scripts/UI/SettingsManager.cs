/*
 * Keeps one persistent settings object across scene loads and exposes three audio mixer groups
 * that it looks up by path in the configured main mixer.
 */
using UnityEngine;
using UnityEngine.Audio;

public class SettingsManager : MonoBehaviour
{
    public static SettingsManager Instance { get; private set; }

    [SerializeField] private AudioSettings audioSettings;

    public AudioMixerGroup MusicMixerGroup { get; private set; }
    public AudioMixerGroup SfxMixerGroup { get; private set; }
    public AudioMixerGroup VoiceMixerGroup { get; private set; }

    private void Awake()
    {
        // A second instance destroys itself and returns early, so the first instance and its mixer
        // groups stay in place.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        
        audioSettings.Initialize();

        // Each lookup uses the first match, so a path missing from the mixer gives an empty array
        // and indexing it throws.
        MusicMixerGroup = audioSettings.mainMixer.FindMatchingGroups("Master/Music")[0];
        SfxMixerGroup = audioSettings.mainMixer.FindMatchingGroups("Master/SFX")[0];
        VoiceMixerGroup = audioSettings.mainMixer.FindMatchingGroups("Master/Voice")[0];
    }
}
