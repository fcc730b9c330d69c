/*
 * Shows one lobby player's name, Steam avatar and host star, and wires a mute button whose
 * behavior depends on whose card it is. UpdateDisplay stores the player data that later clicks and
 * OnDisable read. On the local player's own card, the button toggles self-mute through
 * VoiceController, and the card's color follows that controller's event. On any other card, the
 * button flips a per-card mute flag and passes it to VoiceManager by SteamId. The avatar loads
 * asynchronously after the name and host star are set.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;

public class PlayerCard : MonoBehaviour
{
    /// <summary>
    /// Starts false and is not reset by UpdateDisplay, so it belongs to this card rather than to
    /// the data shown.
    /// </summary>
    private bool isLocallyMuted = false;

    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private RawImage avatarImage;
    [SerializeField] private GameObject hostStarIcon;
    [SerializeField] private Button muteButton; 

    private LobbyPlayerData currentPlayerData;
    
    // Called automatically when the GameObject is destroyed or disabled.
    private void OnDisable()
    {
        // Only unsubscribe if this card was for our local player.
        if (currentPlayerData.ClientId == LobbyManager.Instance.NetworkManager.LocalClientId)
        {
            VoiceController.OnSelfMuteToggled -= OnSelfMuteStatusChanged;
        }
    }

    public void UpdateDisplay(LobbyPlayerData data, bool isHost)
    {
        currentPlayerData = data;
        nameText.text = data.SteamName.ToString();
        GetSteamAvatar(data.SteamId);
        hostStarIcon.SetActive(isHost);

        // Clearing listeners first means repeated UpdateDisplay calls leave exactly one click
        // handler on the button.
        muteButton.onClick.RemoveAllListeners();
        muteButton.onClick.AddListener(OnMuteClicked);

        if (data.ClientId == LobbyManager.Instance.NetworkManager.LocalClientId)
        {
            VoiceController.OnSelfMuteToggled += OnSelfMuteStatusChanged;
            // Calling the handler once applies the current self-mute state to the button color
            // before any toggle event arrives.
            OnSelfMuteStatusChanged(VoiceController.Instance.IsSelfMuted);
        }
    }

    private void OnMuteClicked()
    {
        if (currentPlayerData.ClientId == LobbyManager.Instance.NetworkManager.LocalClientId)
        {
            VoiceController.Instance.ToggleSelfMute();
        }
        else
        {
            // For example, a first click sets true, so VoiceManager mutes that SteamId and the
            // button turns red, and a second click sets white again.
            isLocallyMuted = !isLocallyMuted;
            VoiceManager.Instance.SetPlayerMuted(currentPlayerData.SteamId, isLocallyMuted);
            muteButton.GetComponent<Image>().color = isLocallyMuted ? Color.red : Color.white;
        }
    }
    
    private void OnSelfMuteStatusChanged(bool isMuted)
    {
        muteButton.GetComponent<Image>().color = isMuted ? Color.red : Color.white;
    }

    /// <summary>
    /// Any failure from the Steam call or texture setup is caught and logged here, because an async
    /// void method has no caller to receive it.
    /// </summary>
    private async void GetSteamAvatar(ulong steamId)
    {
        try
        {
            Steamworks.Data.Image? steamAvatar = await SteamFriends.GetLargeAvatarAsync(steamId);
            if (steamAvatar.HasValue)
            {
                Texture2D avatarTexture = new Texture2D((int)steamAvatar.Value.Width, (int)steamAvatar.Value.Height, TextureFormat.RGBA32, false);
                avatarTexture.LoadRawTextureData(steamAvatar.Value.Data);
                avatarTexture.Apply();
                avatarImage.texture = avatarTexture;
                // A height of -1 starting at v = 1 flips the texture vertically when it is drawn.
                avatarImage.uvRect = new Rect(0, 1, 1, -1);
            }
            else { Debug.LogWarning($"Could not get avatar for SteamID: {steamId}"); }
        }
        catch (System.Exception e) { Debug.LogError("Error getting Steam avatar: " + e.Message); }
    }
}
