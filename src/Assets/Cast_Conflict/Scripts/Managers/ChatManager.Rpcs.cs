using System.Collections.Generic;
using Unity.Netcode;

// enum for the chat channels, a message goes to the whole lobby or only to the sender's team
public enum ChatChannel
{
    Lobby,  // everyone in the lobby
    Team    // only the sender's team
}

/// <summary>
///  The rpc part of the chat manager, the server builds the chat message and sends it to the whole lobby or to the sender's team
/// </summary>
public partial class ChatManager
{
    [ServerRpc(RequireOwnership = false)] // every client sends messages but the server does the routing
    private void SendMessageServerRpc(string message, ChatChannel channel, ServerRpcParams rpcParams = default)
    {
        LobbyPlayerData? sender = GetPlayerData(rpcParams.Receive.SenderClientId); // looking up the player who sent the message
        if (!sender.HasValue) return; // unknown sender, nothing to send

        // building the message with the sender's name and team
        ChatMessageData messageData = new ChatMessageData
        {
            MessageContent = message,
            SenderName = sender.Value.SteamName,
            Channel = channel,
            SenderTeam = sender.Value.Team
        };

        ClientRpcParams clientRpcParams = default; // default targets every client
        if (channel == ChatChannel.Team)
        {
            // team messages only go to the clients of the sender's team
            List<ulong> teamClientIds = new List<ulong>();
            foreach (var player in LobbyManager.Instance.LobbyPlayers)
            {
                if (player.Team == sender.Value.Team) teamClientIds.Add(player.ClientId);
            }
            clientRpcParams.Send.TargetClientIds = teamClientIds;
        }

        ReceiveMessageClientRpc(messageData, clientRpcParams); // send the message to the targeted clients
    }

    [ClientRpc] // runs on every targeted client
    private void ReceiveMessageClientRpc(ChatMessageData messageData, ClientRpcParams clientRpcParams = default)
    {
        UIManager.Instance.DisplayChatMessage(messageData); // show the message in the chat panel
    }
}
