// Stand-in for the game's world objects (global namespace): network views and their ZDOs, the prefab scene, the object
// database with the hammer's piece table, pieces and effect lists. ZDOs live in this process only; nothing is synced or saved.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDO
{
    public long m_owner;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, float value) => m_values[name] = value;
    public void Set(string name, bool value) => m_values[name] = value;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    [NonSerialized] ZDO m_zdo;

    /// <summary>An object that comes alive in a running world gets a new ZDO, owned by this peer.</summary>
    void Awake()
    {
        if (ZNet.instance) m_zdo = new ZDO { m_owner = ZNet.instance.GetUID() };
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && ZNet.instance && m_zdo.m_owner == ZNet.instance.GetUID();
    public void ClaimOwnership() { if (m_zdo != null && ZNet.instance) m_zdo.m_owner = ZNet.instance.GetUID(); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class Piece : MonoBehaviour
{
    public bool m_enabled = true;
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_groundPiece;
    public bool m_canBeRemoved = true;
    public bool m_randomTarget = true;
    public bool m_primaryTarget;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public class Requirement
    {
        public int m_amount = 1;
    }
}

/// <summary>The pieces a tool builds, each under the category (tab) it was registered with.</summary>
public class PieceTable : UnityEngine.Object
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public readonly Dictionary<GameObject, string> m_categories = new Dictionary<GameObject, string>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<PieceTable> m_pieceTables = new List<PieceTable>();

    /// <summary>Raised when the object database comes up, where the mod library hooks in.</summary>
    internal static event Action Awoken;

    void Awake()
    {
        instance = this;
        m_pieceTables.Add(new PieceTable { name = "_HammerPieceTable" });
        Awoken?.Invoke();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The table of the hammer the player builds with.</summary>
    internal PieceTable Hammer => m_pieceTables.FirstOrDefault(t => t.name == "_HammerPieceTable");
}

/// <summary>Stand-in only: the game's content that the plug-in looks up, made when the game's scene comes up.</summary>
public static class GameContent
{
    /// <summary>Makes the materials, the placeholder textures, the hanging door prefab and the snap point tag, then the prefab
    /// scene and the object database.</summary>
    public static void Load()
    {
        var standard = Shader.Find("Standard");
        var twoSided = Shader.Find("Standard TwoSided");
        new Material(twoSided) { name = "jutered_mat" };
        new Material(twoSided) { name = "Banner_Dvergr_mat" };
        var opaque = new Material(standard) { name = "standin_opaque_mat" };
        opaque.EnableKeyword("_EMISSION");
        opaque.EnableKeyword("_NORMALMAP");
        var alpha = new Material(standard) { name = "standin_alpha_mat" };
        alpha.EnableKeyword("_ALPHABLEND_ON");
        foreach (var name in new[] { "sail_white", "jutecarpet_d" })
        {
            var blank = new Texture2D(16, 16) { name = name };
            blank.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 128, 255), 256).ToArray());
            blank.Apply();
        }
        Engine.DefineTag("snappoint");

        var prefabs = new GameObject("_GamePrefabs");
        prefabs.SetActive(false);
        var door = new GameObject("piece_cloth_hanging_door");
        door.transform.SetParent(prefabs.transform, false);
        var effect = new GameObject("vfx_place_cloth");
        effect.transform.SetParent(prefabs.transform, false);
        door.AddComponent<ZNetView>();
        door.AddComponent<Piece>().m_placeEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } } };

        var scene = new GameObject("_ZNetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.Add(door);
        scene.SetActive(true);
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
    }
}
