// Stand-in for the Facepunch transport: carries Netcode's messages between players as P2P packets of the Steam
// stand-in on channel 1 (channel 0 is left to the game's voice).
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : NetworkTransport
    {
        private const int NetcodeChannel = 1;

        public ulong targetSteamId; // the host a client connects to

        public override ulong ServerClientId => targetSteamId;

        public override void Send(ulong clientId, byte[] payload) => SteamNetworking.SendP2PPacket(clientId, payload, nChannel: NetcodeChannel);

        public override bool Poll(out ulong clientId, out byte[] payload)
        {
            P2Packet? packet = SteamNetworking.ReadP2PPacket(NetcodeChannel);
            clientId = packet?.SteamId ?? 0;
            payload = packet?.Data;
            return packet.HasValue;
        }
    }
}
