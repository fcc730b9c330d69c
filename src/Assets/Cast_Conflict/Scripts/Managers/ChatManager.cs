using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

/// <summary>
///  A manager class that controls chat communication in cast conflict over unity netcode rpcs,
///   it sends outgoing chat messages from clients to the host.
/// </summary>
public partial class ChatManager : NetworkBehaviour
{
    public static ChatManager Instance { get; private set; } // singleton instance property so other scripts can access this manager easily

    void Awake()
    {
        if (Instance != null && Instance != this) // if an instance already exists but it's not this one
        {
            Destroy(this.gameObject); // destroy this new instance to enforce singleton uniqueness
        }
        else
        {
            Instance = this; // set this as the singleton
        }
    }
    public void SendChatMessage(string message, ChatChannel channel)
    {
        SendMessageServerRpc(message, channel); // send the chat message to the server via this rpc
    }

    // funtion to retrieve the player's data based on the client id
    private LobbyPlayerData? GetPlayerData(ulong clientId)
    {
        // accessing the lobby players array
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            if (player.ClientId == clientId) return player; // if the player matches the id, return it
        }
        return null;
    }
}
