// Stand-in for the game's floating damage numbers (no game code; written from what the example shows): each number the game shows is kept as data
using System.Collections.Generic;
using System.Linq;

public partial class DamageText
{
    public static readonly List<string> s_shown = new List<string>();

    public static void Show(Character target, HitData hit)
    {
        HitData.DamageTypes d = hit.m_damage;
        var parts = new (string name, float value)[] { ("damage", d.m_damage), ("blunt", d.m_blunt), ("slash", d.m_slash), ("pierce", d.m_pierce), ("chop", d.m_chop), ("pickaxe", d.m_pickaxe),
            ("fire", d.m_fire), ("frost", d.m_frost), ("lightning", d.m_lightning), ("poison", d.m_poison), ("spirit", d.m_spirit) };
        s_shown.Add($"{Localization.instance.Localize(target.m_name)} -{hit.GetTotalDamage():0.#} (" +
                    string.Join(", ", parts.Where(p => p.value > 0f).Select(p => $"{p.name} {p.value:0.#}")) + ")");
    }
}
