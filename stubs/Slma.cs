// SLMA 替身（SLMA、SLMA.UPool、SLMATool）：建派系、建兵种、定价格、对象池、反射读字段。
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DM;
using Landfall.TABS;
using SLMA.UPool;
using UnityEngine;

/// <summary>
/// Adds factions and unit blueprints through ContentDatabase.Instance(), so the database's ready
/// frame must have passed first; MyPool stores inactive, renamed copies by name, a repeated name
/// replacing the earlier copy.
/// </summary>
public static class SLMATool
{
    public static Dictionary<string, object> SLMADic = new Dictionary<string, object>();

    public static Faction CreateFaction(string name, UnitBlueprint[] units, Sprite icon, int id)
    {
        var f = new Faction { Name = name, ID = id, icon = icon, Units = units ?? new UnitBlueprint[0] };
        ContentDatabase.Instance().LandfallContentDatabase.Factions.Add(f);
        return f;
    }

    /// <summary>新兵种：没给底子就用游戏的默认身体，放进派系末尾。</summary>
    public static UnitBlueprint CreateUnit(string name, UnitBlueprint baseUnit, Faction faction, Sprite icon)
    {
        var bp = new UnitBlueprint
        {
            Name = name,
            icon = icon,
            UnitBase = baseUnit != null ? baseUnit.UnitBase : ContentDatabase.Instance().LandfallContentDatabase.DefaultUnitBase,
        };
        if (faction != null) faction.Units = faction.Units.Concat(new[] { bp }).ToArray();
        return bp;
    }

    public static void UnitCost(UnitBlueprint unit, int cost) { unit.cost = cost; }
}

namespace SLMA
{
    public static class s
    {
        /// <summary>按名字读 T 上声明的字段（公开或私有）。</summary>
        public static object GetField<T>(object obj, string field) =>
            typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj);
    }
}

namespace SLMA.UPool
{
    public static class MyPool
    {
        public static readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();

        /// <summary>复制一份不激活的放进池里，按名字记下。</summary>
        public static GameObject AddObject(string name, GameObject origin, bool needsActivation, HideFlags hideFlags, Sprite icon, int id, bool overwrite)
        {
            if (origin == null) return null;
            GameObject copy = Object.Instantiate(origin);
            copy.SetActive(false);
            copy.name = name;
            copy.hideFlags = hideFlags;
            Objects[name] = copy;
            return copy;
        }
    }
}
