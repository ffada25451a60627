// Stand-in for the game's world, start menu, environment, camera and equipment visuals (no game code; written from what src/ uses)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    public float m_ringWidth = 1000f;
    public List<Heightmap.Biome> m_rings = new List<Heightmap.Biome>
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    /// <summary>
    /// Ring number is the distance from the origin divided by m_ringWidth. For example, (600, 800)
    /// is 1000 away, which is ring 1, BlackForest. Past 8000 it clamps to DeepNorth. This stub
    /// never gives Ocean and ignores noise, unlike the game, which uses noise as well as distance.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        int ring = (int)(Mathf.Sqrt(wx * wx + wy * wy) / m_ringWidth);
        return m_rings[Mathf.Clamp(ring, 0, m_rings.Count - 1)];
    }
}

public partial class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public float m_dayLength = 1200f;

    private string m_forceEnv = "";

    private void Awake()
    {
        instance = this;
    }

    public void SetForceEnvironment(string env) => m_forceEnv = env;

    public float GetDayFraction()
    {
        // In this stub the day starts at midday (0.5) and counts Time.time since start, unlike the
        // game, whose EnvMan follows the networked world time.
        return m_debugTimeOfDay ? m_debugTime : (0.5f + Time.time / m_dayLength) % 1f;
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float t = instance.GetDayFraction();
        return t < 0.25f || t > 0.75f;
    }
}

public partial class World
{
    public string m_worldName = "";
    public string m_seedName = "";

    public World(string name, string seed)
    {
        m_worldName = name;
        m_seedName = seed;
    }
}

public static partial class CinematicsManager
{
    private static bool s_playing;

    public static bool IsStartedPlaying() => s_playing;
    public static void Stop() => s_playing = false;
}

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_mainMenu;
    public GameObject m_characterSelectScreen;
    public GameObject m_newCharacterPanel;
    public GameObject m_worldSelectScreen;
    public GameObject m_newWorldPanel;
    public TMP_Text m_csNewCharacterName;
    public TMP_Text m_newWorldName;
    public TMP_Text m_newWorldSeed;

    public Action<string, string> m_onStartWorld;

    /// <summary>
    /// Profiles here are plain names in memory, unlike the game, which loads saved player profiles
    /// from disk.
    /// </summary>
    private readonly List<string> m_profiles = new List<string>();
    private int m_profileIndex = -1;
    private List<World> m_worlds = new List<World>();
    private World m_world;

    private void Awake()
    {
        instance = this;
        m_mainMenu = m_mainMenu ?? Panel("MainMenu", true);
        m_characterSelectScreen = m_characterSelectScreen ?? Panel("CharacterSelect", false);
        m_newCharacterPanel = m_newCharacterPanel ?? Panel("NewCharacter", false);
        m_worldSelectScreen = m_worldSelectScreen ?? Panel("WorldSelect", false);
        m_newWorldPanel = m_newWorldPanel ?? Panel("NewWorld", false);
        m_csNewCharacterName = m_csNewCharacterName ?? Field(m_newCharacterPanel, "Name");
        m_newWorldName = m_newWorldName ?? Field(m_newWorldPanel, "Name");
        m_newWorldSeed = m_newWorldSeed ?? Field(m_newWorldPanel, "Seed");
    }

    /// <summary>
    /// Empty in this stub, unlike the game's start screen, which runs its menu handling here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public void OnStartGame()
    {
        m_mainMenu.SetActive(false);
        UpdateCharacterList();
        m_characterSelectScreen.SetActive(m_profiles.Count > 0);
        m_newCharacterPanel.SetActive(m_profiles.Count == 0);
    }

    public void OnNewCharacterDone(bool forceLocal)
    {
        string name = m_csNewCharacterName.text;
        if (string.IsNullOrEmpty(name)) return;
        m_profiles.Add(name);
        SetSelectedProfile(name);
        m_newCharacterPanel.SetActive(false);
        m_characterSelectScreen.SetActive(true);
    }

    public void OnCharacterStart()
    {
        if (m_profileIndex < 0 && m_profiles.Count > 0) m_profileIndex = 0;
        if (m_profileIndex < 0) return;
        m_characterSelectScreen.SetActive(false);
        m_worldSelectScreen.SetActive(true);
    }

    public void OnWorldNew()
    {
        m_newWorldPanel.SetActive(true);
    }

    public void OnNewWorldDone(bool forceLocal)
    {
        if (string.IsNullOrEmpty(m_newWorldName.text)) return;
        m_worlds.Add(new World(m_newWorldName.text, m_newWorldSeed.text));
        SetSelectedWorld(m_worlds.Count - 1, true);
        m_newWorldPanel.SetActive(false);
    }

    public void OnWorldStart()
    {
        if (m_world == null || m_profileIndex < 0) return;
        m_worldSelectScreen.SetActive(false);
        m_onStartWorld?.Invoke(m_profiles[m_profileIndex], m_world.m_worldName);
    }

    private void UpdateCharacterList()
    {
        if (m_profileIndex >= m_profiles.Count) m_profileIndex = m_profiles.Count - 1;
    }

    private void SetSelectedProfile(string name)
    {
        m_profileIndex = m_profiles.FindIndex(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
    }

    private void SetSelectedWorld(int index, bool centerSelection)
    {
        m_world = index >= 0 && index < m_worlds.Count ? m_worlds[index] : null;
    }

    private GameObject Panel(string name, bool active)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.SetActive(active);
        return go;
    }

    private static TMP_Text Field(GameObject panel, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(panel.transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public bool m_mouseCapture = true;

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        if (m_mouseCapture && (InventoryGui.instance == null || !InventoryGui.IsVisible()))
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Visible = false;
        }
        else
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Visible = true;
        }
    }
}

public static partial class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }

    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

public partial class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backRight;
    public Transform m_backLeft;
    public Transform m_helmet;
    public Transform m_body;

    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightBackItemInstance;
    private GameObject m_leftBackItemInstance;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>();
    private List<GameObject> m_legItemInstances = new List<GameObject>();
    private List<GameObject> m_shoulderItemInstances = new List<GameObject>();

    private void Awake()
    {
        m_rightHand = m_rightHand ?? Attach("RightHand", new Vector3(0.3f, 1.1f, 0.2f));
        m_leftHand = m_leftHand ?? Attach("LeftHand", new Vector3(-0.3f, 1.1f, 0.2f));
        m_backRight = m_backRight ?? Attach("BackRight_attach", new Vector3(0.15f, 1.3f, -0.2f));
        m_backLeft = m_backLeft ?? Attach("BackLeft_attach", new Vector3(-0.15f, 1.3f, -0.2f));
        m_helmet = m_helmet ?? Attach("Head", new Vector3(0f, 1.7f, 0f));
        m_body = m_body ?? Attach("Body", new Vector3(0f, 1f, 0f));
    }

    public void SetRightItem(ItemDrop.ItemData item) => Set(ref m_rightItemInstance, item, m_rightHand);
    public void SetLeftItem(ItemDrop.ItemData item) => Set(ref m_leftItemInstance, item, m_leftHand);
    public void SetRightBackItem(ItemDrop.ItemData item) => Set(ref m_rightBackItemInstance, item, m_backRight);
    public void SetLeftBackItem(ItemDrop.ItemData item) => Set(ref m_leftBackItemInstance, item, m_backLeft);
    public void SetHelmetItem(ItemDrop.ItemData item) => Set(ref m_helmetItemInstance, item, m_helmet);
    public void SetChestItem(ItemDrop.ItemData item) => SetList(m_chestItemInstances, item);
    public void SetLegItem(ItemDrop.ItemData item) => SetList(m_legItemInstances, item);
    public void SetShoulderItem(ItemDrop.ItemData item) => SetList(m_shoulderItemInstances, item);

    public void SetRightBackItem(int hash, int quality)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        SetRightBackItem(prefab != null ? new ItemDrop.ItemData { m_dropPrefab = prefab, m_quality = quality } : null);
    }

    private void Set(ref GameObject instance, ItemDrop.ItemData item, Transform joint)
    {
        string name = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (instance != null && name != null && instance.name == name) return;
        if (instance != null) Destroy(instance);
        instance = name != null ? Visual(name, item.m_dropPrefab, joint) : null;
    }

    private void SetList(List<GameObject> instances, ItemDrop.ItemData item)
    {
        string name = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (instances.Count > 0 && name != null && instances[0].name == name) return;
        foreach (GameObject go in instances) Destroy(go);
        instances.Clear();
        if (name != null) instances.Add(Visual(name, item.m_dropPrefab, m_body));
    }

    // The shown item: a copy of the prefab's "attach" model, with what it carries (meshes, effects).
    private static GameObject Visual(string name, GameObject prefab, Transform joint)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(joint, false);
        Transform model = prefab.transform.Find("attach");
        if (model == null) return go;
        GameObject copy = Instantiate(model.gameObject, go.transform, false);
        copy.name = "attach";
        copy.SetActive(true);
        return go;
    }

    private Transform Attach(string name, Vector3 offset)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = offset;
        return go.transform;
    }
}
