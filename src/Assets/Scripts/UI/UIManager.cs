/*
 * Drives two lobby screens. The find panel creates a lobby with a password, joins by code and
 * password, and lists friends' lobbies. The in-lobby panel shows red and blue player cards, the
 * host's start button and chat. Once LobbyManager is ready, the class subscribes once to its
 * networked player list, and each change rebuilds every card and rechecks the start button. Button
 * actions are forwarded to the LobbyManager and ChatManager singletons. Escape toggles a settings
 * panel built from a prefab.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;
using Steamworks.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using Color = UnityEngine.Color;

public class UIManager : MonoBehaviour
{
    public static UIManager Instance { get; private set; }

    [Header("PANELS")]
    [SerializeField] private GameObject findLobbyPanel;
    [SerializeField] private GameObject inLobbyPanel;
    
    [Header("FIND LOBBY ELEMENTS")]
    [SerializeField] private Button createLobbyButton;
    /// <summary>
    /// This is the create-password field's placeholder, reused to show the password-length error.
    /// </summary>
    [SerializeField] private TextMeshProUGUI creatInputPlaceHolder;
    [SerializeField] private Button joinLobbyButton;
    [SerializeField] private TMP_InputField codeInputField;
    [SerializeField] private Button refreshButton;
    [SerializeField] private Transform friendsLobbyListContent;
    [SerializeField] private GameObject lobbyButtonPrefab;
    [SerializeField] private TMP_InputField passwordInputField_Create;
    [SerializeField] private TMP_InputField passwordInputField_Join;
    [SerializeField] private Button backToMenuButton;

    [Header("IN LOBBY ELEMENTS")]
    [SerializeField] private TextMeshProUGUI lobbyInfoText;
    [SerializeField] private Button switchTeamButton;
    [SerializeField] private Button startGameButton;
    [SerializeField] private Transform redTeamPanel;
    [SerializeField] private Transform blueTeamPanel;
    [SerializeField] private GameObject playerCardPrefab;
    [SerializeField] private Button leaveLobbyButton;

    [Header("CHAT ELEMENTS")]
    [SerializeField] private TMP_InputField chatInputField;
    [SerializeField] private Button sendChatButton;
    [SerializeField] private Button chatModeButton;
    [SerializeField] private TextMeshProUGUI chatModeText;
    [SerializeField] private Transform chatContentPanel;
    [SerializeField] private GameObject messagePrefab;

    [Header("PREFABS")]
    [SerializeField] private GameObject settingsPanelPrefab;
    /// <summary>
    /// Stays null when no settings prefab is assigned, in which case Escape does nothing.
    /// </summary>
    private SettingsPanelController settingsPanelInstance;

    /// <summary>
    /// Sets the channel for outgoing chat. It starts on Lobby, shown as "All", and the chat mode
    /// button flips it.
    /// </summary>
    private ChatChannel currentChatChannel = ChatChannel.Lobby;

    /// <summary>
    /// Instantiated cards and buttons are tracked here so the next redraw or refresh can destroy
    /// them before rebuilding; without this, entries would pile up.
    /// </summary>
    private List<GameObject> playerCardInstances = new List<GameObject>();
    private List<GameObject> lobbyButtonInstances = new List<GameObject>();
    /// <summary>
    /// The join button is enabled only when the typed code has exactly this many characters.
    /// </summary>
    public const int LOBBY_CODE_LENGTH = 6;
    private const int LOBBY_PASS_LENGTH = 4;
    
    /// <summary>
    /// OnLobbyManagerReady can run both from the static event and directly from Awake, so this flag
    /// stops a second subscription. It also tells OnDestroy whether there is a handler to remove.
    /// </summary>
    private bool isSubscribed = false;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // A duplicate destroys itself without subscribing. The unsubscribe in its OnDestroy
            // then has no effect, because removing a handler that was never added does nothing in
            // C#.
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
            LobbyManager.OnInstanceReady += OnLobbyManagerReady;
            if (LobbyManager.Instance != null) OnLobbyManagerReady(LobbyManager.Instance); // a lobby manager kept from an earlier visit is not ready again
        }
    }

    private void OnDestroy()
    {
        // The static event outlives this object, so the handler must be removed or the event would
        // keep calling into a destroyed UI.
        LobbyManager.OnInstanceReady -= OnLobbyManagerReady;
        if (LobbyManager.Instance != null && isSubscribed)
        {
            LobbyManager.Instance.LobbyPlayers.OnListChanged -= OnLobbyPlayersChanged;
        }
    }
    
    private void OnLobbyManagerReady(LobbyManager lobbyManager)
    {
        Debug.Log("[UI] LobbyManager is ready. Subscribing to player list changes.");
        if (!isSubscribed)
        {
            lobbyManager.LobbyPlayers.OnListChanged += OnLobbyPlayersChanged;
            isSubscribed = true;
        }
    }

    private void Start()
    {
        createLobbyButton.onClick.AddListener(OnCreateLobbyClicked);
        joinLobbyButton.onClick.AddListener(OnJoinLobbyClicked);
        switchTeamButton.onClick.AddListener(OnSwitchTeamClicked);
        refreshButton.onClick.AddListener(OnRefreshClicked);
        leaveLobbyButton.onClick.AddListener(OnLeaveLobbyClicked);
        backToMenuButton.onClick.AddListener(OnBackToMenuClicked);

        codeInputField.onValueChanged.AddListener(ValidateJoinButton);
        passwordInputField_Join.onValueChanged.AddListener(ValidateJoinButton);
        // The validators ignore their argument and read the fields directly, so passing null here
        // sets the initial disabled state.
        ValidateJoinButton(null);
        
        sendChatButton.onClick.AddListener(OnSendChatClicked);
        chatModeButton.onClick.AddListener(OnChatModeSwitched);
        chatInputField.onValueChanged.AddListener(ValidateSendButton);
        chatInputField.onSubmit.AddListener(OnChatSubmit);
        ValidateSendButton(null);
        UpdateChatModeUI();

        if (settingsPanelPrefab != null)
        {
            // The panel is created as a child of this object and closed at once. The prefab must
            // carry a SettingsPanelController.
            settingsPanelInstance = Instantiate(settingsPanelPrefab, transform).GetComponent<SettingsPanelController>();
            settingsPanelInstance.ClosePanel();
        }
    }

    private void Update()
    {
        // Keyboard.current is null when no keyboard is present, so the check avoids a null access.
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            if (settingsPanelInstance != null)
            {
                if (settingsPanelInstance.gameObject.activeSelf) { settingsPanelInstance.ClosePanel(); }
                else { settingsPanelInstance.OpenPanel(); }
            }
        }
    }
    
    public void RedrawPlayerCards()
    {
        if (LobbyManager.Instance == null) return;

        Debug.Log($"[UI] Redrawing player cards. Current player count: {LobbyManager.Instance.LobbyPlayers.Count}");

        // The redraw is a full rebuild rather than a diff: all old cards are destroyed and one
        // card is made per player on every call.
        ClearPlayerCards();

        foreach (var playerData in LobbyManager.Instance.LobbyPlayers)
        {
            // Any team other than Red goes in the blue column, matching the count in
            // UpdateStartButtonState.
            Transform parent = (playerData.Team == Team.Red) ? redTeamPanel : blueTeamPanel;
            GameObject cardGO = Instantiate(playerCardPrefab, parent);
            // The host is the player whose client id equals the server's client id.
            bool isHost = playerData.ClientId == NetworkManager.ServerClientId;
            cardGO.GetComponent<PlayerCard>().UpdateDisplay(playerData, isHost);
            playerCardInstances.Add(cardGO);
        }
        // Team membership may have changed, so the start button is rechecked after each rebuild.
        UpdateStartButtonState();
    }
    
    /// <summary>
    /// The event details are ignored; any add, remove or value change leads to a full redraw.
    /// </summary>
    private void OnLobbyPlayersChanged(NetworkListEvent<LobbyPlayerData> changeEvent)
    {
        Debug.Log("[UI] OnLobbyPlayersChanged event fired. Triggering redraw.");
        RedrawPlayerCards();
    }
    
    public void ShowInLobbyPanel()
    {
        findLobbyPanel.SetActive(false);
        inLobbyPanel.SetActive(true);
        RedrawPlayerCards();
    }
    
    private void OnChatSubmit(string text)
    {
        // onSubmit can fire without Enter being pressed, so a message is sent only on frames where
        // Enter or numpad Enter was actually pressed.
        if (Keyboard.current != null && (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame))
        {
            if (!string.IsNullOrWhiteSpace(text)) { OnSendChatClicked(); }
        }
    }
    
    public void DisplayChatMessage(ChatMessageData messageData)
    {
        GameObject messageGO = Instantiate(messagePrefab, chatContentPanel);
        TextMeshProUGUI messageText = messageGO.GetComponent<TextMeshProUGUI>();
        string channelTag = (messageData.Channel == ChatChannel.Lobby) ? "[Lobby]" : "[Team]";
        // Lobby messages are white. Team messages are red for a Red sender and cyan for any other
        // team.
        messageText.color = (messageData.Channel == ChatChannel.Lobby) ? Color.white : (messageData.SenderTeam == Team.Red ? Color.red : Color.cyan);
        messageText.text = $"{channelTag} {messageData.SenderName}: {messageData.MessageContent}";
    }

    /// <summary>
    /// Whitespace-only text still enables the button, but OnSendChatClicked rejects such text.
    /// </summary>
    private void ValidateSendButton(string text) => sendChatButton.interactable = !string.IsNullOrEmpty(chatInputField.text);
    private void OnChatModeSwitched() { currentChatChannel = (currentChatChannel == ChatChannel.Lobby) ? ChatChannel.Team : ChatChannel.Lobby; UpdateChatModeUI(); }
    private void UpdateChatModeUI() { chatModeText.text = (currentChatChannel == ChatChannel.Lobby) ? "All" : "Team"; chatModeText.color = (currentChatChannel == ChatChannel.Lobby) ? Color.white : Color.green; }
    /// <summary>
    /// After sending, the field is cleared and refocused so the player can keep typing without
    /// clicking back into it.
    /// </summary>
    private void OnSendChatClicked() { string messageText = chatInputField.text; if (string.IsNullOrWhiteSpace(messageText)) return; ChatManager.Instance.SendChatMessage(messageText, currentChatChannel); chatInputField.text = ""; chatInputField.ActivateInputField(); }
    /// <summary>
    /// Old buttons are destroyed before the await so stale lobbies vanish at once. If no lobbies
    /// come back, the list stays empty. Otherwise each button is built in turn, awaiting the
    /// owner's name before the next, and its click handler captures that button's own lobby.
    /// </summary>
    private async void OnRefreshClicked() { foreach (var button in lobbyButtonInstances) { Destroy(button); } lobbyButtonInstances.Clear(); List<Lobby> friendLobbies = await LobbyManager.Instance.GetFriendLobbies(); if (friendLobbies == null || friendLobbies.Count == 0) return; foreach (Lobby lobby in friendLobbies) { GameObject buttonInstance = Instantiate(lobbyButtonPrefab, friendsLobbyListContent); string friendName = await GetFriendName(lobby.Owner.Id); buttonInstance.GetComponentInChildren<TextMeshProUGUI>().text = $"{friendName}'s Lobby"; LobbyButton lobbyButton = buttonInstance.GetComponent<LobbyButton>(); lobbyButton.Initialize(lobby); buttonInstance.GetComponent<Button>().onClick.AddListener(async () => await OnFriendLobbyButtonClicked(lobbyButton.AssociatedLobby)); lobbyButtonInstances.Add(buttonInstance); } }
    public void ClearPlayerCards() { foreach (GameObject card in playerCardInstances) { Destroy(card); } playerCardInstances.Clear(); }
    private void OnSwitchTeamClicked() { LobbyManager.Instance.RequestTeamSwitch(); }
    /// <summary>
    /// Returning to the find panel also rechecks the start button.
    /// </summary>
    public void ShowFindLobbyPanel() { inLobbyPanel.SetActive(false); findLobbyPanel.SetActive(true); UpdateStartButtonState(); }
    /// <summary>
    /// Only a password of exactly LOBBY_PASS_LENGTH characters is sent on. On failure, the field is
    /// cleared so its placeholder shows the red prompt instead.
    /// </summary>
    private void OnCreateLobbyClicked()
    {
        string password = passwordInputField_Create.text;
        
        // Check the password length
        if (password.Length != LOBBY_PASS_LENGTH)
        {
            // Error found - clear and show error message
            passwordInputField_Create.text = "";
            creatInputPlaceHolder.text = $"Enter {LOBBY_PASS_LENGTH}-digit pass";
            creatInputPlaceHolder.color = Color.red;
            return;
        }
        
        LobbyManager.Instance.CreateLobby(password);
    }
    /// <summary>
    /// The code is uppercased, so a code typed in lowercase still reaches the join call in
    /// capitals; the password is passed exactly as typed.
    /// </summary>
    private void OnJoinLobbyClicked() { LobbyManager.Instance.JoinLobbyByCode(codeInputField.text.ToUpper(), passwordInputField_Join.text); }
    private void OnLeaveLobbyClicked() { LobbyManager.Instance.LeaveLobby(); }
    private void OnBackToMenuClicked()
    {
        // The lobby is left only when the NetworkManager is running as client or host.
        if (LobbyManager.Instance != null && (LobbyManager.Instance.NetworkManager.IsClient || LobbyManager.Instance.NetworkManager.IsHost))
        {
            LobbyManager.Instance.LeaveLobby();
        }

        if (SettingsManager.Instance != null)
        {
            Destroy(SettingsManager.Instance.gameObject);
        }

        // The scene loads after the leave and cleanup above have been started.
        SceneManager.LoadScene("MainMenuScene");
    }
    private void ValidateJoinButton(string text)
    {
        // For example, code "AB12CD" (6 characters) with password "1234" (4 characters) enables
        // the button, while "AB12C" disables it.
        bool isCodeOk = codeInputField.text.Length == LOBBY_CODE_LENGTH;
        bool isPasswordOk = passwordInputField_Join.text.Length == LOBBY_PASS_LENGTH;
        joinLobbyButton.interactable = isCodeOk && isPasswordOk;
    }
    /// <summary>
    /// The friend's name is used only for the log line before the join is awaited.
    /// </summary>
    private async Task OnFriendLobbyButtonClicked(Lobby lobby) { string friendName = await GetFriendName(lobby.Owner.Id); Debug.Log($"Attempting to join {friendName}'s lobby ({lobby.Id})..."); await LobbyManager.Instance.JoinLobby(lobby); }
    public void UpdateLobbyInfoText(string code, string password) {lobbyInfoText.text = $"CODE: {code} | PASS: {password}";}
    /// <summary>
    /// A Friend's name can be empty until Steam has fetched that user's info, so the info is
    /// requested once. If the name is still empty, a fixed fallback is returned.
    /// </summary>
    private async Task<string> GetFriendName(SteamId steamId) { Friend friend = new Friend(steamId); if (string.IsNullOrEmpty(friend.Name)) { await friend.RequestInfoAsync(); } return string.IsNullOrEmpty(friend.Name) ? "Friend's" : friend.Name; }

    /// <summary>
    /// Only the host sees the button. It becomes clickable only with at least two players and at
    /// least one on each team. For example, three Red players give red=3, blue=0 and a disabled
    /// button; two Red and one Blue enable it.
    /// </summary>
    private void UpdateStartButtonState()
    {
        // Exit if we don't have the lobby manager or its network manager.
        if (LobbyManager.Instance == null || LobbyManager.Instance.NetworkManager == null) return;

        bool isHost = LobbyManager.Instance.NetworkManager.IsHost;
        startGameButton.gameObject.SetActive(isHost);

        if (!isHost) return;

        NetworkList<LobbyPlayerData> players = LobbyManager.Instance.LobbyPlayers;

        if (players.Count < 2)
        {
            startGameButton.interactable = false;
        }
        else
        {
            int redTeamCount = 0;
            int blueTeamCount = 0;
            foreach (var player in players)
            {
                // Non-Red players count as blue, matching the column choice in RedrawPlayerCards.
                if (player.Team == Team.Red) redTeamCount++; else blueTeamCount++;
            }

            if (redTeamCount == 0 || blueTeamCount == 0)
            {
                startGameButton.interactable = false;
            }
            else
            {
                startGameButton.interactable = true;
            }
        }
    }
}
