/*
 * Runs each blade case in a fixed table through the donor sword's effects and writes a report of
 * how many particle systems each case produced. Run is a coroutine that first waits one second,
 * then takes the THSwordSlayer prefab from ObjectDB. For each case it builds a throwaway rig whose
 * child holds a Blade mesh with the case's scale and rotation, gives a clone of the donor item
 * enchant data, and calls SeidrEquipVfx.Attach. It counts the systems under the child, adds a
 * report line, destroys the rig and waits one frame. After the last case it writes the report and
 * the highest count to a UTF-8 text file.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Прогон донорских эффектов по заведомо нестандартным моделям: клинки от сотых долей
    /// единицы до сотен тысяч единиц, ужатые, растянутые и повёрнутые.
    /// Для каждого случая в отчёт пишется число систем частиц и мировой размер клинка.
    /// </summary>
    internal static class DevVfxStress
    {
        /// <summary>
        /// Report folder under the BepInEx root. DevXpAudit builds the same path, so both reports
        /// land side by side.
        /// </summary>
        private static string OutDir => Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");

        /// <summary>
        /// Name labels the report line, Length is the blade mesh length along Z in mesh units, and
        /// Scale and Euler become the attach node's local scale and rotation.
        /// </summary>
        private readonly struct Case
        {
            public readonly string Name;
            public readonly float Length;
            public readonly Vector3 Scale;
            public readonly Vector3 Euler;
            public Case(string name, float length, Vector3 scale, Vector3 euler)
            {
                Name = name;
                Length = length;
                Scale = scale;
                Euler = euler;
            }
        }

        /// <summary>
        /// Most cases pair a mesh length with a scale that brings the world length near 2 units:
        /// 1700 × 0.001 = 1.7, 170000 × 0.00001 = 1.7, 20 × 0.1 = 2, 0.02 × 100 = 2, 3.7 × 0.45 ≈
        /// 1.665. The unscaled 1700-unit case stays 1700 long.
        /// </summary>
        private static readonly Case[] Cases =
        {
            new Case("ваниль 2 ед.", 2f, Vector3.one, Vector3.zero),
            new Case("мод 1700 ед. ужат", 1700f, Vector3.one * 0.001f, Vector3.zero),
            new Case("мод 1700 ед. без ужатия", 1700f, Vector3.one, Vector3.zero),
            new Case("мод 20 ед. растянут", 20f, Vector3.one * 0.1f, Vector3.zero),
            new Case("миллиметры 1700, неоднородный", 1700f, new Vector3(0.002f, 0.0005f, 0.001f), Vector3.zero),
            new Case("миллиметры 1700, поворот 90", 1700f, Vector3.one * 0.001f, new Vector3(90f, 0f, 0f)),
            new Case("гигант 170000 ед.", 170000f, Vector3.one * 0.00001f, Vector3.zero),
            new Case("крошка 0.02 ед.", 0.02f, Vector3.one * 100f, Vector3.zero),
            new Case("неединичный 3.7 ед.", 3.7f, Vector3.one * 0.45f, new Vector3(0f, 37f, 0f)),
        };

        public static IEnumerator Run()
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the delay still ends if game time
            // is paused or slowed.
            yield return new WaitForSecondsRealtime(1f);

            ObjectDB db = ObjectDB.instance;
            // If ObjectDB, the prefab or its ItemDrop is missing, Run logs a warning and stops
            // without writing a report.
            GameObject donor = db != null ? db.GetItemPrefab("THSwordSlayer") : null;
            ItemDrop donorDrop = donor != null ? donor.GetComponent<ItemDrop>() : null;
            if (donorDrop == null)
            {
                Plugin.Log.LogWarning("[Stress] нет донора THSwordSlayer");
                yield break;
            }

            StringBuilder log = new StringBuilder();
            log.AppendLine("# Стресс-тест донорских эффектов на нестандартных моделях");
            log.AppendLine("# донор: THSwordSlayer (Bleeding/Greatsword)");
            // worst starts at 0, so a case that logs -1 (no effect node) or 0 never becomes the
            // maximum, and worstName stays "-" if no case exceeds 0.
            int worst = 0;
            string worstName = "-";

            for (int i = 0; i < Cases.Length; i++)
            {
                Case c = Cases[i];

                // Стенд: пустой узел, клинок — дочерний attach.
                GameObject rig = new GameObject("SeidrStress");
                rig.transform.position = new Vector3(0f, 400f, 0f);
                GameObject attach = new GameObject("attach");
                // worldPositionStays = false puts attach at the rig's origin, so only the case's
                // local scale and rotation shape it.
                attach.transform.SetParent(rig.transform, false);
                attach.transform.localScale = c.Scale;
                attach.transform.localRotation = Quaternion.Euler(c.Euler);

                MeshFilter mf = attach.AddComponent<MeshFilter>();
                mf.sharedMesh = Blade(c.Length);
                MeshRenderer mr = attach.AddComponent<MeshRenderer>();
                // If the shader is not found, the renderer gets no material, and both cleanup
                // paths check sharedMaterial for null before destroying it.
                Shader sh = Shader.Find("Unlit/Color");
                if (sh != null)
                {
                    mr.sharedMaterial = new Material(sh);
                }

                // The enchant data goes onto this clone, and its drop prefab is set to the donor
                // sword.
                ItemDrop.ItemData copy = donorDrop.m_itemData.Clone();
                copy.m_dropPrefab = donor;
                // Level 20 with one bloodlust affix in slot 0 is saved into the clone before it is
                // passed to Attach.
                SeidrData data = new SeidrData { Level = 20 };
                data.Slots[0] = new Affix("bloodlust", 5, 20f);
                data.Save(copy);

                // -1 stays in the report when no SeidrDonorVfx node is found under attach.
                int systems = -1;
                // The blade runs along Z, so its world length takes the Z scale. For example,
                // 1700 × 0.001 = 1.7.
                float len = c.Length * Mathf.Abs(c.Scale.z);
                try
                {
                    SeidrEquipVfx.Attach(rig, copy, -1f);
                }
                catch (System.Exception e)
                {
                    // On an exception the case reports the message, frees its mesh, material and
                    // rig, and moves on at once without yielding and without touching worst.
                    log.AppendLine(c.Name + ": ошибка " + e.Message);
                    Object.Destroy(mf.sharedMesh);
                    if (mr.sharedMaterial != null) Object.Destroy(mr.sharedMaterial);
                    Object.Destroy(rig);
                    continue;
                }

                // The count only finds effects that Attach placed on the child named "attach" as a
                // node named SeidrDonorVfx.
                Transform vfx = rig.transform.Find("attach/SeidrDonorVfx");
                if (vfx != null)
                {
                    // Passing true also counts systems on inactive children.
                    systems = vfx.GetComponentsInChildren<ParticleSystem>(true).Length;
                }

                if (systems > worst)
                {
                    worst = systems;
                    worstName = c.Name;
                }
                // Only the X and Y rotation angles are printed. The world length uses the len
                // computed above.
                log.AppendLine(c.Name + ": "
                    + "систем=" + systems + ", "
                    + "масштаб=(" + c.Scale.x.ToString("0.####") + ", " + c.Scale.y.ToString("0.####") + ", " + c.Scale.z.ToString("0.####") + "), "
                    + "мир≈" + len.ToString("0.###") + " м, поворот="
                    + c.Euler.x.ToString("0.#") + "/" + c.Euler.y.ToString("0.#"));

                // Destroy takes effect at the end of the frame. Yielding lets this rig, its mesh and
                // its material go before the next case builds its own.
                Object.Destroy(mf.sharedMesh);
                if (mr.sharedMaterial != null) Object.Destroy(mr.sharedMaterial);
                Object.Destroy(rig);
                yield return null;
            }

            log.AppendLine();
            log.AppendLine("# максимум систем: " + worst + " (" + worstName + ")");

            // CreateDirectory does nothing if the folder exists, and WriteAllText replaces any
            // report from an earlier run.
            Directory.CreateDirectory(OutDir);
            string path = Path.Combine(OutDir, "vfx-stress.txt");
            File.WriteAllText(path, log.ToString(), new UTF8Encoding(false));
            Plugin.Log.LogInfo("[Stress] готово: " + path + " (максимум " + worst + " у " + worstName + ")");
        }

        /// <summary>
        /// Тонкий брусок вдоль Z длиной lengthUnits — заготовка клинка для стенда.
        /// </summary>
        private static Mesh Blade(float lengthUnits)
        {
            // Width and thickness are 2% and 0.4% of the length, with floors. For length 2: halfW
            // = 0.04, halfT = 0.008. For length 0.02: 0.0004 rises to 0.001 and 0.00008 rises to
            // 0.0001.
            float halfW = Mathf.Max(0.001f, lengthUnits * 0.02f);
            float halfT = Mathf.Max(0.0001f, lengthUnits * 0.004f);
            float len = lengthUnits;
            Mesh mesh = new Mesh();
            // The box runs from z = 0 to z = len, so the blade extends forward from the attach
            // origin.
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(-halfW, 0f, 0f), new Vector3(halfW, 0f, 0f),
                new Vector3(halfW, 0f, len), new Vector3(-halfW, 0f, len),
                new Vector3(-halfW, halfT, 0f), new Vector3(halfW, halfT, 0f),
                new Vector3(halfW, halfT, len), new Vector3(-halfW, halfT, len),
            });
            // Eight vertices make four quads of two triangles: bottom, top and the end caps at z =
            // 0 and z = len.
            mesh.SetTriangles(new[]
            {
                0, 1, 2, 0, 2, 3,   // низ
                4, 6, 5, 4, 7, 6,   // верх
                0, 4, 5, 0, 5, 1,
                3, 2, 6, 3, 6, 7,
            }, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
