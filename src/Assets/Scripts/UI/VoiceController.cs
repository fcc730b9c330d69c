/*
 * Persistent singleton that keeps Steam voice recording on whenever the player is not self-muted,
 * and each frame sends captured voice bytes as reliable P2P packets on VoiceManager.VOICE_CHANNEL.
 * While the LobbyVoice action is held, voice goes to every other lobby player; otherwise it goes
 * only to players on the local player's team. ToggleSelfMute flips the mute flag and raises
 * OnSelfMuteToggled, and the next Update switches recording to match.
 */
using UnityEngine;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine.InputSystem;
using System;

public class VoiceController : MonoBehaviour
{
    public static VoiceController Instance { get; private set; }

    /// <summary>
    /// Raised with the new mute state each time ToggleSelfMute runs.
    /// </summary>
    public static event Action<bool> OnSelfMuteToggled;

    private PlayerControls playerControls;

    /// <summary>
    /// True only from the LobbyVoice action's performed callback until its canceled callback.
    /// </summary>
    private bool wantsToTalkInLobby = false;
    /// <summary>
    /// Mirrors the last value written to SteamUser.VoiceRecord, so the Steam setting is written
    /// only when it changes.
    /// </summary>
    private bool isRecording = false;
    private bool isSelfMuted = false;
    
    public bool IsSelfMuted => isSelfMuted;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void OnEnable()
    {
        // The controls are created and their handlers attached only once, so disabling and
        // re-enabling never adds duplicate handlers.
        if (playerControls == null)
        {
            playerControls = new PlayerControls();
            playerControls.InLobby.LobbyVoice.performed += OnLobbyVoicePerformed;
            playerControls.InLobby.LobbyVoice.canceled += OnLobbyVoiceCanceled;
        }
        playerControls.Enable();
    }

    private void OnDisable()
    {
        if (playerControls != null)
        {
            playerControls.Disable();
        }
    }

    private void Update()
    {
        // This centrally manages the microphone state.
        UpdateMicrophoneState();

        // --- Automatically send any voice data the microphone has captured ---
        if (isRecording && SteamUser.HasVoiceData && LobbyManager.Instance != null)
        {
            SendVoiceData();
        }
    }
    
     // This method reads the captured data and sends it to the correct recipients.
    private void SendVoiceData()
    {
        // Reading takes the captured voice from Steam; an empty result means there is nothing to
        // send this frame.
        byte[] voiceData = SteamUser.ReadVoiceDataBytes();

        if (voiceData == null || voiceData.Length == 0)
        {
            return;
        }

        if (wantsToTalkInLobby)
        {
            foreach (var player in LobbyManager.Instance.LobbyPlayers)
            {
                // The local player is skipped by comparing SteamIds, so voice is never sent back
                // to its sender.
                if (player.SteamId != SteamClient.SteamId)
                {
                    SteamNetworking.SendP2PPacket(player.SteamId, voiceData, nChannel: VoiceManager.VOICE_CHANNEL, sendType: P2PSend.Reliable);
                }
            }
        }
        else
        {
            LobbyPlayerData? myData = GetMyPlayerData();
            // If the local player has no entry in the lobby list yet, team voice for this frame is
            // dropped.
            if (!myData.HasValue) return;
            
            Team myTeam = myData.Value.Team;
            foreach (var player in LobbyManager.Instance.LobbyPlayers)
            {
                if (player.Team == myTeam && player.SteamId != SteamClient.SteamId)
                {
                    SteamNetworking.SendP2PPacket(player.SteamId, voiceData, nChannel: VoiceManager.VOICE_CHANNEL, sendType: P2PSend.Reliable);
                }
            }
        }
    }

    private void OnLobbyVoicePerformed(InputAction.CallbackContext context)
    {
        wantsToTalkInLobby = true;
    }

    private void OnLobbyVoiceCanceled(InputAction.CallbackContext context)
    {
        wantsToTalkInLobby = false;
    }
    
    public void ToggleSelfMute()
    {
        isSelfMuted = !isSelfMuted;
        Debug.Log($"Self Mute toggled to {isSelfMuted}");
        OnSelfMuteToggled?.Invoke(isSelfMuted);
    }
    
    private void UpdateMicrophoneState()
    {
        // The "recording" state is the opposite of the "is muted" state.
        bool shouldRecord = !isSelfMuted;

        // Only change the microphone state if the logic requires it.
        if (shouldRecord != isRecording)
        {
            isRecording = shouldRecord;
            // Recording follows only the mute flag; push-to-talk changes who receives voice, not
            // whether it is captured.
            SteamUser.VoiceRecord = isRecording;
            Debug.Log($"[MIC] Microphone recording set to: {isRecording}");
        }
    }

    // This helper method gets the local player's data from the LobbyManager
    private LobbyPlayerData? GetMyPlayerData()
    {
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            // The local entry is found by netcode client id, while packets are addressed by
            // SteamId, so each lobby entry must carry both.
            if (player.ClientId == NetworkManager.Singleton.LocalClientId)
            {
                return player;
            }
        }
        return null;
    }
}
