/*
 * Removes loose item drops, fixes the time of day and weather, and drops scrolls of tiers E, C and
 * blessed S plus a stack of dust in a row in front of the local player. It then renders three
 * offscreen camera shots of them into PNG files under the SeidrShots folder. Run is a coroutine,
 * and its two waits come before the items are dropped and before any capture.
 */
using System.Collections;
using System.IO;
using UnityEngine;

namespace SeidrEnchanting;

internal static class DevLootShot
{
    private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");

    public static IEnumerator Run()
    {
        Directory.CreateDirectory(OutDir);
        var player = Player.m_localPlayer;
        if (player == null) { Plugin.Log.LogWarning("[Loot] нет игрока"); yield break; }
        if (ForgePanel.Instance != null) ForgePanel.Instance.Close();

        // Drops inside a container are kept. Every other ItemDrop in the scene is destroyed, so
        // only the new items are in frame.
        foreach (var drop in Object.FindObjectsOfType<ItemDrop>())
        {
            if (drop != null && drop.GetComponentInParent<Container>() == null) Object.Destroy(drop.gameObject);
        }
        yield return new WaitForSecondsRealtime(0.5f);

        if (EnvMan.instance != null)
        {
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            EnvMan.instance.SetForceEnvironment("Clear");
        }

        // Items sit 4 units in front of the player, spaced 1 unit apart from -1.5 to +1.5 along
        // the player's right vector. The dust takes the +1.5 spot.
        Vector3 origin = player.transform.position + player.transform.forward * 4f;
        Vector3 dustPos = origin + player.transform.right * 1.5f;
        Drop(origin + player.transform.right * -1.5f, ScrollTier.E, false);
        Drop(origin + player.transform.right * -0.5f, ScrollTier.C, false);
        Drop(origin + player.transform.right * 0.5f, ScrollTier.S, true);
        DropDust(dustPos);
        Plugin.Log.LogInfo("[Loot] предметы выброшены, ждём лучи");
        yield return new WaitForSecondsRealtime(2.5f);

        Vector3 center = origin + Vector3.up * 0.9f;
        // The cameras are placed on the player's side of the row and look back toward it.
        Vector3 back = -player.transform.forward;
        Shoot("loot-beam-wide", center, back, 7.5f, 1.9f, 45f);
        Shoot("loot-beam-close", center, back, 4.2f, 1.15f, 40f);
        Shoot("loot-beam-dust", dustPos + Vector3.up * 0.55f, back, 2.8f, 1.1f, 38f);
        Plugin.Log.LogInfo($"[Loot] готово: {OutDir}");
    }

    private static void Drop(Vector3 position, ScrollTier tier, bool blessed)
    {
        var item = ItemFactory.MakeScroll(new ScrollInfo(tier, blessed));
        if (item == null) { Plugin.Log.LogWarning($"[Loot] нет свитка {tier}"); return; }
        ItemDrop.DropItem(item, 1, position + Vector3.up * 0.4f, Quaternion.identity);
    }

    private static void DropDust(Vector3 position)
    {
        var item = ItemFactory.MakeDust();
        if (item == null) { Plugin.Log.LogWarning("[Loot] нет пыли"); return; }
        item.m_stack = 3;
        ItemDrop.DropItem(item, 3, position + Vector3.up * 0.4f, Quaternion.identity);
    }

    private static void Shoot(string name, Vector3 center, Vector3 back, float distance, float height, float fov)
    {
        var go = new GameObject("SeidrLootCam");
        var cam = go.AddComponent<Camera>();
        cam.clearFlags = CameraClearFlags.Skybox;
        cam.fieldOfView = fov;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 5000f;
        cam.enabled = false;
        // Example: distance 7.5 and height 1.9 place the wide camera 7.5 units from center along
        // back and 1.9 above that point. LookAt then aims it at center.
        go.transform.position = center + back * distance + Vector3.up * height;
        go.transform.LookAt(center);

        // The camera stays disabled and is rendered once by hand into a temporary 1600x900 target.
        // RenderTexture.active is switched so that ReadPixels copies from that target, then
        // restored to the previous value.
        var rt = RenderTexture.GetTemporary(1600, 900, 24, RenderTextureFormat.ARGB32);
        var prev = RenderTexture.active;
        cam.targetTexture = rt;
        cam.Render();
        RenderTexture.active = rt;
        var tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
        tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
        tex.Apply();
        RenderTexture.active = prev;
        cam.targetTexture = null;
        var path = Path.Combine(OutDir, name + ".png");
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Plugin.Log.LogInfo($"[Loot] {name} -> {path}");
        Object.Destroy(tex);
        RenderTexture.ReleaseTemporary(rt);
        Object.Destroy(go);
    }
}
