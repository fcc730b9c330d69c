using Steamworks;
using Steamworks.Data;
using UnityEngine;

/// <summary>
///  A class to store lobby data onto lobby findings, associating them to with a lobby data so the managers know what to join on player input
/// </summary>
public class LobbyButton : MonoBehaviour
{
    // associated steam lobby data to display on buttons
    public Lobby AssociatedLobby { get; private set; }

    public void Initialize(Lobby lobby)
    {
        AssociatedLobby = lobby;
    }
}
