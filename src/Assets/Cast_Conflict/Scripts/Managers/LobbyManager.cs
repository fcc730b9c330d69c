using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System;
using UnityEngine;
using Netcode.Transports.Facepunch;
using Unity.Collections;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine.SceneManagement;

// enum for when we need to safely identify teams
public enum Team
{
    /// <summary>
    /// Team values are also what LobbyPlayerData sends over the network. Red is the default when
    /// team counts are tied, and a switch always flips to the other value.
    /// </summary>
    Red,    // team 0
    Blue    // team 1
}

/// <summary>
///  A manager singleton that manages the overall state of the lobby and exposes relevant methods for external use, 
///   the lobby has a custom chat system that is sent over network using rpcs
/// </summary>
public class LobbyManager : NetworkBehaviour
{
    //  a network list that acts like a living database of player lobby data, it is maintained by the server but synced to all clients

    public NetworkList<LobbyPlayerData> LobbyPlayers = new NetworkList<LobbyPlayerData>();

    // for syncing, the host address is traded first for people to join
    // secondly, a lobby code is generated on the server and synced to all clients, it is a random 6 - letter string
    // lastly, a password is inputted by the host and can be changed while in the lobby, it is synced to all clients in the session
    //  but kept off the public lobby data, a client sends the one typed to join by code when connecting and the server checks it
    private const string HostAddressKey = "HostAddress";
    private const string LobbyCodeKey = "LobbyCode";
    private string lobbyPassword; // the password typed to create or join by code, or synced by the server

    // lobby settings
    private const int MAX_PLAYERS_PER_TEAM = 4;
    private const int MAX_LOBBY_SIZE = 8;

    public static LobbyManager Instance { get; private set; } // singleton instance of the lobb manager
    /// <summary>
    /// Fired only by the instance that becomes the singleton. Listeners added after that Awake do
    /// not receive it and have to read Instance instead.
    /// </summary>
    public static event System.Action<LobbyManager> OnInstanceReady;
    public NetworkManager NetworkManager { get => networkManager; } // reference to the network manager handling connections
    public Lobby CurrentLobby { get; private set; } // reference of the current joined lobby


    [SerializeField]
    private GameObject networkManagerPrefab; // serialized field to hold for a network manager to dynamically instantiate in lobby scene
    private NetworkManager networkManager; // reference to the instantiated network manager

    // singleton pattern logic, ensures only one instance of the lobby manager exists across the game
    private void Awake()
    {
        // A copy created by reloading a scene is destroyed, so the persistent instance keeps its
        // lobby, player list and subscriptions.
        if (Instance != null && Instance != this) // if an exisiting instance is found,
        {
            Destroy(gameObject); // destroy this new instance
        }
        else // else if this is the valid singleton
        {
            Instance = this; // assign it to the singleton property
            DontDestroyOnLoad(gameObject); // prevent it from being destroyed when changing scenes

            OnInstanceReady?.Invoke(this);
        }
    }

    // subscribing to the unity event callback for when a scene is loaded to support persisting across scenes
    private void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded; // when each scene is loaded, catching scene data, loading mode
    }

    // unsubscribing  from the event when object is disabled, basic event memory managment
    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded; // when each scene is loaded, catching scene data, loading mode
        // Steam and netcode handlers are only hooked once InitializeNetworkManager has assigned a
        // manager, so before that there is nothing to unhook.
        if (networkManager != null) UnsubscribeFromEvents(); // if not null, unsubscribe from network events
    }

    // called whenever a scene starts
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The name must match the scene MainMenuManager loads. Otherwise no network manager is set
        // up and no Steam or netcode events are hooked.
        if (scene.name == "LobbyScene") // verify scene name exactly
        {
            InitializeNetworkManager(); // start up network managers and dependencies
        }
    }

    // fuction for finding and initializing a network manager instance
    private void InitializeNetworkManager()
    {
        // search for a network manager in the current scene
        networkManager = FindFirstObjectByType<NetworkManager>();
        // Reusing a manager already in the scene keeps a single NetworkManager when the lobby
        // scene is loaded again.
        if (networkManager == null) // if no manager exists,
        {
            // instantiate a new one from the prefab
            networkManager = Instantiate(networkManagerPrefab).GetComponent<NetworkManager>();
        }

        // re-subscribe to events just to be safe given the object's life cycle
        UnsubscribeFromEvents();
        // Removing a handler that isn't attached does nothing, so unhooking first leaves exactly
        // one subscription per handler after any number of lobby scene loads. Without it, each
        // handler would run once per load.
        SubscribeToEvents();
    }

    // function for subscribing to events
    private void SubscribeToEvents()
    {
        // steam events
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated; // steam confirmation, invokes OnLobbyCreated
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered; // steam library confirmation lobby is joined

        // fixing failed steam lobby joins from the steam friends list by subscribing to the lobby join event
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested; // invokes OnGameLobbyJoinRequested

        // netcode events
        // delegate for conditionals,
        networkManager.ConnectionApprovalCallback += ApprovalCheck; // invokes on server when client is about to connect

        networkManager.OnClientConnectedCallback += OnClientConnectedCallback;  // when a cleint is added to the session, update the player list

        networkManager.OnClientDisconnectCallback += OnClientDisconnectCallback; // when a client leaves the session, update the player list
    }

    // function for unsubscribing from events
    private void UnsubscribeFromEvents()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;

        // fixing failed steam lobby joins from the steam friends list by unsubscribing from the lobby join event
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;

        if (networkManager != null)
        {
            networkManager.ConnectionApprovalCallback -= ApprovalCheck;
            networkManager.OnClientConnectedCallback -= OnClientConnectedCallback;
            networkManager.OnClientDisconnectCallback -= OnClientDisconnectCallback;
        }
    }

    /// <summary>
    /// Executed only on the server when a client attempts to connect. Determines if the client is approved to join the session.
    /// </summary>
    private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // check if the lobby is full
        if (LobbyPlayers.Count >= MAX_LOBBY_SIZE)
        {
            // Only players already in the list count. With MAX_LOBBY_SIZE 8, a connection is
            // refused once eight entries exist.
            response.Approved = false; // reject the connection
            return;
        }

        ulong steamId;

        // if this is the host client connecting to their own server (loopback)
        if (request.ClientNetworkId == networkManager.LocalClientId)
        {
            // The host's own loopback connection is approved without reading the payload, so the
            // host never needs the password.
            steamId = SteamClient.SteamId; // use own steam id directly
        }
        else
        {
            // if this is a remote client, retrieve SteamID from the connection payload
            var payload = request.Payload;
            // The payload layout is set in OnLobbyEntered: 8 bytes of Steam ID followed by the
            // UTF-8 password, so "abc" gives 11 bytes. Fewer than 8 bytes cannot hold the ID.
            if (payload == null || payload.Length < 8)
            {
                response.Approved = false; // reject if no Steam ID is provided
                return;
            }

            // convert the payload bytes back into a ulong steam id
            steamId = BitConverter.ToUInt64(payload, 0);

            // the rest of the payload is the password, only the host's steam friends may join without it
            if (Encoding.UTF8.GetString(payload, 8, payload.Length - 8) != lobbyPassword && !new Friend(steamId).IsFriend)
            {
                // Passes when the trailing bytes equal the host's password exactly, case included,
                // or when the sender is on the host's Steam friends list.
                response.Approved = false; // reject a wrong password
                return;
            }
        }

        // map this new net id to their real steam id for lookup later
        clientIdToSteamId[request.ClientNetworkId] = steamId;

        // AddPlayerToList resolves the mapping written just above and skips any client that has no
        // entry.
        response.Approved = true;  // approve the connection
        response.CreatePlayerObject = true; // create a networkobject for them since we're using a custom network manager component
        // The decision is final within this call; nothing is deferred.
        response.Pending = false;  // not waiting for further async approval
    }

    // callback fired when a client successfully connects
    private void OnClientConnectedCallback(ulong clientId)
    {
        // The callback also fires on clients, but only the server writes to LobbyPlayers.
        if (!IsServer) return; // executions only on the server

        Debug.Log($"[Server] Client {clientId} connected, adding to list.");
        AddPlayerToList(clientId);
        // Sent after every connection, so all connected clients receive the current password
        // again, including friends who joined without typing it.
        SyncPasswordClientRpc(lobbyPassword); // the clients in the session, approved, get the password
    }

    [ClientRpc] // runs on every client, a friend who joined without the password learns it too
    private void SyncPasswordClientRpc(string password)
    {
        lobbyPassword = password;
        // Reads the code from CurrentLobby, so the Steam lobby must already be entered when this
        // RPC arrives.
        UIManager.Instance.UpdateLobbyInfoText(CurrentLobby.GetData(LobbyCodeKey), password); // update text display
    }

    // callback fired when a client disconnects
    private void OnClientDisconnectCallback(ulong clientId)
    {
        // On the server, losing the host ends the lobby for everyone. On a client only its own
        // disconnect matters, because other players leaving reach it through the synced list.
        if (IsServer) // server is handling deletions
        {
            // a client id of 0 means the host disconnected, so the entire lobby shuts down
            if (clientId == NetworkManager.ServerClientId)
            {
                Debug.Log($"[Server] Host disconnected. Shutting down.");
                Shutdown();
            }
            else // client is disconnected
            {
                Debug.Log($"[Server] Client {clientId} disconnected. Removing from list.");
                RemovePlayerFromList(clientId); // just remove them from the list
            }
        }
        else if (clientId == networkManager.LocalClientId) // if this client is leaving
        {
            Debug.Log($"[Client] We have been disconnected from the server.");
            Shutdown(); // shut down locally
        }
    }

    // external function that can be called to leave lobby and shut down netcode
    public void LeaveLobby()
    {
        Shutdown();
    }

    // function to shut down all networking and leave the steam lobby
    private void Shutdown()
    {
        // clear player data if server is shutting down
        if (IsServer)
        {
            // Cleared before netcode shuts down below, while this object is still the server and
            // the list can be written.
            LobbyPlayers.Clear();
            clientIdToSteamId.Clear();
        }
        // leave steam lobby if valid
        if (CurrentLobby.Id.IsValid)
        {
            CurrentLobby.Leave();
            // Resetting to default makes Id invalid, so calling Shutdown again does not leave the
            // Steam lobby twice.
            CurrentLobby = default;
        }

        // stop netcode traffic and return to main menu ui
        if (networkManager != null && networkManager.IsListening)
        {
            // IsListening keeps a repeated Shutdown from stopping netcode twice.
            networkManager.Shutdown();
        }
        if (UIManager.Instance != null)
        {
            UIManager.Instance.ShowFindLobbyPanel();
            UIManager.Instance.ClearPlayerCards();
        }
    }

    // map of netcode client ids to steam ids
    Dictionary<ulong, ulong> clientIdToSteamId = new Dictionary<ulong, ulong>();
    // doublicate failsafe, after the 2 lobby join events are subscribed, we still need to make sure no doublicate players are added
    private void AddPlayerToList(ulong clientId)
    {
        // resolve client id to steam id once
        if (!clientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            // Clients that never passed ApprovalCheck have no mapping and are not listed.
            return; // mapping missing check
        }

        // avoid dupes. the client approval callback already can happen twice, so we need to make sure no dupes are added
        foreach (LobbyPlayerData player in LobbyPlayers)
        {
            // if doublicate found, exit safely before adding
            if (player.ClientId == clientId) return;
        }

        // balance teams based on counts
        // first, count team members
        int redTeamCount = 0;
        // The new player joins the smaller team, with ties going to Red. For example, 2 Red and 1
        // Blue gives Blue, while 1 and 1, or an empty list, gives Red.
        foreach (var p in LobbyPlayers) if (p.Team == Team.Red) redTeamCount++;

        // assign a new team to join, position is the same as team count
        Team newTeam = (LobbyPlayers.Count - redTeamCount < redTeamCount) ? Team.Blue : Team.Red; // default responsive team assignment

        // create a new network list item
        LobbyPlayerData newPlayer = new LobbyPlayerData
        {
            SteamId = steamId,
            ClientId = clientId,
            SteamName = new Friend(steamId).Name,
            Team = newTeam
        };

        // add the newly connected client to the managed list
        LobbyPlayers.Add(newPlayer);
    }

    // helper function to remove a player from the list
    private void RemovePlayerFromList(ulong clientId)
    {
        // When this object is not spawned, nothing is removed, not even the mapping entry.
        if (!IsSpawned) return; // safety check, do not execute if not spawned on the network
        // clean up netcode/steam dictionary since client is leaving
        if (clientIdToSteamId.ContainsKey(clientId))
        {
            clientIdToSteamId.Remove(clientId);
        }
        // linear search through network list to find player object to remove
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            // Stops at the first match; AddPlayerToList keeps client ids unique.
            if (LobbyPlayers[i].ClientId == clientId)
            {
                LobbyPlayers.RemoveAt(i); // remove if found
                break;
            }
        }
    }
    // function for requesting a team switch from the server
    public void RequestTeamSwitch()
    {
        SwitchTeamServerRpc(); // send the request to the server
    }

    /// <summary>
    /// With RequireOwnership off, any client can call this on the server-owned object. The entry to
    /// change is found from the sender id, never from an argument.
    /// </summary>
    [ServerRpc(RequireOwnership = false)] // every client is requesting to switch teams but the server does the logic
    private void SwitchTeamServerRpc(ServerRpcParams rpcParams = default)
    {
        ulong senderId = rpcParams.Receive.SenderClientId; // getting the player making the request

        // looping through the network list to find the corresponding LobbyPlayerData instance
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            // A sender with no entry leaves the list unchanged.
            if (LobbyPlayers[i].ClientId == senderId)
            {

                // getting the found item

                LobbyPlayerData playerData = LobbyPlayers[i];

                // netlistvar does not return arrays, but individual elements in the
                // network list so you cant just edit a property of an element in the network list
                // you have to store the element as a new item, edit that and then, assign it back in the correct index

                // ternary conditional operator
                // condition (is team blue?) ? result if true : result if false
                Team newTeam = (playerData.Team == Team.Red) ? Team.Blue : Team.Red;

                // counting all players in the target team
                int targetTeamCount = 0;
                // The requester is on the other team, so this counts only the players they would
                // join. With 4 already there, the switch is refused.
                foreach (LobbyPlayerData p in LobbyPlayers)
                {
                    if (p.Team == newTeam) targetTeamCount++;
                }

                if (targetTeamCount >= MAX_PLAYERS_PER_TEAM)
                {
                    return; // team is full, reject switch
                }

                // playerData is a copy; the list only changes once it is written back below.
                playerData.Team = newTeam; // update the local struct

                // this also inherently invokes the internal OnListChanged callbacks on all clients!!!!!!!!!!!
                // this way, it eliminates the need for manually calling rpcs that update client varaiables
                LobbyPlayers.RemoveAt(i); // removing the element
                // Removing and reinserting at i keeps the player's position in the list.
                LobbyPlayers.Insert(i, playerData); // re-adding the updated entry; triggers an update

                return;
            }
        }
    }

    /// <summary>
    /// Creates a Steam lobby and starts the host. IMPORTANT: Needs to be async because it awaits steam response
    /// </summary>
    /// <param name="password">Only-key password</param>
    public async void CreateLobby(string password)
    {
        // Because this is async void, the caller cannot await or catch it, so every failure ends
        // here as a log line. A null result starts no host.
        try
        {
            // Configure lobby creation parameters
            Lobby? lobbyResult = await SteamMatchmaking.CreateLobbyAsync(MAX_LOBBY_SIZE);

            // Check if the result contains a valid lobby
            if (lobbyResult.HasValue)
            {
                HandleLobbyCreation(lobbyResult.Value, password);
            }
        }
        catch (Exception e)
        {
            // Log any errors encountered during the creation process
            Debug.LogError("Error creating lobby: " + e.Message);
        }
    }

    // function to handle after lobby has been created
    private void HandleLobbyCreation(Lobby lobby, string password)
    {
        CurrentLobby = lobby; // store local reference
        string code = GenerateLobbyCode(); // generate a random code for easy access via code

        // store metadata used by Steam matchmaking
        lobby.SetData(HostAddressKey, SteamClient.SteamId.ToString()); // host's steam id for peer-to-peer connection
        // JoinLobbyByCode finds this lobby by filtering on this key.
        lobby.SetData(LobbyCodeKey, code);     // visible lobby code

        // Set before StartHost so the password broadcast for the host's own connection carries it.
        lobbyPassword = password;  // key password, kept off the public lobby data

        lobby.SetPublic();                  // allow player to find lobby via public list, set to unlisted in the final game

        networkManager.StartHost(); // host always starts the netcode session

        UIManager.Instance.ShowInLobbyPanel(); // switch ui
        UIManager.Instance.UpdateLobbyInfoText(code, password); // update ui display
    }

    // event invoked when the local steam library confirms entry into a steam lobby
    private void OnLobbyEntered(Lobby lobby)
    {
        // The check below stops the host, whose session is already running, from starting a client
        // as well.
        CurrentLobby = lobby; // store reference of entered lobby

        // connect client via steam id
        // only clients should dynamically start a client session in the lobby scene
        // the host has the network manager component too so we need to distinguish!
        if (!networkManager.IsHost && !networkManager.IsClient)
        {
            // sending my steam id and the typed password into the payload connection data bytes
            networkManager.NetworkConfig.ConnectionData = BitConverter.GetBytes(SteamClient.SteamId).Concat(Encoding.UTF8.GetBytes(lobbyPassword ?? "")).ToArray();

            // if both their network session and their client is null, meaning they are not a host or a client already in the lobby
            FacepunchTransport transport = networkManager.GetComponent<FacepunchTransport>(); // get facepunch transport component of networkmanager
            // HostAddressKey must hold the decimal Steam ID written in HandleLobbyCreation.
            // Otherwise ulong.Parse throws and no client is started.
            transport.targetSteamId = ulong.Parse(lobby.GetData(HostAddressKey)); // getting steam id of the host from metadata and set the transport's target
            // ConnectionData above must be set before this call, since it is what ApprovalCheck
            // reads on the server.
            networkManager.StartClient(); // reconnect with new payload info
        }

        UIManager.Instance.ShowInLobbyPanel();                                            // switch ui
        // lobbyPassword may still be null after a friends-list join; SyncPasswordClientRpc fills
        // it in once connected.
        UIManager.Instance.UpdateLobbyInfoText(lobby.GetData(LobbyCodeKey), lobbyPassword); // and update text display
    }


    /// <summary>
    /// Joins a lobby by passing a reference of a joined lobby.
    /// </summary>
    public async Task JoinLobby(Lobby lobby)
    {
        // Success is handled in OnLobbyEntered. This method only logs failures, and its task
        // always completes without throwing.
        try
        {
            // attempt to join the lobby and store operation result
            RoomEnter joinResult = await lobby.Join(); // await for the steam library to return a response to the request

            // if the join was not successful, log an error
            if (joinResult != RoomEnter.Success)
            {
                Debug.LogError("Failed to join lobby.");
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"Error joining lobby: " + e.Message);
        }
    }

    /// <summary>
    /// Joins a lobby by code and a password. This requires no friend relations! This needs a valid code from a visible lobby.
    /// </summary>
    public async void JoinLobbyByCode(string lobbyCode, string password)
    {
        try
        {
            // filter public lobbies by the lobby code
            Lobby[] lobbies = await SteamMatchmaking.LobbyList.WithKeyValue(LobbyCodeKey, lobbyCode).RequestAsync();

            // An empty result joins nothing and shows no message. If several lobbies share a code,
            // the first one returned is joined.
            if (lobbies != null && lobbies.Length > 0)
            {
                // if a lobby is found, join it, the password is sent when connecting and the server verifies it
                lobbyPassword = password;
                // Stored before joining, because OnLobbyEntered packs it into the connection data.
                await JoinLobby(lobbies[0]);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("An exception occurred: " + e.Message);
        }
    }

    // function for collecting the lobbies that steam friends are currently in
    public Task<List<Lobby>> GetFriendLobbies()
    {
        // Runs synchronously. If an exception is thrown partway through, the lobbies found so far
        // are still returned.
        List<Lobby> friendLobbies = new List<Lobby>(); // prepare a list of joinable friend lobbies

        try
        {
            // iterate through the steam friends list to find lobby instances being played by friends
            foreach (Friend friend in SteamFriends.GetFriends())
            {
                if (friend.IsPlayingThisGame && friend.GameInfo.HasValue && friend.GameInfo.Value.Lobby.HasValue)
                {
                    friendLobbies.Add(friend.GameInfo.Value.Lobby.Value); // if a lobb is embedded in the game info, add it to the list
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error getting friend lobbies: " + e.Message);
        }

        return Task.FromResult(friendLobbies);
    }

    private void OnLobbyCreated(Result result, Lobby lobby)
    {
        // steam confirmed lobby creation, currently handled by createasync via awaiting for task
    }

    // handling lobby joins from the steam friends list as game requests
    private async void OnGameLobbyJoinRequested(Lobby lobby, SteamId friendSteamId)
    {
        // lobbyPassword keeps whatever was last stored on this path; ApprovalCheck also admits the
        // host's friends without it. JoinLobby logs its own errors.
        await JoinLobby(lobby);
    }

    // helper method to generate a string of 6 capitalized letters
    private string GenerateLobbyCode()
    {
        const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        System.Random rnd = new System.Random();
        StringBuilder code = new StringBuilder();
        // Picks from 26 letters at each of UIManager.LOBBY_CODE_LENGTH positions; at 6 positions
        // that is 26^6 = 308,915,776 possible codes.
        for (int i = 0; i < UIManager.LOBBY_CODE_LENGTH; i++) code.Append(letters[rnd.Next(letters.Length)]);
        return code.ToString();
    }
}


/// <summary>
/// Storing the important LobbyManager data to sync
/// </summary>
public struct LobbyPlayerData : INetworkSerializable, System.IEquatable<LobbyPlayerData>
{
    public ulong SteamId;
    public ulong ClientId;
    public FixedString64Bytes SteamName;
    public Team Team; // Red vs Blue TDM team slot

    /// <summary>
    /// The same method both reads and writes, so this field order is the format on both ends.
    /// Reordering or adding fields changes it for every peer.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref SteamId);
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref SteamName);
        serializer.SerializeValue(ref Team);
    }

    public bool Equals(LobbyPlayerData other)
    {
        // Equality uses SteamId only, so value lookups in the list match a player whatever their
        // team or name.
        return SteamId == other.SteamId;
    }
}
