// Stand-in for Facepunch.Steamworks and Steam's servers: one folder on this machine (the setting STANDIN_DIR, by default
// a folder in the temp directory) holds who is online with which name and in which lobby, the lobbies with their data,
// members and public flag, and the P2P packets, so that several players, each a process, meet there. Two players are
// friends when either names the other as a friend. Results and callbacks reach the game in SteamClient.RunCallbacks.
// The microphone hears what the example gives it while recording is on; voice is "compressed" as UTF-8 and
// decompressed one 16-bit sample a character.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result { OK = 1 }
    public enum RoomEnter { Success = 1, DoesntExist = 2, Full = 4 }
    public enum P2PSend { Reliable = 2 }

    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    internal class UserRecord { public string Name; public string[] Friends = { }; public bool Online; public ulong Lobby; }

    internal class LobbyRecord
    {
        public ulong Owner;
        public int Max;
        public bool Public;
        public List<ulong> Members = new List<ulong>();
        public Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    // Steam's servers: records as JSON files, changed under a lock shared by all players
    internal static class Server
    {
        private static readonly string Folder = Environment.GetEnvironmentVariable("STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "castconflict-steam");
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        internal static readonly Queue<Action> Callbacks = new Queue<Action>();

        internal static string FolderOf(params string[] parts) => Directory.CreateDirectory(Path.Combine(Folder, Path.Combine(parts))).FullName;
        internal static string PathOf(params string[] parts) => Path.Combine(FolderOf(parts[..^1]), parts[^1]);

        // written whole under another name, then renamed, so no reader sees half a file
        internal static void Write(string path, byte[] bytes)
        {
            string temporary = path + ".tmp" + Environment.ProcessId;
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }

        internal static T Read<T>(string kind, ulong id) where T : class
        {
            string path = PathOf(kind, id + ".json");
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;
        }

        internal static IEnumerable<(ulong, T)> All<T>(string kind) where T : class =>
            Directory.GetFiles(FolderOf(kind)).Where(f => f.EndsWith(".json")).Select(f => ulong.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(id => (id, Read<T>(kind, id))).Where(r => r.Item2 != null).ToList();

        // changes a record under the lock; a change that gives null deletes it
        internal static T Change<T>(string kind, ulong id, Func<T, T> change) where T : class
        {
            using FileStream held = Lock();
            T record = change(Read<T>(kind, id));
            if (record == null) File.Delete(PathOf(kind, id + ".json"));
            else Write(PathOf(kind, id + ".json"), JsonSerializer.SerializeToUtf8Bytes(record, Json));
            return record;
        }

        private static FileStream Lock()
        {
            while (true)
            {
                try { return new FileStream(PathOf("lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { Thread.Sleep(1); }
            }
        }

        // a result the game awaits, given in the next RunCallbacks
        internal static Task<T> Later<T>(Func<T> result)
        {
            TaskCompletionSource<T> completion = new TaskCompletionSource<T>();
            Callbacks.Enqueue(() => completion.SetResult(result()));
            return completion.Task;
        }
    }

    public static class SteamClient
    {
        public static string Name { get; set; } // the account signed in to Steam on this machine: the example sets it
        public static string[] Friends { get; set; } = { }; // the names of its friends: the example sets them
        public static SteamId SteamId { get; private set; }
        public static bool IsValid { get; private set; }

        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            // appid is ignored here, and the id comes from a hash of Name, unlike Steam, which
            // gives the signed-in account's own id. The same name gives the same id in every
            // process.
            SteamId = 76561197960265728UL + (uint)Name.Aggregate(17, (hash, c) => hash * 31 + c) % 1000000000UL;
            Server.Change<UserRecord>("users", SteamId, _ => new UserRecord { Name = Name, Friends = Friends, Online = true });
            IsValid = true;
        }

        // the callbacks that were waiting when it was called
        public static void RunCallbacks()
        {
            for (int n = Server.Callbacks.Count; n > 0; n--) Server.Callbacks.Dequeue()();
        }

        public static void Shutdown()
        {
            if (!IsValid) return;
            ulong lobby = Server.Read<UserRecord>("users", SteamId).Lobby;
            if (lobby != 0) new Lobby(lobby).Leave();
            Server.Change<UserRecord>("users", SteamId, user => { user.Online = false; return user; });
            IsValid = false;
        }

        internal static void SetLobby(ulong lobby) => Server.Change<UserRecord>("users", SteamId, user => { user.Lobby = lobby; return user; });
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) { Id = steamid; }

        private UserRecord Record => Server.Read<UserRecord>("users", Id);
        public string Name => Record?.Name;
        public bool IsPlayingThisGame => Record?.Online == true;
        public bool IsFriend => Record is UserRecord user && Id != SteamClient.SteamId && (user.Friends.Contains(SteamClient.Name) || SteamClient.Friends.Contains(user.Name));
        public FriendGameInfo? GameInfo => Record is { Online: true } user
            ? new FriendGameInfo { Lobby = user.Lobby != 0 ? new Lobby(user.Lobby) : (Lobby?)null } : (FriendGameInfo?)null;

        /// <summary>
        /// Completes at once with true in this stub, where Steam asks its servers for the friend's
        /// info.
        /// </summary>
        public Task<bool> RequestInfoAsync() => Task.FromResult(true);

        public struct FriendGameInfo { public Lobby? Lobby; }
    }

    public static class SteamMatchmaking
    {
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;

        public static LobbyQuery LobbyList => new LobbyQuery();

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100) => Server.Later<Lobby?>(() =>
        {
            Lobby lobby = new Lobby((ulong)Random.Shared.NextInt64(1, long.MaxValue));
            Server.Change<LobbyRecord>("lobbies", lobby.Id, _ => new LobbyRecord { Owner = SteamClient.SteamId, Max = maxMembers, Members = { SteamClient.SteamId } });
            Server.Callbacks.Enqueue(() => { OnLobbyCreated?.Invoke(Result.OK, lobby); Entered(lobby); });
            return lobby;
        });

        internal static void Entered(Lobby lobby)
        {
            SteamClient.SetLobby(lobby.Id);
            OnLobbyEntered?.Invoke(lobby);
        }
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        public static IEnumerable<Friend> GetFriends() =>
            Server.All<UserRecord>("users").Where(u => u.Item2.Online && new Friend(u.Item1).IsFriend).Select(u => new Friend(u.Item1));

        // a small image coloured by the id
        public static Task<Image?> GetLargeAvatarAsync(SteamId steamid)
        {
            byte[] colour = BitConverter.GetBytes(steamid.Value);
            byte[] pixels = Enumerable.Repeat(new byte[] { colour[0], colour[1], colour[2], 255 }, 16).SelectMany(p => p).ToArray();
            // A 4 by 4 image of one colour in this stub, where Steam fetches the player's avatar.
            return Task.FromResult<Image?>(new Image { Width = 4, Height = 4, Data = pixels });
        }

        // the Steam overlay: the player accepts the invite of the friend with this name to the friend's lobby
        public static void AcceptInvite(string friendName)
        {
            Friend friend = GetFriends().FirstOrDefault(f => f.Name == friendName);
            if (friend.GameInfo?.Lobby is Lobby lobby) Server.Callbacks.Enqueue(() => OnGameLobbyJoinRequested?.Invoke(lobby, friend.Id));
        }
    }

    public static class SteamUser
    {
        private static string heard = ""; // what the microphone heard while recording

        public static bool VoiceRecord { get; set; }
        public static bool HasVoiceData => heard.Length > 0;

        // the microphone: it hears the words while recording is on
        public static void Hear(string words) { if (VoiceRecord) heard += words; }

        public static byte[] ReadVoiceDataBytes()
        {
            byte[] voice = Encoding.UTF8.GetBytes(heard);
            heard = "";
            return voice;
        }

        public static int DecompressVoice(byte[] from, Stream output)
        {
            byte[] pcm = Encoding.UTF8.GetString(from).SelectMany(c => BitConverter.GetBytes((short)c)).ToArray();
            output.Write(pcm);
            return pcm.Length;
        }
    }

    // packets are files in the receiver's folder, named so that they sort in the order they were sent
    public static class SteamNetworking
    {
        private static long sent;

        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            // length and sendType are ignored and the whole array is sent, where Steamworks sends
            // only the first length bytes when length is positive.
            Server.Write(Server.PathOf("p2p", steamid.ToString(), $"{DateTime.UtcNow.Ticks:D20}-{++sent:D10}-{SteamClient.SteamId}-{nChannel}"), data);
            return true;
        }

        private static string Next(int channel) =>
            Directory.GetFiles(Server.FolderOf("p2p", SteamClient.SteamId.ToString()), "*-" + channel).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();

        public static bool IsP2PPacketAvailable(int channel = 0) => Next(channel) != null;

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            string file = Next(channel);
            if (file == null) return null;
            byte[] data = File.ReadAllBytes(file);
            File.Delete(file);
            return new P2Packet { SteamId = ulong.Parse(Path.GetFileName(file).Split('-')[2]), Data = data };
        }
    }
}

namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width, Height;
        public byte[] Data;
    }

    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }

    public struct Lobby
    {
        public Lobby(SteamId id) { Id = id; }

        public SteamId Id { get; }
        private LobbyRecord Record => Server.Read<LobbyRecord>("lobbies", Id);
        public Friend Owner => new Friend(Record?.Owner ?? 0);

        public string GetData(string key) => Record?.Data.GetValueOrDefault(key) ?? "";
        public bool SetData(string key, string value) => Server.Change<LobbyRecord>("lobbies", Id, lobby => { lobby.Data[key] = value; return lobby; }) != null;
        public bool SetPublic() => Server.Change<LobbyRecord>("lobbies", Id, lobby => { lobby.Public = true; return lobby; }) != null;

        public Task<RoomEnter> Join()
        {
            Lobby joined = this;
            RoomEnter entered = RoomEnter.DoesntExist;
            Server.Change<LobbyRecord>("lobbies", Id, lobby =>
            {
                if (lobby != null) entered = lobby.Members.Count < lobby.Max ? RoomEnter.Success : RoomEnter.Full;
                if (entered == RoomEnter.Success && !lobby.Members.Contains(SteamClient.SteamId)) lobby.Members.Add(SteamClient.SteamId);
                return lobby;
            });
            if (entered == RoomEnter.Success) Server.Callbacks.Enqueue(() => SteamMatchmaking.Entered(joined));
            return Server.Later(() => entered);
        }

        // the owner's place passes to the next member; the last one out ends the lobby
        public void Leave()
        {
            ulong me = SteamClient.SteamId;
            Server.Change<LobbyRecord>("lobbies", Id, lobby =>
            {
                lobby?.Members.Remove(me);
                if (lobby != null && lobby.Owner == me && lobby.Members.Count > 0) lobby.Owner = lobby.Members[0];
                return lobby?.Members.Count > 0 ? lobby : null;
            });
            SteamClient.SetLobby(0);
        }
    }

    public struct LobbyQuery
    {
        private Dictionary<string, string> filters;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            (filters ??= new Dictionary<string, string>())[key] = value;
            return this;
        }

        public Task<Lobby[]> RequestAsync()
        {
            Dictionary<string, string> wanted = filters ?? new Dictionary<string, string>();
            return Server.Later(() => Server.All<LobbyRecord>("lobbies")
                .Where(l => l.Item2.Public && wanted.All(f => l.Item2.Data.GetValueOrDefault(f.Key) == f.Value))
                .Select(l => new Lobby(l.Item1)).ToArray());
        }
    }
}
