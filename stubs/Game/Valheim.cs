// Stands in for the rest of Valheim that the plug-in touches: ships, pieces, the local player's
// messages and the selected language.
using System;
using UnityEngine;

public class Ship : MonoBehaviour { }

public class Piece : MonoBehaviour { }

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    // The game shows it on the HUD; here it goes to the console.
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public static class MessageHud
{
    public enum MessageType { Center }
}

public sealed class Localization
{
    private string language = "English";

    public static Localization instance { get; } = new();

    public void SetLanguage(string language) => this.language = language;

    public string GetSelectedLanguage() => language;
}
