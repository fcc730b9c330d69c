using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// A manager class that handles the volume sliders, displays the percentage value of the volume, and loads/applies the selected volume.
/// </summary>
public class AudioSettingsUI : MonoBehaviour
{
    [Header("Data")]
    [SerializeField] private AudioSettings audioSettings;  // the data asaset that holds the volume settings

    [Header("UI Components")]
    [SerializeField] private Slider masterSlider;  // master volume slider
    [SerializeField] private Slider musicSlider;   // music volume slider
    [SerializeField] private Slider sfxSlider;     // sfx volume slider
    [SerializeField] private Slider voiceSlider;   // voice volume slider

    [SerializeField] private TextMeshProUGUI masterValueText; // tmp text element that shows the volume value, 0 - 100%
    [SerializeField] private TextMeshProUGUI musicValueText;  // music volume value text
    [SerializeField] private TextMeshProUGUI sfxValueText;    // sfx volume value text
    [SerializeField] private TextMeshProUGUI voiceValueText;  // voice volume value text

    private void OnEnable() // when the panel opens,
    {
        LoadSliderValues(); // load the saved volume values to display on the sliders
        UpdateValueTexts(); // and update the text so it shows volume percentage values (0 - 100%)
    }

    private void Start() // on start,
    {
        // subscribing the event handler methods to slider events

        masterSlider.onValueChanged.AddListener(OnMasterSliderChanged); // if the player changes the master volume slider, OnMasterSliderChanged()
        musicSlider.onValueChanged.AddListener(OnMusicSliderChanged);   // same thing for music slider
        sfxSlider.onValueChanged.AddListener(OnSfxSliderChanged);       // same thing for sfx slider
        voiceSlider.onValueChanged.AddListener(OnVoiceSliderChanged);   // same thing for voice slider
    }

    // method for when the master volume slider is changed
    private void OnMasterSliderChanged(float value)
    {
        audioSettings.SetMasterVolume(value); // set the volume of the master mixer to the slider value
        UpdateValueTexts(); // and update the text to reflect that
    }

    // same comments with OnMasterSliderChanged() are applicable from here on

    private void OnMusicSliderChanged(float value)
    {
        audioSettings.SetMusicVolume(value);
        UpdateValueTexts();
    }

    private void OnSfxSliderChanged(float value)
    {
        audioSettings.SetSfxVolume(value);
        UpdateValueTexts();
    }


    private void OnVoiceSliderChanged(float value)
    {
        audioSettings.SetVoiceVolume(value);
        UpdateValueTexts();
    }

    
    private void LoadSliderValues() // method for loading volume settings
    {
        // remove listeners from the sliders temporarily so it doesn't cause infinite feedback loops
        // if the player moves the slider a little, it triggers the onvaluechanged event, which triggers audiosettings.setmastervolume, which saves it
        // so we temporarily remove the listeners when loading
        masterSlider.onValueChanged.RemoveAllListeners();
        masterSlider.value = audioSettings.masterVolume; // set the slider visuals to the saved values
        masterSlider.onValueChanged.AddListener(OnMasterSliderChanged); // AND add the listeners back so we can still track player input

        musicSlider.onValueChanged.RemoveAllListeners();
        musicSlider.value = audioSettings.musicVolume;
        musicSlider.onValueChanged.AddListener(OnMusicSliderChanged);

        sfxSlider.onValueChanged.RemoveAllListeners();
        sfxSlider.value = audioSettings.sfxVolume;
        sfxSlider.onValueChanged.AddListener(OnSfxSliderChanged);

        voiceSlider.onValueChanged.RemoveAllListeners();
        voiceSlider.value = audioSettings.voiceVolume;
        voiceSlider.onValueChanged.AddListener(OnVoiceSliderChanged);
    }

    private void UpdateValueTexts() // method for updating volume percentage tmp text
    {
        // the slider value is a float ranging from 0 to 1
        // the text shows percentage values, so there is a need to round and multiply it by 100
        // mathf.roundtoint() function rounds the value to the nearest integer
        masterValueText.text = $"{Mathf.RoundToInt(audioSettings.masterVolume * 100)}%";
        musicValueText.text = $"{Mathf.RoundToInt(audioSettings.musicVolume * 100)}%";
        sfxValueText.text = $"{Mathf.RoundToInt(audioSettings.sfxVolume * 100)}%";
        voiceValueText.text = $"{Mathf.RoundToInt(audioSettings.voiceVolume * 100)}%";
    }
}
