using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections;

/// <summary>
/// A manager class that manages the main menu scene of cast conflict, it handles play, settings, credits and quit button functions. It manages the opening of the settings panel prefab
/// and the opening of the credits panel
/// </summary>
public class MainMenuManager : MonoBehaviour
{
    [Header("Buttons")]
    [SerializeField] private Button playButton;      // play button
    [SerializeField] private Button settingsButton;  // settings button
    [SerializeField] private Button creditsButton;   // credits button
    [SerializeField] private Button quitButton;      // quit button

    [Header("Panels")]
    [SerializeField] private GameObject creditsPanel;  // main credits panel object
    [SerializeField] private GameObject settingsPanelPrefab; // prefab so we instantiate it into the existing canvas instead of remaining as a panel object, since settings window needs to open above the credits window

    [Header("Credits Panel")]
    [SerializeField] private Button settingsBackButton;   // back button for settings panel
    [SerializeField] private Button creditsBackButton; // back button for cast conflict credits panel
    [SerializeField] private ScrollRect creditsScrollRect; // scrollrect control for auto scrolling back to top

    private SettingsPanelController settingsPanelInstance;

    private void Start() 
    {
        // subscribing buttons to their respective methods
        playButton.onClick.AddListener(OnPlayClicked); // when the button is clicked execute playclicked method
        settingsButton.onClick.AddListener(OnSettingsClicked); // when the button is clicked execute settingsclicked method
        creditsButton.onClick.AddListener(OnCreditsClicked); // when the button is clicked execute creditsclicked method
        quitButton.onClick.AddListener(OnQuitClicked); // when the button is clicked execute quitclicked method

        settingsBackButton.onClick.AddListener(ClosePanels); // when the button is clicked execute closepanels method
        creditsBackButton.onClick.AddListener(ClosePanels); // when the button is clicked execute closepanels method

        ClosePanels(); // close panels on start

        // runtime panel creation
        if(settingsPanelPrefab != null)
        {
            // Instantiated under this object so it shares its canvas. The prefab root needs a
            // SettingsPanelController, or ClosePanel below throws.
            settingsPanelInstance = Instantiate(settingsPanelPrefab, transform).GetComponent<SettingsPanelController>();
            settingsPanelInstance.ClosePanel(); // only open when option is clicked
        }
    }

    // buttons onclick event listener functions

    private void OnPlayClicked() 
    {
        // Must match the scene name LobbyManager checks in OnSceneLoaded, which is what sets up
        // networking.
        SceneManager.LoadScene("LobbyScene"); // loads the lobby scene
    }

    private void OnSettingsClicked()
    {
        if(settingsPanelInstance != null)
        {
            settingsPanelInstance.OpenPanel(); // delegate the opening and closing to the panel manager itself
        }
    }

    private void OnCreditsClicked()
    {
        creditsPanel.SetActive(true); // open the credits panel

        // Started on this behaviour rather than on the panel, so ClosePanels can stop it.
        StartCoroutine(ResetCreditsScroll()); // reset the panel scroll to top when cthe credits window is opened again
    }

    // scrollrect reset coroutine, waits until the end of the frame before moving the scroll back to the top
    private IEnumerator ResetCreditsScroll()
    {
        // Waiting lets the newly shown ScrollRect lay out first, so the position set below is not
        // overwritten.
        yield return new WaitForEndOfFrame();
        // 1 is the top of the content and 0 the bottom.
        creditsScrollRect.verticalNormalizedPosition = 1f;
    }

    private void OnQuitClicked()
    {
        Application.Quit(); // Instruct the application to shut down and exit the game
    }

    private void ClosePanels() // violating single responsibility principle for convenience
    {
        creditsPanel.SetActive(false); // closing the credits panel
        // Stops every coroutine on this behaviour, so a scroll reset left pending by a quick open
        // and close does not run on the hidden panel.
        StopAllCoroutines(); // stopping the credits scroll coroutine if any
    }
}
