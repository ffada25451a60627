/*
 * Renders a fixed list of enchanted weapon handles one at a time into square PNG files, then
 * equips real enchanted items on the local player. Run is a coroutine. For each case it calls
 * Build, which clones the prefab's "attach" mesh under a new root, adds the in-game equip VFX and
 * turns the mesh to fit the frame. After a real-time wait, Shoot frames the mesh bounds with a
 * temporary camera and lights, writes the file and the root is destroyed. Afterwards, if a local
 * player exists, it forces clear noon, empties the inventory, builds items with MakeEnchanted,
 * adds them through EnsureAdd and equips them.
 */
using System.Collections;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace SeidrEnchanting;
/// <summary>
/// Пошаговые кадры визуала зачарованного оружия: каждая рукоять снимается отдельно в PNG,
/// затем игроку выдаются настоящие зачарованные предметы в руку и на спину.
/// Кадры пишутся в папку SeidrShots.
/// </summary>
internal static class DevVfxShot
{
    /// <summary>
    /// Run creates this folder before any shot, and Shoot writes Name.png into it, so a later run
    /// overwrites files with the same names.
    /// </summary>
    private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");
    /// <summary>
    /// Used for both the render texture and the readback texture, so the ReadPixels rectangle
    /// always matches the rendered image.
    /// </summary>
    private const int Size = 640;

    /// <summary>
    /// Name is the file name and log tag, Prefab is looked up in ObjectDB, and Affix is the id
    /// stored in enchantment slot 0.
    /// </summary>
    private readonly struct Case
    {
        public readonly string Name, Prefab, Affix;
        public Case(string name, string prefab, string affix) { Name = name; Prefab = prefab; Affix = affix; }
    }

    /// <summary>
    /// Shots are taken in this order. Entries may share a prefab or affix, but a repeated Name
    /// would overwrite the earlier PNG.
    /// </summary>
    private static readonly Case[] Cases =
    {
        new Case("fire_axe",   "AxeBronze",  "hellfire_burn"),
        new Case("frost_axe",  "AxeBronze",  "frostbite_strike"),
        new Case("lightning_axe", "AxeBronze", "thors_voice"),
        new Case("nature_sword", "SwordBronze", "rooting_strike"),
        new Case("blood_sword", "SwordBronze", "bloodlust"),
        new Case("fire_sword", "SwordBronze", "hellfire_burn"),
        new Case("rune_axe",   "AxeBronze",  "hunters_mark"),
    };

    public static IEnumerator Run()
    {
        Directory.CreateDirectory(OutDir);
        Plugin.Log.LogInfo("[Shot] папка: " + OutDir);
        for (int i = 0; i < Cases.Length; i++)
        {
            var c = Cases[i];
            GameObject root = null;
            // Only Build sits inside the try, because C# does not allow yield return inside a try
            // that has a catch. A throwing case is logged and then skipped through the null check
            // below, and the coroutine carries on.
            try { root = Build(c); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[Shot] {c.Name}: {e}"); }
            if (root == null) { Plugin.Log.LogWarning("[Shot] " + c.Name + ": пропущено"); continue; }
            // Real-time wait, so a paused or scaled game clock does not stall the particle effects
            // before the shot.
            yield return new WaitForSecondsRealtime(2.5f);
            Shoot(c.Name, root);
            // Destroy is deferred, and the yield lets the old root disappear before the next case
            // is built at the same position, so two weapons never share a frame.
            Object.Destroy(root);
            yield return null;
            root = null;
        }
        Plugin.Log.LogInfo("[Shot] готово");

        // показываем настоящие предметы в руке и на спине, прямо в игре
        if (Player.m_localPlayer != null)
        {
            if (ForgePanel.Instance != null) ForgePanel.Instance.Close();
            // статичный полдень с ясной погодой
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                EnvMan.instance.SetForceEnvironment("Clear");
            }
            // освободить инвентарь целиком
            Player.m_localPlayer.GetInventory().RemoveAll();

            // The battleaxe is equipped first and the axe second. The block below then records the
            // battleaxe as the hidden right item and shows it on the back.
            var two = MakeEnchanted("Battleaxe", 10, "frostbite_strike");
            if (two != null && EnsureAdd(two))
            {
                Player.m_localPlayer.EquipItem(two, true);
                Plugin.Log.LogInfo($"[Shot] за спиной: {two.m_shared.m_name}, двуручное={two.m_shared.m_itemType}");
            }
            var one = MakeEnchanted("AxeBronze", 12, "hellfire_burn");
            if (one != null && EnsureAdd(one))
            {
                Player.m_localPlayer.EquipItem(one, true);
                Plugin.Log.LogInfo($"[Shot] в руках: {one.m_shared.m_name}, в слоте={Player.m_localPlayer.GetInventory().ContainsItem(one)}");
            }
            // Depends only on both items having been created, not on whether EnsureAdd placed
            // them.
            if (two != null && one != null)
            {
                // Reaches a private Humanoid field through Harmony reflection. If the field is not
                // found, helper is null and the assignment is skipped.
                var helper = HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
                helper?.SetValue(Player.m_localPlayer, two);
                // а визуал за спиной не ждёт следующего обновления: приклеиваем сразу
                var vis = Player.m_localPlayer.GetComponent<VisEquipment>();
                if (vis != null && two.m_dropPrefab != null)
                {
                    // The back visual is keyed by the stable hash of the drop prefab's name, which
                    // MakeEnchanted set. The quality is the fixed 3 from there.
                    int hash = StringExtensionMethods.GetStableHashCode(two.m_dropPrefab.name);
                    vis.SetRightBackItem(hash, two.m_quality);
                }
            }
            LogEquipState();
        }
        yield return new WaitForSecondsRealtime(1.5f);
        Plugin.Log.LogInfo("[Shot] кадр в игре готов");
    }

    /// <summary>
    /// Reads the hidden hand items and the back item instances through reflection and logs "null"
    /// for anything missing. vfx is true only when the right back instance has a child at
    /// attach/SeidrDonorVfx.
    /// </summary>
    private static void LogEquipState()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        var fr = HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        var fl = HarmonyLib.AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
        var h1 = fr?.GetValue(p) as ItemDrop.ItemData;
        var h0 = fl?.GetValue(p) as ItemDrop.ItemData;
        Plugin.Log.LogInfo($"[Shot] скрыто: right={h1?.m_shared.m_name ?? "null"}, left={h0?.m_shared.m_name ?? "null"}");
        var vis = p.GetComponent<VisEquipment>();
        if (vis != null)
        {
            var fRb = HarmonyLib.AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
            var fLb = HarmonyLib.AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
            var rb = fRb?.GetValue(vis) as GameObject;
            var lb = fLb?.GetValue(vis) as GameObject;
            bool fx = rb != null && rb.transform.Find("attach/SeidrDonorVfx") != null;
            Plugin.Log.LogInfo($"[Shot] на спине: right={(rb != null ? rb.name : "null")}, left={(lb != null ? lb.name : "null")}, vfx={fx}");
        }
    }

    /// <summary>
    /// Гарантированно положить предмет в инвентарь: при полном инвентаре
    /// освобождается первый слот и добавление повторяется.
    /// Возвращает false, если предмет положить не удалось.
    /// </summary>
    private static bool EnsureAdd(ItemDrop.ItemData item)
    {
        var p = Player.m_localPlayer;
        if (p == null || item == null) return false;
        var inv = p.GetInventory();
        if (inv == null) return false;
        // If the first add fails, the item first in GetAllItems order is removed, whatever it is.
        if (!inv.AddItem(item))
        {
            var all = inv.GetAllItems();
            if (all.Count > 0) { inv.RemoveItem(all[0]); Plugin.Log.LogInfo("[Shot] инвентарь полон, освобождён слот"); }
        }
        // ContainsItem skips a second add when the first succeeded. Example: with a full inventory
        // the first add fails, all[0] is removed, and this retry succeeds and returns true. With
        // nothing removable and a failed add, it warns and returns false.
        if (!inv.ContainsItem(item) && !inv.AddItem(item))
        {
            Plugin.Log.LogWarning("[Shot] не удалось положить " + item.m_shared.m_name);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null when ObjectDB is absent or the prefab has no ItemDrop. Otherwise it clones the
    /// prefab's item data, sets quality 3, stack 1 and full durability, and saves a SeidrData with
    /// the given level and one affix in slot 0.
    /// </summary>
    private static ItemDrop.ItemData? MakeEnchanted(string prefabName, int level, string affix)
    {
        var db = ObjectDB.instance;
        var prefab = db != null ? db.GetItemPrefab(prefabName) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) { Plugin.Log.LogWarning("[Shot] нет префаба " + prefabName); return null; }
        var data = drop.m_itemData.Clone();
        // Needed later by Run, which hashes this prefab's name for the back item.
        data.m_dropPrefab = prefab;
        data.m_quality = 3;
        // полная прочность из префаба
        data.m_durability = data.m_shared.m_maxDurability;
        data.m_stack = 1;
        var seidr = new SeidrData { Level = level };
        seidr.Slots[0] = new Affix(affix, 4, 20f);
        seidr.Save(data);
        return data;
    }

    /// <summary>
    /// Рукоять = меш "attach" префаба, на которую навешивается тот же визуал,
    /// что и в игре (<see cref="SeidrEquipVfx.Attach"/>).
    /// </summary>
    private static GameObject? Build(Case c)
    {
        var db = ObjectDB.instance;
        var prefab = db != null ? db.GetItemPrefab(c.Prefab) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        var attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (drop == null || attach == null) { Plugin.Log.LogWarning("[Shot] нет префаба " + c.Prefab); return null; }

        // This cloned item is never given to the player. It only carries the enchantment data, at
        // level 20, that SeidrEquipVfx.Attach reads.
        var item = drop.m_itemData.Clone();
        var seidr = new SeidrData { Level = 20 };
        seidr.Slots[0] = new Affix(c.Affix, 4, 20f);
        seidr.Save(item);

        var root = new GameObject("SeidrShot_" + c.Name);
        root.transform.position = new Vector3(0f, 300f, 0f);
        var mesh = Object.Instantiate(attach.gameObject, root.transform, false);
        mesh.name = "attach";
        mesh.SetActive(true);

        SeidrEquipVfx.Attach(root, item, -1f);
        // Success is judged only by the component appearing on the root. Without it, the root is
        // destroyed here and Run logs the case as skipped.
        if (root.GetComponent<SeidrEquipVfx>() == null)
        {
            Plugin.Log.LogWarning("[Shot] " + c.Name + ": VFX не построен");
            Object.Destroy(root);
            return null;
        }

        // делаем меш горизонтальным по окну кадра
        var b0 = LocalMeshBounds(root.transform);
        // Bounds are measured before any rotation. Example: size (0.1, 0.4, 1.2) gives z 1.2 > 0.4
        // × 1.25 = 0.5, so the mesh turns 90° about X. If x is the long axis, it turns about Z
        // instead. A mesh already longest along y keeps its rotation.
        if (b0.size.z > b0.size.y * 1.25f) mesh.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        else if (b0.size.x > b0.size.y * 1.25f) mesh.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        return root;
    }

    /// <summary>Границы мешей в локальных координатах корня.</summary>
    private static Bounds LocalMeshBounds(Transform root)
    {
        // Includes inactive children and ignores every renderer that is not a MeshRenderer. With
        // none found, a 0.5 cube at the root stands in.
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        bool any = false;
        Bounds w = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var r in renderers)
        {
            if (r is not MeshRenderer) continue;
            var wb = r.bounds;
            if (!any) { w = wb; any = true; }
            else w.Encapsulate(wb);
        }
        if (!any) w = new Bounds(root.position, Vector3.one * 0.5f);
        // Build makes the root unrotated and unscaled, so this conversion only shifts the center
        // by the root's position. Abs keeps extents positive if a transform flips an axis.
        var c = root.InverseTransformPoint(w.center);
        var e = root.InverseTransformVector(w.extents);
        e = new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z));
        return new Bounds(c, e * 2f);
    }

    private static void Shoot(string name, GameObject root)
    {
        var bounds = WorldMeshBounds(root);
        Vector3 focus = bounds.center;
        // The radius is the half-diagonal of the mesh bounds, at least 0.3. Example: extents (0.1,
        // 0.6, 0.1) give a radius of about 0.616, which puts the camera about 2.65 away.
        float radius = Mathf.Max(bounds.extents.magnitude, 0.3f);

        var camGo = new GameObject("SeidrShotCam");
        var cam = camGo.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.06f, 0.07f, 0.09f, 1f);
        // обычная перспектива под крупные предметы, чтобы меш занимал рамку
        cam.fieldOfView = 32f;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 5000f;
        // A disabled camera draws only on the explicit Render call below, not every frame.
        cam.enabled = false;

        // 4.3 = перспектива 32° + воздух
        var dir = new Vector3(0.42f, 0.18f, -1f).normalized;
        camGo.transform.position = focus - dir * (radius * 4.3f);
        camGo.transform.LookAt(focus, Vector3.up);

        // одна ключ по руке, вторая подсветка с тыла, третья заливка на тень
        NewLight(camGo.transform, new Color(1f, 0.94f, 0.84f), 1.5f, Quaternion.Euler(35f, 150f, 0f));
        NewLight(camGo.transform, new Color(0.55f, 0.68f, 1.0f), 0.8f, Quaternion.Euler(-15f, -55f, 0f));
        NewLight(camGo.transform, new Color(0.8f, 0.9f, 1.0f), 0.9f, Quaternion.Euler(10f, 20f, 0f));

        var rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
        // ReadPixels copies from RenderTexture.active, so the target is made active only for the
        // readback and the previous one is restored. RGB24 drops alpha.
        var prev = RenderTexture.active;
        cam.targetTexture = rt;
        cam.Render();
        RenderTexture.active = rt;
        var tex = new Texture2D(Size, Size, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
        tex.Apply();
        RenderTexture.active = prev;
        cam.targetTexture = null;

        var path = Path.Combine(OutDir, name + ".png");
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Plugin.Log.LogInfo($"[Shot] {name} -> {path} (size={bounds.size}, dist={radius * 4.3f:F2})");

        // Frees the texture, returns the temporary render texture to Unity's pool and removes the
        // camera with its lights.
        Object.Destroy(tex);
        RenderTexture.ReleaseTemporary(rt);
        Object.Destroy(camGo);
    }

    private static Light NewLight(Transform parent, Color color, float intensity, Quaternion rotation)
    {
        var go = new GameObject("SeidrShotLight");
        go.transform.SetParent(parent, false);
        go.transform.rotation = rotation;
        var l = go.AddComponent<Light>();
        l.type = LightType.Directional;
        l.color = color;
        l.intensity = intensity;
        return l;
    }

    /// <summary>Границы только по мешам, без simulationBounds разлетевшихся частиц.</summary>
    private static Bounds WorldMeshBounds(GameObject root)
    {
        // Works the same way as LocalMeshBounds but stays in world space, with the same 0.5
        // fallback centered on the root.
        var renderers = root.GetComponentsInChildren<Renderer>(true);
        bool any = false;
        Bounds b = new Bounds(root.transform.position, Vector3.one * 0.5f);
        foreach (var r in renderers)
        {
            if (r is not MeshRenderer) continue;
            var wb = r.bounds;
            if (!any) { b = wb; any = true; }
            else b.Encapsulate(wb);
        }
        return b;
    }
}
