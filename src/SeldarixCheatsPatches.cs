/*
 * Keeps units that SeldarixCheats marks as its own alive and present during battle, and steers the
 * battle result toward their team. CheatsHost drives SeldarixCheats every frame, SeldarixRebirth
 * respawns a recorded unit when its object is destroyed during gameplay, and the Harmony patches
 * intercept the game's death, damage, destruction, deactivation, rendering, physics and winner
 * methods. Each patch asks SeldarixCheats (IsOurs, InBattle, AllowDestroy, FirstOurs) whether to
 * let the original run. Apart from the three Object destroy prefixes, each patch wraps its check
 * so that an exception lets the original run or leaves the result unchanged.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrivaTix
{
    /// <summary>
    /// RefreshBattle runs first each frame so Scan and TickAll see the current battle state. The
    /// timer starts at 0, so the first frame scans at once and later scans follow every
    /// ScanInterval seconds of scaled time.
    /// </summary>
    public class CheatsHost : MonoBehaviour
    {
        private float timer;
        private void Update()
        {
            SeldarixCheats.RefreshBattle();
            timer -= Time.deltaTime;
            if (timer <= 0f) { timer = SeldarixCheats.ScanInterval; SeldarixCheats.Scan(); }
            SeldarixCheats.TickAll();
        }
    }

    /// <summary>
    /// Init must be called while the unit is alive to record its blueprint, pose and team; if any
    /// of these reads throws, blueprint is left null and no rebirth happens.
    /// </summary>
    public class SeldarixRebirth : MonoBehaviour
    {
        private UnitBlueprint blueprint;
        private Vector3 spawnPos;
        private Quaternion spawnRot;
        private Team team;
        private bool done;
        private static float lastRebirth;

        public void Init(Unit u)
        {
            try
            {
                blueprint = u.unitBlueprint;
                spawnPos = u.transform.position;
                spawnRot = u.transform.rotation;
                team = u.Team;
            }
            catch { blueprint = null; }
        }

        /// <summary>
        /// Runs at most once per component. Removal marked by the player is forgotten and not
        /// respawned, and nothing happens outside the Gameplay state. OnOursDestroyed is called
        /// before the rate limit, so it counts even skipped respawns.
        /// </summary>
        private void OnDestroy()
        {
            if (done) return;
            done = true;
            try
            {
                if (blueprint == null) return;
                if (SeldarixCheats.WasPlayerRemoved(gameObject)) { SeldarixCheats.ForgetPlayerRemoved(gameObject); return; }

                var gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
                if (gsm == null || gsm.GameState != Landfall.TABS.GameState.GameState.Gameplay) return;

                SeldarixCheats.OnOursDestroyed();
                // lastRebirth is static and shared by all instances, so at most one respawn
                // happens per second of unscaled time: units destroyed at 10.0 and 10.5 give only
                // one respawn.
                if (Time.unscaledTime - lastRebirth < 1f) return;
                lastRebirth = Time.unscaledTime;

                Unit spawned;
                blueprint.Spawn(spawnPos, spawnRot, team, out spawned);
                SeldarixCheats.Log("「怨念」被销毁，已在原地重生");
            }
            catch (Exception e) { SeldarixPlugin.Log.LogWarning("重生失败：" + e.Message); }
        }
    }

    // ---------------- HP / 销毁 / 死亡拦截 ----------------
    [HarmonyPatch(typeof(Unit), nameof(Unit.DestroyUnit))]
    static class PatchDestroyUnit
    {
        /// <summary>
        /// Unlike the Die patches, this blocks DestroyUnit for our units whether or not a battle is
        /// on.
        /// </summary>
        static bool Prefix(Unit __instance)
        {
            try
            {
                if (!SeldarixCheats.IsOurs(__instance)) return true;
                SeldarixCheats.Log("拦截了一次对「怨念」的销毁");
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Die), new[] { typeof(Unit) })]
    static class PatchDieUnit
    {
        static bool Prefix(HealthHandler __instance, Unit damager)
        {
            try
            {
                if (!SeldarixCheats.InBattle) return true;
                Unit u = __instance.GetComponentInParent<Unit>();
                if (SeldarixCheats.IsOurs(u)) { SeldarixCheats.Log("拦住了「怨念」的死亡判定"); return false; }
                return true;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.Die), new[] { typeof(bool) })]
    static class PatchDieBool
    {
        static bool Prefix(HealthHandler __instance)
        {
            try
            {
                if (!SeldarixCheats.InBattle) return true;
                return !SeldarixCheats.IsOurs(__instance.GetComponentInParent<Unit>());
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage),
        new[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) })]
    static class PatchTakeDamage
    {
        // The damage is zeroed and the original skipped; PushAway receives the attacker and our
        // unit instead.
        static bool Prefix(HealthHandler __instance, Unit damager, ref float damage)
        {
            try
            {
                if (!SeldarixCheats.InBattle) return true;
                Unit u = __instance.GetComponentInParent<Unit>();
                if (!SeldarixCheats.IsOurs(u)) return true;
                damage = 0f;
                SeldarixCheats.PushAway(damager, u);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(DataHandler), "set_Dead")]
    static class PatchSetDead
    {
        /// <summary>
        /// Only writes of true are blocked; setting the flag back to false still passes.
        /// </summary>
        static bool Prefix(DataHandler __instance, bool value)
        {
            try
            {
                if (!value || !SeldarixCheats.InBattle) return true;
                return !SeldarixCheats.IsOurs(__instance.unit);
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(DataHandler), "get_Dead")]
    static class PatchGetDead
    {
        /// <summary>
        /// Even if the flag was set some other way, readers see our units as alive during battle.
        /// </summary>
        static void Postfix(DataHandler __instance, ref bool __result)
        {
            try
            {
                if (!__result || !SeldarixCheats.InBattle) return;
                if (SeldarixCheats.IsOurs(__instance.unit)) __result = false;
            }
            catch { }
        }
    }

    // ---------------- 防销毁 ----------------
    [HarmonyPatch(typeof(Object), nameof(Object.Destroy), new[] { typeof(Object) })]
    static class PatchDestroy
    {
        // All three Destroy overloads leave the decision entirely to AllowDestroy, in or out of
        // battle.
        static bool Prefix(Object obj) { return SeldarixCheats.AllowDestroy(obj); }
    }

    [HarmonyPatch(typeof(Object), nameof(Object.Destroy), new[] { typeof(Object), typeof(float) })]
    static class PatchDestroyDelayed
    {
        static bool Prefix(Object obj) { return SeldarixCheats.AllowDestroy(obj); }
    }

    [HarmonyPatch(typeof(Object), nameof(Object.DestroyImmediate), new[] { typeof(Object) })]
    static class PatchDestroyImmediate
    {
        static bool Prefix(Object obj) { return SeldarixCheats.AllowDestroy(obj); }
    }

    [HarmonyPatch(typeof(GameObject), nameof(GameObject.SetActive))]
    static class PatchSetActive
    {
        /// <summary>
        /// Only deactivation is blocked, and it covers any object under one of our units, not just
        /// its root.
        /// </summary>
        static bool Prefix(GameObject __instance, bool value)
        {
            try
            {
                if (value || !SeldarixCheats.InBattle) return true;
                return !SeldarixCheats.IsOurs(__instance.GetComponentInParent<Unit>());
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Renderer), "set_enabled")]
    static class PatchRendererEnabled
    {
        static bool Prefix(Renderer __instance, bool value)
        {
            try
            {
                if (value || !SeldarixCheats.InBattle) return true;
                return !SeldarixCheats.IsOurs(__instance.GetComponentInParent<Unit>());
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Rigidbody), "set_isKinematic")]
    static class PatchKinematic
    {
        /// <summary>
        /// The setter has already run; writing false for our units re-enters this postfix with
        /// value false, which returns at the first check.
        /// </summary>
        static void Postfix(Rigidbody __instance, bool value)
        {
            try
            {
                if (!value || !SeldarixCheats.InBattle) return;
                if (SeldarixCheats.IsOurs(__instance.GetComponentInParent<Unit>())) __instance.isKinematic = false;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Rigidbody), "set_useGravity")]
    static class PatchUseGravity
    {
        /// <summary>
        /// Writing true back re-enters this postfix with value true, which returns at once.
        /// </summary>
        static void Postfix(Rigidbody __instance, bool value)
        {
            try
            {
                if (value || !SeldarixCheats.InBattle) return;
                if (SeldarixCheats.IsOurs(__instance.GetComponentInParent<Unit>())) __instance.useGravity = true;
            }
            catch { }
        }
    }

    // ---------------- AI 死亡 ----------------
    [HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetIsDead")]
    static class PatchSetIsDead
    {
        static bool Prefix(Landfall.TABS.AI.UnitAPI __instance)
        {
            try
            {
                if (!SeldarixCheats.InBattle) return true;
                return !SeldarixCheats.IsOurs(__instance.GetComponentInParent<Unit>());
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.AI.Systems.TeamSystem), "TriggerUnitDeathAction")]
    static class PatchTriggerUnitDeath
    {
        static bool Prefix(Unit unit)
        {
            try
            {
                if (!SeldarixCheats.InBattle) return true;
                return !SeldarixCheats.IsOurs(unit);
            }
            catch { return true; }
        }
    }

    // ---------------- 防输 ----------------
    [HarmonyPatch(typeof(Landfall.TABS.GameMode.UnitCreatorGameMode), "OnUnitDied")]
    static class PatchOnUnitDied
    {
        /// <summary>
        /// With no InBattle check, this applies whenever the game mode reports a death.
        /// </summary>
        static bool Prefix(Unit unit)
        {
            try { return !SeldarixCheats.IsOurs(unit); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.GameMode.BaseGameMode), nameof(Landfall.TABS.GameMode.BaseGameMode.DecideWinner))]
    static class PatchDecideWinner
    {
        /// <summary>
        /// When one of our units exists, the winner becomes its team; the message is set to one
        /// value if that team was already winning and to another if it was overridden. The message
        /// is bound by argument index 1.
        /// </summary>
        static void Prefix(ref Team winningTeam, [HarmonyArgument(1)] ref string message)
        {
            try
            {
                Unit ours = SeldarixCheats.FirstOurs();
                if (ours == null) return;
                if (winningTeam == ours.Team) { message = "67"; return; }
                winningTeam = ours.Team;
                message = "6767";
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS.GameMode.SandboxGameMode), "OnWinnerDecided")]
    static class PatchOnWinnerDecided
    {
        /// <summary>
        /// When a different team won, the original is skipped and ForceWinHard runs; otherwise the
        /// original proceeds.
        /// </summary>
        static bool Prefix(Team winningTeam)
        {
            try
            {
                Unit ours = SeldarixCheats.FirstOurs();
                if (ours == null) return true;
                if (winningTeam == ours.Team) return true;
                SeldarixCheats.ForceWinHard();
                return false;
            }
            catch { return true; }
        }
    }
}
