/*
 * Lobby flows between real example processes: creating with a code and password, joining by code,
 * through the friends list or by invite, switching teams, leaving and the size limits. The tests
 * read the red and blue team panels with Under and poll with Eventually where another player's
 * screen updates later.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// the Steam lobby between players: create, join, friends, invite, teams, leave
public class LobbyTests : Game
{
    [Fact]
    public void CreateShowsCodePasswordAndTheHostInRed()
    {
        Player host = Start("Host");
        host.Do("click playButton", "type passwordInputField_Create 1234", "click createLobbyButton");
        string screen = host.Wait("CODE:");
        // The code is six capital letters and is shown next to the password.
        Assert.Matches(@"CODE: [A-Z]{6} \| PASS: 1234", screen);
        string red = Under(screen, "redTeamPanel");
        Assert.Contains("nameText \"Host\"", red);
        Assert.Contains("hostStarIcon", red);
        Assert.Contains("avatarImage texture 4x4", red);
        // The host alone in the lobby cannot start.
        Assert.Contains("startGameButton (not interactable)", screen);
    }

    [Fact]
    public void JoinByCodeNeedsThePassword()
    {
        (Player host, _, string code) = Lobby();
        Player guest = Start("Guest");
        // The code is typed in lower case and the password is wrong.
        guest.Do("click playButton", "type codeInputField " + code.ToLower(), "type passwordInputField_Join 9999", "click joinLobbyButton");
        guest.Until("We have been disconnected from the server.");
        Assert.DoesNotContain("inLobbyPanel", guest.Screen());
        Assert.DoesNotContain("\"1234\"", string.Concat(Directory.GetFiles(Path.Combine(StandIn, "lobbies")).Select(File.ReadAllText)));

        // The lower-case code is still in the field, and with the right password this join
        // succeeds.
        guest.Do("type passwordInputField_Join 1234", "click joinLobbyButton");
        string guestScreen = guest.Wait("\"Host\""), hostScreen = host.Wait("\"Guest\"");
        foreach (string screen in new[] { guestScreen, hostScreen })
        {
            Assert.Contains($"CODE: {code} | PASS: 1234", screen);
            Assert.Contains("\"Host\"", Under(screen, "redTeamPanel"));
            Assert.Contains("\"Guest\"", Under(screen, "blueTeamPanel"));
        }
        // A newline right after the name means the button has no "(not interactable)" mark; the
        // guest has no start button at all.
        Assert.Contains("startGameButton\n", hostScreen);
        Assert.DoesNotContain("startGameButton", guestScreen);
    }

    [Fact]
    public void FriendsLobbyJoinsFromTheList()
    {
        (Player host, _, _) = Lobby();
        // "Host" arrives as a second argument, and this test relies on it to list Host's Lobby
        // under refresh.
        Player guest = Start("Guest Host");
        guest.Do("click playButton", "click refreshButton", "wait Host's Lobby", "click Host's Lobby");
        Assert.Contains("\"Host\"", Under(guest.Wait("PASS: 1234"), "redTeamPanel"));
        Assert.Contains("\"Guest\"", Under(host.Wait("\"Guest\""), "blueTeamPanel"));
    }

    [Fact]
    public void InviteJoinsTheFriendsLobby()
    {
        (Player host, _, _) = Lobby();
        Player guest = Start("Guest Host");
        // The invite command is sent only once the lobby screen is up.
        guest.Do("click playButton", "wait findLobbyPanel", "invite Host");
        Assert.Contains("\"Host\"", Under(guest.Wait("\"Host\""), "redTeamPanel"));
        Assert.Contains("\"Guest\"", Under(host.Wait("\"Guest\""), "blueTeamPanel"));
    }

    [Fact]
    public void SwitchTeamMovesTheClickingPlayer()
    {
        (Player host, Player[] guests, _) = Lobby("Guest");
        guests[0].Do("click switchTeamButton");
        // With both players red and blue empty, start is disabled, so the host waits on that
        // screen.
        string screen = host.Wait("startGameButton (not interactable)");
        Assert.Contains("\"Host\"", Under(screen, "redTeamPanel"));
        Assert.Contains("\"Guest\"", Under(screen, "redTeamPanel"));
        // An empty panel gives "" from Under.
        Assert.Equal("", Under(screen, "blueTeamPanel"));

        host.Do("click switchTeamButton");
        // Eventually is needed because the host's move reaches the guest later.
        screen = Eventually(guests[0], s => Under(s, "blueTeamPanel").Contains("\"Host\""));
        Assert.Contains("\"Guest\"", Under(screen, "redTeamPanel"));
        // With one player on each team, start is enabled again.
        Assert.Contains("startGameButton\n", host.Screen());
    }

    [Fact]
    public void LeavingTakesTheCardOffAndTheHostEndsTheLobby()
    {
        (Player host, Player[] guests, _) = Lobby("Guest", "Third");
        guests[0].Do("click leaveLobbyButton");
        Assert.DoesNotContain("inLobbyPanel", guests[0].Wait("findLobbyPanel"));
        // Both remaining players lose the card of the guest who left.
        Eventually(host, s => !s.Contains("\"Guest\""));
        Eventually(guests[1], s => !s.Contains("\"Guest\""));

        host.Do("click leaveLobbyButton");
        Assert.DoesNotContain("inLobbyPanel", host.Wait("findLobbyPanel"));
        // When the host leaves, the remaining guest is sent back to the lobby search screen.
        Assert.Contains("findLobbyPanel", Eventually(guests[1], s => !s.Contains("inLobbyPanel")));
    }

    [Fact]
    public void BackToMenuLeavesAndPlayAgainWorks()
    {
        (Player host, Player[] guests, _) = Lobby("Guest");
        host.Do("click backToMenuButton");
        host.Wait("playButton");
        // Going back to the menu leaves the lobby, which takes the guest out of it.
        Eventually(guests[0], s => !s.Contains("inLobbyPanel"));

        host.Do("click playButton", "type passwordInputField_Create 4321", "click createLobbyButton");
        string code = Regex.Match(host.Wait("CODE:"), @"CODE: (\w+)").Groups[1].Value;
        // The guest is still on the search screen, so it joins again without clicking play.
        guests[0].Do("type codeInputField " + code, "type passwordInputField_Join 4321", "click joinLobbyButton");
        Assert.Contains("\"Guest\"", Under(host.Wait("\"Guest\""), "blueTeamPanel"));
        Assert.Contains("startGameButton\n", host.Screen());
    }

    [Fact]
    public void LobbyTakesEightAndTeamsFour()
    {
        (Player host, Player[] guests, string code) = Lobby(Enumerable.Range(1, 7).Select(i => "Guest" + i).ToArray());
        Player ninth = Start("Ninth");
        ninth.Do("click playButton", "type codeInputField " + code, "type passwordInputField_Join 1234", "click joinLobbyButton");
        // The ninth player gets a join failure and stays out of the lobby.
        ninth.Until("Failed to join lobby.");
        Assert.DoesNotContain("inLobbyPanel", ninth.Screen());

        // Guest1 is blue: red already holds 4, so the switch is refused, and its chat message comes after it
        guests[0].Do("click switchTeamButton", "type chatInputField still blue", "click sendChatButton");
        string screen = host.Wait("Guest1: still blue");
        // Red still has exactly four name rows after Guest1's refused switch.
        Assert.Equal(4, Regex.Matches(Under(screen, "redTeamPanel"), "nameText").Count);
        Assert.Contains("\"Guest1\"", Under(screen, "blueTeamPanel"));
        Assert.DoesNotContain("Ninth", screen);
    }
}
