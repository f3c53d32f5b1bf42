/*
 * Gives the unit passed to Tick a lasting set of wings, and during battle repeatedly kills the
 * nearest enemy. Tick first makes sure a copy of a wing prefab exists and is parented to the unit.
 * Then, while SeldarixCheats.BattleRunning holds, it strikes at most once per interval: it picks
 * the nearest enemy within Range, deals 1e9 damage and plays a random effect. The prefab lookup is
 * cached in static fields. Destroy removes the wings, and Reset clears only the strike timer.
 */
using System;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrivaTix
{
    /// <summary>
    /// 自己常驻展开死神之翼，战斗中每次攻击秒杀最近敌人。
    /// </summary>
    public static class SeldarixReaper
    {
        /// <summary>
        /// EnsureWings sets this to false when no prefab can be found, after which Tick returns at
        /// once until something sets it back to true.
        /// </summary>
        public static bool Enabled = true;
        public static float AttackInterval = 1f;
        public static float Range = 60f;

        /// <summary>
        /// Time.time before which no strike may happen; 0 lets the first battle tick strike at
        /// once.
        /// </summary>
        private static float nextAttack = 0f;
        private static GameObject wings;
        private static GameObject prefab;
        private static bool tried;

        public static void Tick(Unit me)
        {
            if (!Enabled || me == null || me.data == null) return;
            EnsureWings(me);
            // The wings are ensured before the battle check, so they appear outside battle too.
            // The timer is zeroed while no battle runs, so the first battle frame strikes
            // immediately.
            if (!SeldarixCheats.BattleRunning) { nextAttack = 0f; return; }
            float now = Time.time;
            if (now < nextAttack) return;
            // The timer advances even when no target is found below. With AttackInterval 0 the
            // clamp gives 0.2 s, so at most five strikes per second.
            nextAttack = now + Mathf.Max(0.2f, AttackInterval);

            Unit target = NearestEnemy(me);
            if (target == null) return;
            SeldarixSkills.Damage(target, 1e9f, me);
            // Effect errors are swallowed so they cannot break the per-frame Tick.
            try { SeldarixSkills.RandomEffect(SeldarixCheats.Pos(target) + Vector3.up); } catch { }
        }


        public static void Reset() { nextAttack = 0f; }

        public static void Destroy()
        {
            if (wings == null) return;
            try { SeldarixCheats.ForceAllowDestroy(wings); Object.Destroy(wings); }
            catch { }
            // Cleared even if destroying threw, so the next EnsureWings builds a fresh copy.
            wings = null;
        }

        private static void EnsureWings(Unit me)
        {
            // A destroyed Unity object compares equal to null here, so wings removed by the game
            // are spawned again on the next Tick.
            if (wings != null) return;
            var source = Prefab();
            if (source == null)
            {
                SeldarixPlugin.Log.LogWarning("没找到 Move_ReaperWings，死神之翼跳过");
                Enabled = false;
                return;
            }
            try
            {
                wings = Object.Instantiate(source, me.transform.position, me.transform.rotation);
                wings.name = "SeldarixReaperWings";
                // worldPositionStays true keeps the pose set by Instantiate while making the wings
                // follow the unit.
                wings.transform.SetParent(me.transform, true);
                var comp = wings.GetComponentInChildren<ReaperWings>();
                // Writes the component's field named "unit" by reflection; a missing field is
                // silently ignored.
                if (comp != null) SetField(comp, "unit", me);
                SeldarixCheats.Log("「怨念」展开死神之翼（常驻）");
            }
            catch (Exception ex)
            {
                SeldarixPlugin.Log.LogWarning($"死神之翼展开失败：{ex.Message}");
                wings = null;
            }
        }

        private static Unit NearestEnemy(Unit me)
        {
            var enemies = SeldarixCheats.Enemies();
            if (enemies == null || enemies.Count == 0) return null;
            Vector3 p = SeldarixCheats.Pos(me);
            // Starting at Range squared means only enemies strictly closer than Range qualify,
            // e.g. Range 60 gives 3600. Strict less-than keeps the first of equally near enemies.
            Unit best = null; float bestD2 = Range * Range;
            for (int i = 0; i < enemies.Count; i++)
            {
                Unit e = enemies[i];
                if (e == null || e.data == null || e == me) continue;
                float d2 = (SeldarixCheats.Pos(e) - p).sqrMagnitude;
                if (d2 < bestD2) { bestD2 = d2; best = e; }
            }
            return best;
        }

        // ── 反射工具 ────────────────────────────────────────────
        private static void SetField(object obj, string name, object val)
        {
            if (obj == null) return;
            try {
                // Finds public or non-public instance fields on the runtime type; any failure is
                // swallowed.
                var f = obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) f.SetValue(obj, val);
            } catch { }
        }

        // 先按常见资源路径加载，找不到再从已加载的根物体里按名字找
        private static GameObject Prefab()
        {
            // A cached prefab is reused. Otherwise the flag is cleared and set again, so a failed
            // earlier search is simply rerun on every call.
            if (tried && prefab != null) return prefab;
            if (tried)
            {
                tried = false;
                prefab = null;
            }
            tried = true;

            // The empty string means the Resources root; the folders are tried in this order.
            string[] folders = { "", "Moves/", "Move/", "SpecialAbilities/" };
            for (int i = 0; i < folders.Length; i++)
            {
                try
                {
                    var go = Resources.Load<GameObject>(folders[i] + "Move_ReaperWings");
                    if (go != null) { prefab = go; return prefab; }
                }
                catch { }
            }

            try
            {
                foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    // FindObjectsOfTypeAll also returns inactive and asset objects. Only an object
                    // with no parent and exactly this name is taken, and the first such one wins.
                    if (go == null || go.name != "Move_ReaperWings" || go.transform.parent != null) continue;
                    prefab = go;
                    return prefab;
                }
            }
            catch { }
            return null;
        }

    }
}
