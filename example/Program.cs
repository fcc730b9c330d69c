// The start: plays Unity's part for one player, whose Steam name is the first argument. It builds the objects of
// MainMenuScene and LobbyScene (with the prefabs and the audio settings asset they point at), loads MainMenuScene, runs
// frames, and turns the commands typed on standard input into the player's clicks, keys and voice.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// One settings asset is shared by SettingsManager and by the settings panel prefab of both
    /// scenes, so a volume set in the menu is the same one the lobby panel shows.
    /// </summary>
    private static readonly AudioSettings audioSettings = new AudioSettings { mainMixer = new AudioMixer() };

    public static void Main(string[] args)
    {
        string name = args.Length > 0 ? args[0] : "Player";
        string standIn = Environment.GetEnvironmentVariable("STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "castconflict-steam");
        // Each name gets its own folder under the shared directory, so players started on one
        // machine keep their saved data apart.
        Application.persistentDataPath = Path.Combine(standIn, "players", name); // this player's machine
        SteamClient.Name = name; // signed in to Steam
        // Friendship is checked both ways, so "Alice Bob" and a plain "Bob" still make the two
        // friends.
        SteamClient.Friends = args.Skip(1).ToArray(); // the names after it are its Steam friends
        // Init derives the SteamId from Name, so Name and Friends must be set before this call;
        // the same name always gives the same id.
        SteamClient.Init(480);

        SceneManager.Register("MainMenuScene", BuildMainMenuScene);
        SceneManager.Register("LobbyScene", BuildLobbyScene);
        // Builders must be registered before the load, because LoadScene refers to them only by
        // name; the empty frame that follows builds MainMenuScene before any command is taken.
        SceneManager.LoadScene("MainMenuScene");
        Engine.Frame(() => { }); // loads it

        BlockingCollection<string> input = new BlockingCollection<string>();
        // ReadLine blocks, so input is read on a background thread while frames keep running; when
        // standard input ends, "quit" is queued so the loop still stops.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) input.Add(line); input.Add("quit"); }) { IsBackground = true }.Start();

        while (!Engine.Quitting)
        {
            Engine.Frame(() => HandleInput(input));
            // Roughly 15 ms between frames, plus the frame's own time.
            Thread.Sleep(15);
        }
    }

    /// <summary>
    /// The text a "wait" command expects on screen; while it is set, no command is taken.
    /// </summary>
    private static string waitingFor;
    private static DateTime waitEnds;
    private static KeyControl tapped; // a key pressed for one frame

    // runs in the frame, where Unity handles input: one command a frame, none while waiting for the screen
    private static void HandleInput(BlockingCollection<string> input)
    {
        // A tapped key stays down for exactly one frame: it is released on the next call, and that
        // call takes no command.
        if (tapped != null) { tapped.isPressed = false; tapped = null; return; }
        if (waitingFor != null)
        {
            // Each frame checks whether the rendered screen contains the text; after 20 s without
            // it the process exits with code 1, ending a script that has gone wrong.
            if (Engine.Screen().Contains(waitingFor)) waitingFor = null;
            else if (DateTime.Now > waitEnds) { Console.WriteLine($"wait: \"{waitingFor}\" not shown after 20 s"); Environment.Exit(1); }
        }
        else if (input.TryTake(out string line))
        {
            // At most three parts, so "type chatInputField hello all" gives name "chatInputField"
            // and value "hello all".
            string[] words = line.Split(' ', 3);
            // Rest is everything after the first word; "click Switch Team" gives "Switch Team", so
            // labels with spaces still match. A bare "show" gives "".
            string rest = line.Length > words[0].Length ? line.Substring(words[0].Length + 1) : "";
            if (words[0] == "wait") { waitingFor = rest; waitEnds = DateTime.Now.AddSeconds(20); }
            else Command(words[0], words.Length > 1 ? words[1] : "", words.Length > 2 ? words[2] : "", rest);
        }
    }

    /// <summary>
    /// Any exception, such as a missing field that makes Find return null, is printed with the
    /// command's name, and the loop goes on.
    /// </summary>
    private static void Command(string command, string name, string value, string rest)
    {
        try
        {
            switch (command)
            {
                case "show": Console.Write("screen:\n" + Engine.Screen() + "\n"); break;
                case "click": Click(rest); break;
                case "type":
                    TMP_InputField field = Find<TMP_InputField>(name);
                    // Setting text raises onValueChanged only if the text changed, and giving
                    // focus lets a later key command for Enter raise onSubmit.
                    field.text = value;
                    field.ActivateInputField();
                    break;
                case "slide":
                    // Parsed with the invariant culture so "0.5" works in every locale; a Slider
                    // with the name wins, otherwise a ScrollRect of that name is scrolled.
                    float position = float.Parse(value, CultureInfo.InvariantCulture);
                    if (Find<Slider>(name) is Slider slider) slider.value = position; else Find<ScrollRect>(name).verticalNormalizedPosition = position;
                    break;
                case "key":
                    KeyControl key = Keyboard.current[name];
                    // "up" releases the key and any other value holds it down; with no value it is
                    // a tap that HandleInput releases on the next frame.
                    key.isPressed = value != "up";
                    if (value == "") tapped = key;
                    break;
                // SteamUser.Hear keeps the words only while VoiceRecord is on, so "say" reaches
                // the lobby only while push-to-talk is held.
                case "say": SteamUser.Hear(rest); break;
                // The join request is queued only if a friend with this name is online and in a
                // lobby; it reaches the game in the next RunCallbacks.
                case "invite": SteamFriends.AcceptInvite(rest); break;
                case "quit": Application.Quit(); break;
                default: Console.WriteLine($"unknown command: {command}"); break;
            }
        }
        catch (Exception e) { Console.WriteLine($"{command}: {e.Message}"); }
    }

    // the active object with this name that has a T
    private static T Find<T>(string name) where T : Component => Object.FindObjectsByType<T>().FirstOrDefault(c => c.name == name);

    private static void Click(string name)
    {
        // The first interactable button matches if either its object name or its first child text
        // equals the name, so "Play" matches playButton through its label.
        Button button = Object.FindObjectsByType<Button>()
            .FirstOrDefault(b => b.interactable && (b.name == name || b.GetComponentInChildren<TextMeshProUGUI>()?.text == name));
        if (button == null) Console.WriteLine($"click: no active, interactable button {name}");
        else button.onClick.Invoke();
    }

    // an object named after the field of owner that points at it, with these components
    private static GameObject Field(Component owner, string field, Transform parent, params Type[] components)
    {
        // The object is named after the owner's field so the scene can be addressed by those
        // names.
        GameObject gameObject = new GameObject(field);
        gameObject.transform.parent = parent;
        foreach (Type component in components) gameObject.AddComponent(component);
        FieldInfo info = owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        // A GameObject field gets the object, a Transform field its transform, and any other field
        // the component of the field's type; for example "masterSlider" gets the Slider added
        // above. A field name the owner lacks leaves info null and throws.
        info.SetValue(owner, info.FieldType == typeof(GameObject) ? gameObject : info.FieldType == typeof(Transform) ? gameObject.transform : gameObject.GetComponent(info.FieldType));
        return gameObject;
    }

    /// <summary>
    /// Unlike Field, Set finds only non-public fields.
    /// </summary>
    private static void Set(Component owner, string field, object value) =>
        owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);

    private static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        TextMeshProUGUI label = new GameObject(name).AddComponent<TextMeshProUGUI>();
        label.transform.parent = parent;
        label.text = text;
        return label;
    }

    private static GameObject Button(Component owner, string field, Transform parent, string label)
    {
        // Every button gets a child text called "label", which Click matches by its text.
        GameObject button = Field(owner, field, parent, typeof(Button));
        Text(button.transform, "label", label);
        return button;
    }

    private static T Root<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    private static void BuildMainMenuScene()
    {
        MainMenuManager menu = Root<MainMenuManager>("MainMenu");
        Button(menu, "playButton", menu.transform, "Play");
        Button(menu, "settingsButton", menu.transform, "Settings");
        Button(menu, "creditsButton", menu.transform, "Credits");
        Button(menu, "quitButton", menu.transform, "Quit");
        Button(menu, "settingsBackButton", menu.transform, "Back").SetActive(false); // left over from the settings panel before it became a prefab
        // The credits panel has no components, so its field must be a GameObject or a Transform.
        Transform credits = Field(menu, "creditsPanel", menu.transform).transform;
        Text(Field(menu, "creditsScrollRect", credits, typeof(ScrollRect)).transform, "credits", "Cast Conflict, made by its developers");
        Button(menu, "creditsBackButton", credits, "Back");
        Set(menu, "settingsPanelPrefab", SettingsPanelPrefab());

        Set(Root<SettingsManager>("SettingsManager"), "audioSettings", audioSettings);
        Root<SteamManager>("SteamManager");
    }

    private static GameObject SettingsPanelPrefab() => Engine.Prefab("settingsPanelPrefab", () =>
    {
        SettingsPanelController panel = Root<SettingsPanelController>("settingsPanelPrefab");
        AudioSettingsUI audio = panel.gameObject.AddComponent<AudioSettingsUI>();
        Set(audio, "audioSettings", audioSettings);
        // Four pairs of fields, such as musicSlider and musicValueText, all placed directly under
        // the panel.
        foreach (string volume in new[] { "master", "music", "sfx", "voice" })
        {
            Field(audio, volume + "Slider", panel.transform, typeof(Slider));
            Field(audio, volume + "ValueText", panel.transform, typeof(TextMeshProUGUI));
        }
        Button(panel, "backButton", panel.transform, "Back");
        return panel.gameObject;
    });

    private static void BuildLobbyScene()
    {
        UIManager ui = Root<UIManager>("UIManager");
        Transform find = Field(ui, "findLobbyPanel", ui.transform).transform;
        Transform create = Field(ui, "passwordInputField_Create", find, typeof(TMP_InputField)).transform;
        // The placeholder child of the create password field shows "Password".
        Field(ui, "creatInputPlaceHolder", create, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "Password";
        Button(ui, "createLobbyButton", find, "Create");
        Field(ui, "codeInputField", find, typeof(TMP_InputField));
        Field(ui, "passwordInputField_Join", find, typeof(TMP_InputField));
        Button(ui, "joinLobbyButton", find, "Join");
        Button(ui, "refreshButton", find, "Refresh");
        Field(ui, "friendsLobbyListContent", find);

        Transform inLobby = Field(ui, "inLobbyPanel", ui.transform).transform;
        // The in-lobby panel starts hidden, so its buttons cannot be clicked until something shows
        // it.
        inLobby.gameObject.SetActive(false);
        Field(ui, "lobbyInfoText", inLobby, typeof(TextMeshProUGUI));
        Field(ui, "redTeamPanel", inLobby);
        Field(ui, "blueTeamPanel", inLobby);
        Button(ui, "switchTeamButton", inLobby, "Switch Team");
        Button(ui, "startGameButton", inLobby, "Start");
        Button(ui, "leaveLobbyButton", inLobby, "Leave");
        Field(ui, "chatContentPanel", inLobby);
        Field(ui, "chatInputField", inLobby, typeof(TMP_InputField));
        Button(ui, "sendChatButton", inLobby, "Send");
        // chatModeButton has no "label" child; its text is chatModeText, so clicking it by text
        // uses the mode text.
        Field(ui, "chatModeText", Field(ui, "chatModeButton", inLobby, typeof(Button)).transform, typeof(TextMeshProUGUI));
        Button(ui, "backToMenuButton", ui.transform, "Menu");

        Set(ui, "lobbyButtonPrefab", Engine.Prefab("lobbyButtonPrefab", () =>
        {
            Button button = Root<Button>("lobbyButtonPrefab");
            button.gameObject.AddComponent<LobbyButton>();
            // The empty label of each lobby button is left for the code that fills the list.
            Text(button.transform, "label", "");
            return button.gameObject;
        }));
        Set(ui, "playerCardPrefab", Engine.Prefab("playerCardPrefab", () =>
        {
            PlayerCard card = Root<PlayerCard>("playerCardPrefab");
            Field(card, "nameText", card.transform, typeof(TextMeshProUGUI));
            Field(card, "avatarImage", card.transform, typeof(RawImage));
            Field(card, "hostStarIcon", card.transform);
            // The mute button carries an Image as well as a Button.
            Field(card, "muteButton", card.transform, typeof(Button), typeof(Image));
            return card.gameObject;
        }));
        Set(ui, "messagePrefab", Engine.Prefab("messagePrefab", () => Root<TextMeshProUGUI>("messagePrefab").gameObject));
        Set(ui, "settingsPanelPrefab", SettingsPanelPrefab());

        Set(Root<LobbyManager>("LobbyManager"), "networkManagerPrefab", Engine.Prefab("networkManagerPrefab", () =>
        {
            GameObject networkManager = Root<NetworkManager>("networkManagerPrefab").gameObject;
            // The transport sends Netcode's traffic as P2P packets on channel 1, keeping channel 0
            // free for the voice packets read by VoiceManager.
            networkManager.AddComponent<FacepunchTransport>();
            return networkManager;
        }));
        Root<ChatManager>("ChatManager");
        Root<VoiceController>("VoiceController");
        VoiceManager voice = Root<VoiceManager>("VoiceManager");
        // The source is set here, and VoiceManager.Start routes it to the voice mixer group.
        Set(voice, "voiceSource", voice.gameObject.AddComponent<AudioSource>());
    }
}
