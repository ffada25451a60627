/*
 * Waits up to 120 real seconds for the network scene to load, then collects every particle system
 * under each registered scene prefab, inactive ones included. Each system becomes one text line of
 * its settings, and the lines are grouped by prefab and sorted by prefab name. Prefabs whose name
 * contains a donor keyword are printed in the first section and again in the full list. A header
 * gives the number of prefabs scanned, the number with particles and the total number of systems.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>One-shot dump of the resolved particle data of all scene prefabs,
/// with donor families listed separately. Only output: BepInEx/SeidrShots/vfx-dump.txt</summary>
internal static class DevVfxDump
{
    private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");

    public static IEnumerator Run()
    {
        float deadline = Time.realtimeSinceStartup + 120f;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (ZNetScene.instance != null) break;
            yield return new WaitForSecondsRealtime(0.5f);
        }
        // The scene is checked again after the loop, so a load that never happens logs a warning
        // and ends without writing a file.
        if (ZNetScene.instance == null)
        {
            Plugin.Log.LogWarning("[Dump] ZNetScene не загрузился");
            yield break;
        }
        yield return new WaitForSecondsRealtime(3f);

        var prefabs = ZNetScene.instance.m_prefabs;
        var map = new List<KeyValuePair<string, List<string>>>();
        int totalPs = 0;
        int prefabsWithPs = 0;
        int prefabsChecked = 0;

        for (int i = 0; i < prefabs.Count; i++)
        {
            var prefab = prefabs[i];
            if (prefab == null) continue;
            // Every non-null prefab is counted here, including those with no particle systems,
            // which are skipped on the next lines.
            prefabsChecked++;

            var systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            if (systems.Length == 0) continue;
            prefabsWithPs++;
            totalPs += systems.Length;

            var list = new List<string>();
            for (int s = 0; s < systems.Length; s++)
                list.Add(Describe(systems[s], prefab.name));
            map.Add(new KeyValuePair<string, List<string>>(prefab.name, list));
        }

        // The sort is an ordinal, case-insensitive comparison of prefab names, and both output
        // sections follow this order.
        map.Sort(delegate(KeyValuePair<string, List<string>> a, KeyValuePair<string, List<string>> b)
        { return string.Compare(a.Key, b.Key, System.StringComparison.OrdinalIgnoreCase); });

        var sb = new StringBuilder();
        sb.AppendLine("# VFX dump");
        sb.AppendLine("# префабов просмотрено: " + prefabsChecked);
        sb.AppendLine("# с частицами: " + prefabsWithPs);
        sb.AppendLine("# систем частиц: " + totalPs);
        sb.AppendLine("# формат: префаб | эмиттер | shape | диаметр формы | скорость | жизнь | размер | нормаль");
        sb.AppendLine();
        var donors = new List<string> { "Dyrnwyn", "Frostfire", "Storming", "Primal", "Bleeding" };
        sb.AppendLine("== Семейства доноров ==");
        for (int i = 0; i < map.Count; i++)
        {
            if (!NameMatches(map[i].Key, donors)) continue;
            sb.AppendLine("-- " + map[i].Key);
            for (int j = 0; j < map[i].Value.Count; j++) sb.AppendLine(map[i].Value[j]);
        }
        sb.AppendLine();
        sb.AppendLine("== Все префабы с частицами ==");
        for (int i = 0; i < map.Count; i++)
        {
            sb.AppendLine("-- " + map[i].Key);
            for (int j = 0; j < map[i].Value.Count; j++) sb.AppendLine(map[i].Value[j]);
        }
        Directory.CreateDirectory(OutDir);
        var path = Path.Combine(OutDir, "vfx-dump.txt");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        Plugin.Log.LogInfo($"[Dump] готово: {path} (префабов {prefabsChecked}, с частицами {prefabsWithPs}, систем {totalPs})");
    }

    /// <summary>
    /// Case-insensitive substring test: returns true as soon as any needle appears anywhere in the
    /// name, and false if none do.
    /// </summary>
    private static bool NameMatches(string name, List<string> needles)
    {
        for (int i = 0; i < needles.Count; i++)
            if (name.IndexOf(needles[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    private static string Describe(ParticleSystem ps, string prefabName)
    {
        var shape = ps.shape;
        var main = ps.main;
        var emission = ps.emission;
        // The diameter is twice the shape radius times the largest scale axis. For example, radius
        // 0.5 with scale (1, 2, 1) gives d = 2.00.
        float d = shape.radius * 2f *
            Mathf.Max(shape.scale.x, Mathf.Max(shape.scale.y, shape.scale.z));
        // Speed, lifetime and size are reduced to single numbers through Mean. Speed and size are
        // then multiplied by the main module's matching multipliers, while lifetime is not.
        float speed = Mean(main.startSpeed) * main.startSpeedMultiplier;
        float life = Mean(main.startLifetime);
        float size = Mean(main.startSize) * main.startSizeMultiplier;
        // A mesh name is reported only for MeshRenderer shapes with a renderer assigned, and "-"
        // otherwise.
        string mesh = shape.shapeType == ParticleSystemShapeType.MeshRenderer && shape.meshRenderer != null
            ? shape.meshRenderer.name : "-";
        var rend = ps.GetComponent<ParticleSystemRenderer>();
        var vel = ps.velocityOverLifetime;
        var noiseModule = ps.noise;
        var sheet = ps.textureSheetAnimation;
        // A disabled module prints as "name=-", so every line keeps the same field order. Radial
        // velocity is shown only in constant mode and as 0 otherwise.
        string velText = vel.enabled
            ? $"vel(x={Mean(vel.x):F2},y={Mean(vel.y):F2},z={Mean(vel.z):F2},r={(vel.radial.mode == ParticleSystemCurveMode.Constant ? vel.radial.constant : 0f):F2},space={vel.space})"
            : "vel=-";
        string rendText = rend != null ? $"rend={rend.renderMode}/{rend.alignment}/max={main.maxParticles}" : "rend=-";
        string noiseText = noiseModule.enabled ? $"noise={noiseModule.strength.constant:F2}/{noiseModule.frequency:F2}" : "noise=-";
        string sheetText = sheet.enabled ? $"sheet={sheet.animation}/{sheet.numTilesX}x{sheet.numTilesY}" : "sheet=-";
        var trail = ps.trails;
        string trailText = trail.enabled
            ? $"trail={trail.ratio:F2}/{trail.lifetime:F2}min{trail.minVertexDistance:F2}/{trail.dieWithParticles}"
            : "trail=-";
        var componentNames = new StringBuilder();
        // Lists every component on the particle system's object by type name, comma-separated,
        // skipping null entries.
        var components = ps.GetComponents<Component>();
        for (int i = 0; i < components.Length; i++)
        {
            if (components[i] == null) continue;
            if (componentNames.Length > 0) componentNames.Append(',');
            componentNames.Append(components[i].GetType().Name);
        }
        // Only direct children are listed, by name, or "-" when there are none.
        string children = "-";
        if (ps.transform.childCount > 0)
        {
            var childNames = new StringBuilder();
            for (int i = 0; i < ps.transform.childCount; i++)
            {
                var child = ps.transform.GetChild(i);
                if (childNames.Length > 0) childNames.Append(',');
                childNames.Append(child.name);
            }
            children = childNames.ToString();
        }
        string material = rend != null && rend.sharedMaterial != null ? rend.sharedMaterial.name : "-";
        // rot is the mean start rotation converted from radians to degrees, and n is the particle
        // count at the moment of the dump.
        return $"{prefabName} | {ps.gameObject.name} | {shape.shapeType} | d={d:F2} | v={speed:F2} | t={life:F2} | s={size:F3} | n={ps.particleCount} | rate={emission.rateOverTimeMultiplier:F1} | sim={main.simulationSpace} | mesh={mesh} | rot={Mean(main.startRotation) * Mathf.Rad2Deg:F0} | {rendText} | {velText} | {noiseText} | {sheetText} | {trailText} | mat={material} | comp={componentNames} | kids={children}";
    }

    /// <summary>
    /// Constant mode returns the value, and TwoConstants returns the midpoint (2 and 6 give 4).
    /// Both curve modes return curveMultiplier, which is the curve's scale rather than an average
    /// over time.
    /// </summary>
    private static float Mean(ParticleSystem.MinMaxCurve curve)
    {
        switch (curve.mode)
        {
            case ParticleSystemCurveMode.Constant: return curve.constant;
            case ParticleSystemCurveMode.TwoConstants:
                return (curve.constantMin + curve.constantMax) / 2f;
            default: return curve.curveMultiplier;
        }
    }
}
