/*
 * Three players talk by voice with "say", and the receivers' output is searched for "[Speaker] ...
 * plays" lines. Without the v key, voice goes to the team only; holding v sends it to the whole
 * lobby. Each test sends a marker that Guest does hear, so any earlier voice that was going to
 * reach Guest is already in its output.
 */
using Xunit;

// voice between three players: Host and Third red, Guest blue
public class VoiceTests : Game
{
    [Fact]
    public void TeamVoiceReachesTeammatesOnly()
    {
        (Player host, Player[] guests, _) = Lobby("Guest", "Third");
        // Without v held the voice is team-only, so Third, who is red like Host, hears it.
        host.Do("say hello");
        guests[1].Until("[Speaker] VoiceManager plays \"hello\" on Master/Voice");
        // Holding v reaches blue Guest; "hello" came before it and must be absent.
        host.Do("key v down", "say marker"); // what the guest gets next
        Assert.DoesNotContain("hello", guests[0].Until("plays \"marker\""));
    }

    [Fact]
    public void PushToTalkReachesTheWholeLobby()
    {
        (Player host, Player[] guests, _) = Lobby("Guest", "Third");
        host.Do("key v down", "say everyone");
        guests[0].Until("plays \"everyone\"");
        guests[1].Until("plays \"everyone\"");
        // Releasing v returns to team-only voice.
        host.Do("key v up", "say team");
        guests[1].Until("plays \"team\"");
        host.Do("key v down", "say marker");
        Assert.DoesNotContain("\"team\"", guests[0].Until("plays \"marker\""));
    }

    [Fact]
    public void SelfMuteStopsTheMicrophone()
    {
        (Player host, Player[] guests, _) = Lobby("Guest", "Third");
        host.Do("click muteButton"); // the first card is the host's own
        Assert.Contains("muteButton red", host.Wait("muteButton red"));
        // "secret" is said while muted, and the second click unmutes.
        host.Do("say secret", "click muteButton");
        Assert.DoesNotContain("muteButton red", host.Screen());
        host.Do("say open");
        Assert.DoesNotContain("secret", guests[1].Until("plays \"open\""));
        // Self-mute also turns off microphone recording, which is logged.
        host.Until("Microphone recording set to: False");
    }

    [Fact]
    public void MutingAnotherPlayerDropsOnlyTheirVoiceHere()
    {
        (Player host, Player[] guests, _) = Lobby("Guest", "Third");
        Player guest = guests[0], third = guests[1];
        // Guest mutes Host locally; the marker comes from Third, whom Guest did not mute.
        guest.Do("click muteButton"); // the first card on the guest's screen is the host's
        Assert.Contains("muteButton red", Under(guest.Wait("muteButton red"), "redTeamPanel"));
        host.Do("key v down", "say muted");
        third.Until("plays \"muted\"");
        third.Do("key v down", "say marker");
        Assert.DoesNotContain("plays \"muted\"", guest.Until("plays \"marker\""));

        // Unmuting lets Host's voice through to Guest again.
        guest.Do("click muteButton");
        Assert.DoesNotContain("muteButton red", guest.Screen());
        host.Do("say back");
        guest.Until("plays \"back\"");
    }
}
