using System.IO;
using System.Linq;
using Xunit;

// the main menu, the audio settings and the lobby screen of one player
public class MenuTests : Game
{
    [Fact]
    public void StartShowsTheMenuWithTheVolumesApplied()
    {
        Player player = Start("Host");
        string screen = player.Wait("quitButton");
        Assert.Contains("playButton", screen);
        Assert.DoesNotContain("creditsPanel", screen);
        // At start every mixer channel is logged at 0 dB.
        Assert.Contains("[Mixer] MasterVolume = 0 dB", player.Until("[Mixer] VoiceVolume = 0 dB"));
    }

    [Fact]
    public void CreditsOpenAtTheTop()
    {
        Player player = Start("Host");
        // Scrolls the credits to the bottom (0); reopening them must reset the scroll to the top
        // (1).
        player.Do("click creditsButton", "slide creditsScrollRect 0");
        Assert.Contains("creditsScrollRect scroll 0", player.Wait("creditsPanel"));
        player.Do("click creditsBackButton");
        Assert.DoesNotContain("creditsPanel", player.Screen());
        player.Do("click creditsButton");
        Assert.Contains("creditsScrollRect scroll 1", player.Wait("creditsPanel"));
    }

    [Fact]
    public void SettingsOpenAndClose()
    {
        Player player = Start("Host");
        player.Do("click settingsButton");
        // The master slider starts at 1.
        Assert.Contains("masterSlider 1", player.Wait("settingsPanelPrefab(Clone)"));
        player.Do("click backButton");
        Assert.DoesNotContain("settingsPanelPrefab", player.Screen());
    }

    [Fact]
    public void VolumesShowSetTheMixerAndStaySaved()
    {
        Player player = Start("Host");
        player.Do("click settingsButton", "slide masterSlider 0.5", "slide musicSlider 0.25", "slide sfxSlider 0.1", "slide voiceSlider 0");
        string screen = player.Wait("voiceValueText \"0%\"");
        Assert.Contains("masterValueText \"50%\"", screen);
        Assert.Contains("musicValueText \"25%\"", screen);
        Assert.Contains("sfxValueText \"10%\"", screen);
        // The expected levels are 20·log10 of the slider value: 0.5 gives -6.02 dB, 0.25 gives
        // -12.04 dB and 0.1 gives -20 dB. A value of 0 is logged as -80 dB.
        string mixer = player.Until("[Mixer] VoiceVolume = -80 dB");
        Assert.Contains("[Mixer] MasterVolume = -6.02 dB", mixer);
        Assert.Contains("[Mixer] MusicVolume = -12.04 dB", mixer);
        Assert.Contains("[Mixer] SFXVolume = -20 dB", mixer);

        player.Do("click backButton", "click settingsButton");
        Assert.Contains("masterSlider 0.5", player.Wait("settingsPanelPrefab"));
        // The saved values survive going to the lobby screen and back to the menu.
        player.Do("click backButton", "click playButton", "wait findLobbyPanel", "click backToMenuButton", "wait playButton", "click settingsButton");
        Assert.Contains("musicSlider 0.25", player.Wait("settingsPanelPrefab"));
        player.Do("quit");
        Assert.True(player.Exited);

        Player again = Start("Host");
        again.Until("[Mixer] SFXVolume = -20 dB");
        again.Do("click settingsButton");
        Assert.Contains("masterValueText \"50%\"", again.Wait("settingsPanelPrefab"));
    }

    [Fact]
    public void QuitEndsTheGameAndGoesOffline()
    {
        Player player = Start("Host");
        player.Wait("quitButton");
        player.Do("click quitButton");
        Assert.True(player.Exited);
        Assert.Equal(0, player.ExitCode);
        // Single also asserts that there is exactly one user file; after quitting it records the
        // player as offline.
        string user = File.ReadAllText(Directory.GetFiles(Path.Combine(StandIn, "users")).Single());
        Assert.Contains("\"Online\":false", user);
    }

    [Fact]
    public void PlayOpensTheLobbyScreenWithSettingsOnEscape()
    {
        Player player = Start("Host");
        player.Do("click playButton");
        Assert.DoesNotContain("inLobbyPanel", player.Wait("findLobbyPanel"));
        // Escape opens the settings over the lobby screen, and a second escape closes them.
        player.Do("key escape");
        Assert.Contains("settingsPanelPrefab(Clone)", player.Screen());
        player.Do("key escape");
        Assert.DoesNotContain("settingsPanelPrefab", player.Screen());
        player.Do("click backToMenuButton");
        Assert.DoesNotContain("findLobbyPanel", player.Wait("playButton"));
    }

    [Fact]
    public void LobbyFormChecksPasswordAndCode()
    {
        Player player = Start("Host");
        // A two-digit password is refused: the field is cleared, the placeholder turns red and no
        // lobby is created.
        player.Do("click playButton", "type passwordInputField_Create 12", "click createLobbyButton");
        string screen = player.Wait("Enter 4-digit pass");
        Assert.Contains("passwordInputField_Create []", screen);
        Assert.Contains("creatInputPlaceHolder \"Enter 4-digit pass\" red", screen);
        Assert.DoesNotContain("inLobbyPanel", screen);

        player.Do("type codeInputField ABCDEF");
        // Join stays disabled until both a six-letter code and a password are filled in, and a
        // five-letter code disables it again.
        Assert.Contains("joinLobbyButton (not interactable)", player.Screen());
        player.Do("type passwordInputField_Join 1234");
        Assert.DoesNotContain("joinLobbyButton (not interactable)", player.Screen());
        player.Do("type codeInputField ABCDE");
        Assert.Contains("joinLobbyButton (not interactable)", player.Screen());
    }
}
