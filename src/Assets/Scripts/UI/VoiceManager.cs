using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Steamworks;
using Steamworks.Data;

/// <summary>
/// A manager singleton that plays the voice of the other players, it reads the voice packets the voice controller sends on p2p channel 0,
///  drops the packets of locally muted players and plays the rest on the voice mixer group
/// </summary>
public class VoiceManager : MonoBehaviour
{
    public static VoiceManager Instance { get; private set; }

    [SerializeField] private AudioSource voiceSource; // the audio source that plays the received voice

    public const int VOICE_CHANNEL = 0;       // the p2p channel the voice controller sends on
    private const int VOICE_SAMPLE_RATE = 24000; // sample rate of the decompressed voice

    private HashSet<ulong> mutedPlayers = new HashSet<ulong>(); // steam ids of the players muted locally

    private void Awake()
    {
        // A second copy destroys its whole GameObject and keeps the first instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    private void Start()
    {
        // SettingsManager.Instance must exist by this Start, or this throws.
        voiceSource.outputAudioMixerGroup = SettingsManager.Instance.VoiceMixerGroup; // route the voice through the voice volume
    }

    public void SetPlayerMuted(ulong steamId, bool muted)
    {
        if (muted) mutedPlayers.Add(steamId);
        else mutedPlayers.Remove(steamId);
    }

    private void Update()
    {
        // read every voice packet that arrived, muted players' packets are dropped
        while (SteamNetworking.IsP2PPacketAvailable(VOICE_CHANNEL))
        {
            P2Packet? packet = SteamNetworking.ReadP2PPacket(VOICE_CHANNEL);
            // A null read is skipped. Muting goes by the sender's SteamId.
            if (!packet.HasValue || mutedPlayers.Contains(packet.Value.SteamId)) continue;
            PlayVoice(packet.Value.Data);
        }
    }

    // decompresses the voice into 16 bit pcm and plays it as a clip
    private void PlayVoice(byte[] voiceData)
    {
        MemoryStream pcmStream = new MemoryStream();
        SteamUser.DecompressVoice(voiceData, pcmStream);
        byte[] pcm = pcmStream.ToArray();

        // Two bytes make one sample, so an odd last byte is dropped: 9 bytes give 4 samples.
        float[] samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // For example, -32768 gives -1 and 16384 gives 0.5.
            samples[i] = System.BitConverter.ToInt16(pcm, i * 2) / 32768f; // 16 bit sample to -1 .. 1
        }

        // Mono at 24000 Hz, so 12000 samples last 0.5 s.
        AudioClip clip = AudioClip.Create("Voice", samples.Length, 1, VOICE_SAMPLE_RATE, false);
        clip.SetData(samples, 0);
        voiceSource.PlayOneShot(clip);
        Destroy(clip, clip.length); // free the clip once it has played
    }
}
