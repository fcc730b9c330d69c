using UnityEngine.InputSystem;

/// <summary>
/// The input actions of cast conflict, the InLobby action map holds LobbyVoice, the push-to-talk button (V) that talks to the whole lobby while held
/// </summary>
public class PlayerControls
{
    public InLobbyActions InLobby { get; } = new InLobbyActions();

    public void Enable()
    {
        InLobby.LobbyVoice.Enable();
    }

    public void Disable()
    {
        InLobby.LobbyVoice.Disable();
    }

    // the InLobby action map
    public class InLobbyActions
    {
        public InputAction LobbyVoice { get; } = new InputAction("LobbyVoice", binding: "<Keyboard>/v");
    }
}
