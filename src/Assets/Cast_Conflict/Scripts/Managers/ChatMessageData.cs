/*
 * Holds one chat message with its sender name, channel and team as a struct that Netcode can write
 * and read.
 */
using Unity.Collections;
using Unity.Netcode;

public struct ChatMessageData : INetworkSerializable
{
    public FixedString128Bytes MessageContent;
    public FixedString64Bytes SenderName;
    public ChatChannel Channel;
    public Team SenderTeam;

    /// <summary>
    /// Reading and writing share this one method, so the field order here is the wire order and
    /// both ends must keep it.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref MessageContent);
        serializer.SerializeValue(ref SenderName);
        serializer.SerializeValue(ref Channel);
        serializer.SerializeValue(ref SenderTeam);
    }
}
