/*
 * Three players join one lobby, type into the chat field and send with the button or the enter
 * key, and each test reads the rows under chatContentPanel on the receivers' screens. The order of
 * the steps matters: each test waits for a message sent after the ones it checks, so any earlier
 * message that was going to arrive is already on screen.
 */
using System.Text.RegularExpressions;
using Xunit;

// chat between three players: Host and Third red, Guest blue
public class ChatTests : Game
{
    [Fact]
    public void EmptyOrBlankMessagesAreNotSent()
    {
        (Player host, Player[] guests, _) = Lobby("Guest");
        Assert.Contains("sendChatButton (not interactable)", host.Screen());
        // The first message is four spaces; the second, "hi", is sent after it, so anything the
        // blank one produced would already be listed when "hi" shows.
        host.Do("type chatInputField    ", "click sendChatButton", "type chatInputField hi", "click sendChatButton");
        string chat = Under(guests[0].Wait("Host: hi"), "chatContentPanel");
        // Exactly one messagePrefab row means only "hi" arrived.
        Assert.Single(Regex.Matches(chat, "messagePrefab"));
    }

    [Fact]
    public void AllModeReachesEveryPlayerInOrder()
    {
        (Player host, Player[] guests, _) = Lobby("Guest", "Third");
        Assert.Contains("chatModeText \"All\" white", host.Screen());
        // "one" goes by the button and "two" by the enter key, so both send paths are covered.
        host.Do("type chatInputField one", "click sendChatButton", "type chatInputField two", "key enter");
        foreach (Player player in new[] { host, guests[0], guests[1] })
            Assert.Matches("\"\\[Lobby\\] Host: one\" white\n.*\"\\[Lobby\\] Host: two\" white", Under(player.Wait("Host: two"), "chatContentPanel"));
        // An empty [] field shows the input is cleared after a send.
        Assert.Contains("chatInputField []", host.Screen());
    }

    [Fact]
    public void TeamModeReachesTheSendersTeamOnly()
    {
        (Player host, Player[] guests, _) = Lobby("Guest", "Third");
        Player guest = guests[0], third = guests[1];
        // One click switches the mode from All to Team, and the mode text turns green.
        host.Do("click chatModeButton", "type chatInputField red plan", "key enter");
        Assert.Contains("chatModeText \"Team\" green", host.Screen());
        // Third is red like Host, so the team message reaches Third.
        third.Wait("Host: red plan");
        third.Do("click chatModeButton", "type chatInputField roger", "key enter");
        // Team messages from red players show in red on a teammate's screen.
        Assert.Contains("\"[Team] Third: roger\" red", host.Wait("Third: roger"));

        guest.Do("click chatModeButton", "type chatInputField blue plan", "key enter");
        string blue = guest.Wait("Guest: blue plan");
        // A blue player's own team message shows in cyan. Host's and Third's red messages were
        // sent before it, yet neither is on Guest's screen.
        Assert.Contains("\"[Team] Guest: blue plan\" cyan", blue);
        Assert.DoesNotContain("red plan", blue);
        Assert.DoesNotContain("roger", blue);
    }
}
