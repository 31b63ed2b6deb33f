// Stand-in for the game's player and its surroundings (global namespace): characters, the local player with what it aims
// at and the pieces it can build, wards, localization, messages, the windows that take the keyboard, and wind on cloth.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Character : MonoBehaviour
{
    CapsuleCollider m_collider;

    protected virtual void Awake() => m_collider = GetComponent<CapsuleCollider>();
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    [NonSerialized] readonly long m_playerID = new System.Random().NextInt64(1, long.MaxValue);
    [NonSerialized] GameObject m_hovering;
    [NonSerialized] List<Piece> m_buildPieces = new List<Piece>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Stand-in only: makes this the player of this process, as the game does when it spawns.</summary>
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        UpdateAvailablePiecesList();
    }

    /// <summary>Stand-in only: what the player aims at.</summary>
    public void SetHoverObject(GameObject hover) => m_hovering = hover;

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public GameObject GetHoverObject() => m_hovering;
    public List<Piece> GetBuildPieces() => m_buildPieces;

    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine("[Message] " + msg);
        System.Console.Out.Flush();
    }

    /// <summary>The hammer's enabled pieces are what the player can build.</summary>
    void UpdateAvailablePiecesList()
    {
        var hammer = ObjectDB.instance ? ObjectDB.instance.Hammer : null;
        m_buildPieces = hammer == null ? new List<Piece>()
            : hammer.m_pieces.Where(p => p).Select(p => p.GetComponent<Piece>()).Where(p => p && p.m_enabled).ToList();
    }
}

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_areas = new List<PrivateArea>();

    public float m_radius = 10f;
    /// <summary>The player id of the ward's owner.</summary>
    public long m_creator;

    void Awake() => s_areas.Add(this);
    void OnDestroy() => s_areas.Remove(this);

    /// <summary>False inside the radius of a ward whose owner is not the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
        return !s_areas.Any(a => a && a.gameObject.activeInHierarchy && a.m_creator != me
                                && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    readonly Dictionary<string, string> m_keys = new Dictionary<string, string> { { "Use", "E" } };

    /// <summary>Puts each bound key's name for $KEY_name; other text stays as it is.</summary>
    public string Localize(string text)
        => Regex.Replace(text, @"\$KEY_(\w+)", m => m_keys.TryGetValue(m.Groups[1].Value, out var key) ? key : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Stand-in only: whether the chat input is open.</summary>
    public bool m_focused;

    void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => m_visible;
}

/// <summary>Wind on the cloth of its object; the stand-in keeps its settings and blows nothing.</summary>
public class GlobalWind : MonoBehaviour
{
    public float m_multiplier = 1f;
    public bool m_checkPlayerShelter;
    public float m_clothRandomAccelerationFactor;
    public bool m_smoothUpdate;
}
