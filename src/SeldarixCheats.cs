/*
 * Keeps each unit whose blueprint name matches SeldarixPlugin.UnitName alive and in place during
 * battle, and can force a win for its team. Install applies every Harmony patch class in the
 * assembly and creates a persistent host object. Scan rebuilds the shared unit lists, the
 * protected instance ids and the per-unit caches (eyes, layer, safe spot, rigidbodies), and
 * TickAll runs the per-unit chain over the units that Scan found. The chain clears death state,
 * restores control, repairs the ragdoll layer, rescues fallen units, pushes enemies out, deflects
 * projectiles and sidesteps fast bodies. All state is static, so Tick, KeepOut and AllowDestroy
 * see only what the most recent Scan recorded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.GameMode;

// 怨念 - 作弊系统（V2：强制胜利 + 自复活）
namespace BrivaTix
{
    public static class SeldarixCheats
    {
        /// <summary>
        /// Harmony instance id used by ApplyPatches for every patch class it applies.
        /// </summary>
        public const string HarmonyId = "seldarix.tabs.mod.cheats";
        /// <summary>
        /// Horizontal radius around our unit; KeepOut pushes enemies inside it out to 5.25 m.
        /// </summary>
        public const float KeepOutRange = 5f;

        private const float DeflectRange = 6f;
        /// <summary>
        /// Dodge ignores bodies slower than DodgeSpeed; the test compares squared speed with 36.
        /// </summary>
        private const float DodgeRange = 6f;
        private const float DodgeStep = 2f;
        private const float DodgeSpeed = 6f;
        public const float ScanInterval = 0.5f;

        /// <summary>
        /// Layer treated as the ragdoll/death layer: Repair reacts to it, Dodge skips bodies on it,
        /// and layerCache never stores it.
        /// </summary>
        private const int RagdollLayer = 9;

        /// <summary>
        /// Non-null once Install has run; this is what makes Install idempotent.
        /// </summary>
        private static GameObject host;
        /// <summary>
        /// Stays false until a Scan finds one of our units; until then IsAlly only accepts our own
        /// units.
        /// </summary>
        private static bool hasTeam;

        /// <summary>
        /// Looked up lazily in RefreshBattle and kept after the first successful lookup.
        /// </summary>
        private static GameStateManager gsm;
        /// <summary>
        /// Only ever set to true in this class; while it is false AllowDestroy lets every destroy
        /// through.
        /// </summary>
        private static bool inBattle;
        private static bool battleRunning;
        /// <summary>
        /// Unscaled time of the last message Log actually wrote.
        /// </summary>
        private static float logTime;
        /// <summary>
        /// Re-entry guard for ForceWinHard.
        /// </summary>
        private static bool forcingWin;
        public static Color OutlineColor = new Color(0.651f, 0.294f, 1f, 1f);
        public static float OutlineWidth = 4f;

        /// <summary>
        /// Every unit with a DataHandler from the last Scan, our own units included.
        /// </summary>
        private static readonly List<Unit> others = new List<Unit>();
        private static readonly List<Unit> ours = new List<Unit>();
        private static readonly List<Unit> enemies = new List<Unit>();
        private static readonly List<Unit> allies = new List<Unit>();
        /// <summary>
        /// Rebuilt on every Scan from the instance ids of each of our units' GameObject, Unit,
        /// DataHandler and HealthHandler.
        /// </summary>
        private static readonly HashSet<int> protectedIds = new HashSet<int>();
        /// <summary>
        /// Ids already handled by Dodge and Deflect; each set is emptied once it grows past 256,
        /// after which those ids can be handled again.
        /// </summary>
        private static readonly HashSet<int> dodged = new HashSet<int>();
        private static readonly HashSet<int> deflected = new HashSet<int>();
        // 玩家直接走「移除人（J）」删掉的怨念 GameObject id。
        private static readonly HashSet<int> playerRemoved = new HashSet<int>();
        /// <summary>
        /// Rigidbody arrays keyed by Unit instance id, the same key as eyeCache, layerCache and
        /// safeSpot.
        /// </summary>
        private static readonly Dictionary<int, Rigidbody[]> bodies = new Dictionary<int, Rigidbody[]>();
        /// <summary>
        /// Last grounded mainRig position per unit. Scan stops writing once the map holds 128
        /// entries, even for keys already present; Rescue writes regardless.
        /// </summary>
        private static readonly Dictionary<int, Vector3> safeSpot = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, GooglyEye[]> eyeCache = new Dictionary<int, GooglyEye[]>();
        private static readonly Dictionary<int, int> layerCache = new Dictionary<int, int>();
        /// <summary>
        /// Shared overlap buffer for Deflect and Dodge; colliders past the 64th are not seen.
        /// </summary>
        private static readonly Collider[] hits = new Collider[64];
        /// <summary>
        /// Scratch list reused by Rescue and Shift, so neither may run inside the other.
        /// </summary>
        private static readonly List<Vector3> before = new List<Vector3>();
        /// <summary>
        /// Team used by IsAlly; stays Red until a Scan sets it from the first of our units.
        /// </summary>
        private static Team team = Team.Red;
        /// <summary>
        /// Substrings matched against the declaring type names on the call stack in
        /// CalledFromPlayerRemove.
        /// </summary>
        private static readonly string[] playerRemoveMarkers = new string[]
        {
            "BrushBehaviour", "UnitPlacement", "PlacementCursor"
        };

        public static bool InBattle
        {
            get { return inBattle; }
        }

        public static bool BattleRunning
        {
            get { return battleRunning; }
        }

        public static bool IsOurs(Unit u)
        {
            // Matches by blueprint name alone, so every unit built from that blueprint counts as
            // ours.
            return u != null && u.unitBlueprint != null
                && u.unitBlueprint.Name == SeldarixPlugin.UnitName;
        }

        public static Unit FirstOurs()
        {
            // Searches all loaded units instead of the cached list, so it works before any Scan.
            Unit[] all = UnityEngine.Object.FindObjectsOfType<Unit>();
            for (int i = 0; i < all.Length; i++)
                if (IsOurs(all[i])) return all[i];
            return null;
        }

        /// <summary>
        /// Patches are applied before the host exists; HideAndDontSave and DontDestroyOnLoad keep
        /// the host alive across scene loads.
        /// </summary>
        public static void Install()
        {
            if (host != null) return;
            ApplyPatches();
            host = new GameObject("SeldarixCheats");
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<CheatsHost>();
        }

        private static void ApplyPatches()
        {
            Harmony h = new Harmony(HarmonyId);
            int ok = 0, fail = 0;
            Type[] types = typeof(SeldarixCheats).Assembly.GetTypes();
            for (int i = 0; i < types.Length; i++)
            {
                Type t = types[i];
                // The attribute check includes inherited attributes; each class is patched
                // separately, so one failing class does not stop the rest.
                if (!t.IsClass || t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { h.CreateClassProcessor(t).Patch(); ok++; }
                catch (Exception e) { fail++; SeldarixPlugin.Log.LogWarning("补丁 " + t.Name + " 没打上：" + e.Message); }
            }
            SeldarixPlugin.Log.LogInfo("补丁 " + ok + " 组生效，失败 " + fail + " 组");
        }

        public static void Log(string msg)
        {
            // Drops any message within one unscaled second of the last logged one: one logged at
            // 3.2 s blocks one at 3.9 s, but one at 4.2 s is written. Unscaled time keeps this
            // working while game time is paused or scaled.
            if (Time.unscaledTime - logTime < 1f) return;
            logTime = Time.unscaledTime;
            SeldarixPlugin.Log.LogInfo(msg);
        }

        internal static void RefreshBattle()
        {
            inBattle = true;
            try
            {
                if (gsm == null) gsm = ServiceLocator.GetService<GameStateManager>();
                // Any exception from the lookup counts as not running, and Housekeep then runs.
                battleRunning = gsm != null && gsm.GameState == GameState.BattleState;
            }
            catch { battleRunning = false; }
            if (!battleRunning) SeldarixSkills.Housekeep();
        }

        internal static void Scan()
        {
            // All three collections are rebuilt from scratch; anything they held from the previous
            // Scan is discarded.
            others.Clear(); ours.Clear(); protectedIds.Clear();
            SeldarixRing.Prune();
            Unit[] all = UnityEngine.Object.FindObjectsOfType<Unit>();
            for (int i = 0; i < all.Length; i++)
            {
                Unit u = all[i];
                // Units without data never enter others or ours, so no later step sees them.
                if (u == null || u.data == null) continue;
                others.Add(u);
                if (!IsOurs(u)) continue;

                ours.Add(u);
                Protect(u);

                // This key is shared by eyeCache, layerCache, safeSpot and bodies, and Tick's
                // helpers read it back the same way.
                int key = u.GetInstanceID();
                GooglyEye[] eyes = u.GetComponentsInChildren<GooglyEye>(true);
                for (int j = 0; j < eyes.Length; j++)
                {
                    GooglyEye e = eyes[j];
                    if (e == null || e.open == null) continue;
                    // e.dead == e.open 这种（红眼等）不能动：原样放回，别动人家的引用
                    if (e.dead != e.open) e.dead = e.open;
                }
                // Cached so Undead's Eyes call can zero these parts every tick without searching
                // again.
                eyeCache[key] = eyes;

                Rigidbody main = u.data.mainRig;
                // A layer is recorded only while the unit is off the ragdoll layer, so Repair
                // restores the last normal layer.
                if (main != null && main.gameObject.layer != RagdollLayer)
                    layerCache[key] = main.gameObject.layer;
                if (u.data.isGrounded && main != null && safeSpot.Count < 128)
                    safeSpot[key] = main.position;

                // These three run on every Scan; Rebirth and Paint return early once their
                // component exists.
                Visible(u);
                Rebirth(u);
                Paint(u);
            }

            // 多个？清掉多余的，只留第一个
            if (ours.Count > 0)
            {
                // ours[0] is whichever unit FindObjectsOfType returned first, and it both sets the
                // team and survives EnforceSingle.
                team = ours[0].Team;
                hasTeam = true;
                EnforceSingle();
            }

            // 战场队伍以第一个「怨念」为准
            allies.Clear(); enemies.Clear();
            // Sorting happens after the team is set, so IsAlly uses this Scan's team, and our own
            // units end up in allies.
            for (int i = 0; i < others.Count; i++)
            {
                Unit u = others[i];
                if (IsAlly(u)) allies.Add(u); else enemies.Add(u);
            }
            SeldarixSkills.Cleanup();
        }

        /// <summary>
        /// Keeps ours[0] and destroys the rest. Each extra unit is marked in playerRemoved and
        /// removed from protectedIds first, so AllowDestroy does not refuse its Destroy. The
        /// destroyed units stay in ours until TickAll sees them compare as null.
        /// </summary>
        private static void EnforceSingle()
        {
            if (ours.Count <= 1) return;
            // 多的怨念挂着保护 + 免死复活 + 死亡隔离，直接 Destroy 也没用 ->
            // 先把保护/免死都打掉，再真正销毁
            for (int i = ours.Count - 1; i >= 1; i--)
            {
                Unit u = ours[i];
                if (u == null) continue;
                try
                {
                    MarkNoRebirth(u.gameObject);   // 清掉免死复活那套
                    ReleaseProtection(u.gameObject); // 释放 Destroy 保护
                    UnityEngine.Object.Destroy(u.gameObject);
                    Log("场上多余的「怨念」已清掉");
                }
                catch { }
            }
        }

        public static void MarkNoRebirth(GameObject go)
        {
            // Only adds the id; WasPlayerRemoved reads it and ForgetPlayerRemoved clears it.
            try { if (go != null) playerRemoved.Add(go.GetInstanceID()); } catch { }
        }

        public static Team MyTeam() { return team; }

        public static bool IsAlly(Unit u)
        {
            if (u == null) return false;
            if (IsOurs(u)) return true;
            // Ours count as allies even before a team is known; other units need hasTeam and a
            // matching team.
            return hasTeam && u.Team == team;
        }

        /// <summary>
        /// These return the live lists, which the next Scan clears and refills.
        /// </summary>
        public static List<Unit> Enemies() { return enemies; }
        public static List<Unit> Allies() { return allies; }

        /// <summary>
        /// Uses the same text that ForceWinHard passes.
        /// </summary>
        public static void ForceWin(Team t) { ForceWin(t, "67"); }

        public static void ForceWin(Team t, string text)
        {
            try
            {
                GameModeService svc = ServiceLocator.GetService<GameModeService>();
                // Returns without effect when the service or the current mode is missing, and any
                // exception is swallowed.
                if (svc == null) return;
                BaseGameMode mode = svc.CurrentGameMode;
                if (mode == null) return;
                mode.DecideWinner(t, text);
            }
            catch { }
        }

        public static void ForceWinHard()
        {
            // Returns at once when a ForceWinHard call is already in progress, so a kill that
            // leads back here does nothing.
            if (forcingWin) return;
            forcingWin = true;
            try
            {
                // The team comes from a fresh search, not from the cached team; with none of our
                // units loaded, nothing happens.
                Unit anchor = FirstOurs();
                if (anchor == null) return;
                Team mine = anchor.Team;

                ForceWin(mine, "67");
                // 再直接秒掉所有敌方 Unit
                List<Unit> snapshot = new List<Unit>(enemies);
                for (int i = 0; i < snapshot.Count; i++) KillUnit(snapshot[i]);
                Log("强制胜利：已清场");
            }
            catch { }
            finally { forcingWin = false; }
        }

        private static void KillUnit(Unit u)
        {
            if (u == null || u.data == null) return;
            try
            {
                // Deals 1e9 Gore damage when a HealthHandler exists. Destroy is used only when
                // there is no handler or TakeDamage throws.
                if (u.data.healthHandler != null)
                {
                    u.data.healthHandler.TakeDamage(1e9f, Vector3.up, null, DamageType.Gore);
                    return;
                }
            }
            catch { }
            try { UnityEngine.Object.Destroy(u.gameObject); } catch { }
        }

        // 怨念被外力销毁时调用：强制胜利 + 清场。
        public static void OnOursDestroyed()
        {
            try
            {
                Log("「怨念」被外力销毁 → 强制胜利 + 清场");
                // Every exception is swallowed, so callers never see a failure here.
                ForceWinHard();
            }
            catch { }
        }

        // ---------------- 每单位接口 ----------------

        // 挂保护：记本体GameObject+health+数据。
        private static void Protect(Unit u)
        {
            try
            {
                // Four ids per unit, so a Destroy aimed at any of these objects is recognised by
                // AllowDestroy.
                protectedIds.Add(u.gameObject.GetInstanceID());
                protectedIds.Add(u.GetInstanceID());
                if (u.data != null) protectedIds.Add(u.data.GetInstanceID());
                HealthHandler h = u.GetComponent<HealthHandler>();
                if (h != null) protectedIds.Add(h.GetInstanceID());
            }
            catch { }
        }

        internal static void Tick(Unit me)
        {
            // Order matters: KeepOut, Deflect and Dodge measure from Pos(me), which Rescue may
            // just have moved.
            if (me == null || me.data == null) return;
            Undead(me);
            Keep(me);
            Repair(me);
            Rescue(me);
            KeepOut(me);
            Deflect(me);
            Dodge(me);
            SeldarixRing.Tick(me);
            SeldarixSkills.Tick(me);
            SeldarixReaper.Tick(me);
        }

        internal static void TickAll()
        {
            // Walks backwards so that RemoveAt on a destroyed unit does not skip the next entry.
            for (int i = ours.Count - 1; i >= 0; i--)
            {
                Unit u = ours[i];
                if (u == null) { ours.RemoveAt(i); continue; }
                Tick(u);
            }
        }

        // 免死：死亡标记清掉，血量拉满
        private static void Undead(Unit u)
        {
            // Runs every tick, so health is reset to the configured value and the dead flags are
            // cleared each frame.
            u.dead = false;
            DataHandler d = u.data;
            if (d == null) return;
            if (d.Dead) d.Dead = false;
            d.maxHealth = SeldarixPlugin.UnitHealth;
            d.health = d.maxHealth;
            Eyes(u);
        }

        private static void Keep(Unit u)
        {
            DataHandler d = u.data;
            if (d == null) return;
            // Each value is only raised, never lowered, so higher values set elsewhere are kept.
            if (d.ragdollControl < 1f) d.ragdollControl = 1f;
            if (d.muscleControl < 1f) d.muscleControl = 1f;
            if (d.immunityForSeconds < 9999f) d.immunityForSeconds = 9999f;
        }

        // 被打成布娃娃层（死亡层）时，把所有刚体拉回原来的层
        private static void Repair(Unit u)
        {
            Rigidbody main = u.data.mainRig;
            // Acts only while mainRig sits on the ragdoll layer.
            if (main == null || main.gameObject.layer != RagdollLayer) return;
            int layer;
            // Without a cached layer, every rigidbody goes back to layer 0.
            if (!layerCache.TryGetValue(u.GetInstanceID(), out layer)) layer = 0;
            Rigidbody[] bs = Bodies(u);
            for (int i = 0; i < bs.Length; i++)
                if (bs[i] != null) bs[i].gameObject.layer = layer;
            u.data.ragdollControl = 1f;
            u.data.muscleControl = 1f;
            Log("「怨念」被击杀过，已经拉回来了");
        }

        private static void Eyes(Unit u)
        {
            GooglyEye[] eyes;
            if (!eyeCache.TryGetValue(u.GetInstanceID(), out eyes) || eyes == null) return;
            for (int i = 0; i < eyes.Length; i++)
            {
                GooglyEye e = eyes[i];
                if (e == null) continue;
                // Zeroing every eye part, pupil included, keeps the eyes hidden whatever state
                // they are in.
                Zero(e.open);
                Zero(e.blink);
                Zero(e.dead);
                Zero(e.startle);
                if (e.pupil != null) e.pupil.localScale = Vector3.zero;
            }
        }

        private static void Zero(GameObject go)
        {
            if (go == null) return;
            // Skips the write when the scale is already zero.
            if (go.transform.localScale == Vector3.zero) return;
            go.transform.localScale = Vector3.zero;
        }

        // 自己连同所有父节点都激活，渲染器全部打开
        private static void Visible(Unit u)
        {
            try
            {
                // Walks from the unit up through every parent, so an inactive ancestor cannot hide
                // it.
                for (Transform t = u.transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                Renderer[] rs = u.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                    if (rs[i] != null && !rs[i].enabled) rs[i].enabled = true;
            }
            catch { }
        }

        private static void Rebirth(Unit u)
        {
            // At most one SeldarixRebirth per unit, initialised only when it is first added.
            if (u.GetComponent<SeldarixRebirth>() != null) return;
            try { u.gameObject.AddComponent<SeldarixRebirth>().Init(u); } catch { }
        }

        // 紫色描边
        private static void Paint(Unit u)
        {
            // A width of zero or less turns the outline off entirely.
            if (OutlineWidth <= 0f) return;
            if (u.GetComponent<Outline>() != null) return;
            try
            {
                Outline o = u.gameObject.AddComponent<Outline>();
                o.OutlineMode = Outline.Mode.OutlineAll;
                o.OutlineColor = OutlineColor;
                o.OutlineWidth = OutlineWidth;
                FieldInfo mask = typeof(Outline).GetField("outlineMaskMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo fill = typeof(Outline).GetField("outlineFillMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
                // Private material fields are read by reflection; if either one exists and is
                // null, the outline is removed again and a warning is logged.
                if ((mask != null && mask.GetValue(o) == null) || (fill != null && fill.GetValue(o) == null))
                {
                    UnityEngine.Object.Destroy(o);
                    SeldarixPlugin.Log.LogWarning("紫色描边没挂上：Resources/Materials/OutlineFill 取不到");
                    return;
                }
                SeldarixPlugin.Log.LogInfo("紫色描边已挂上（宽度 " + OutlineWidth + "）");
            }
            catch (Exception e)
            {
                SeldarixPlugin.Log.LogWarning("紫色描边失败：" + e.Message);
            }
        }

        // 掉出地图（坐标 NaN 或低于 -500）时捞回最近的安全点
        private static void Rescue(Unit u)
        {
            Rigidbody main = u.data.mainRig;
            if (main == null) return;
            Vector3 old = main.position;
            // Lost means any NaN coordinate or a height below -500.
            bool lost = float.IsNaN(old.x) || float.IsNaN(old.y) || float.IsNaN(old.z) || old.y < -500f;
            if (!lost) return;
            Vector3 spot;
            if (!safeSpot.TryGetValue(u.GetInstanceID(), out spot)) spot = new Vector3(0f, 20f, 0f);
            // Example: old (7,-600,2) with a saved spot (3,0,4) gives spot (3,1.5,4), and a body
            // at old+(0,2,0) lands at (3,3.5,4). Without a saved spot the unit goes to (0,21.5,0).
            spot.y += 1.5f;
            // Each body keeps its offset from the old main position. A NaN offset collapses
            // that body onto the spot. Offsets are recorded before the transform moves, as in Shift.
            Rigidbody[] bs = Bodies(u);
            before.Clear();
            for (int i = 0; i < bs.Length; i++) before.Add(bs[i] != null ? bs[i].position - old : Vector3.zero);
            u.transform.position = spot;
            for (int i = 0; i < bs.Length; i++)
            {
                Rigidbody r = bs[i];
                if (r == null) continue;
                Vector3 offset = before[i];
                if (float.IsNaN(offset.x) || float.IsNaN(offset.y) || float.IsNaN(offset.z)) offset = Vector3.zero;
                r.position = spot + offset;
            }
            // Only mainRig's velocity is cleared.
            main.velocity = Vector3.zero;
            // The raised spot is saved, so each repeated rescue to it lands 1.5 m higher.
            safeSpot[u.GetInstanceID()] = spot;
            Log("「怨念」掉出地图，捞回来了");
        }

        // 敌人进到 KeepOutRange 以内就推到外面，并去掉朝向怨念的输入和速度分量
        private static void KeepOut(Unit me)
        {
            // Skipped entirely while SeldarixSkills.Sucking is true.
            if (SeldarixSkills.Sucking) return;
            Vector3 center = Pos(me);
            for (int i = 0; i < others.Count; i++)
            {
                Unit u = others[i];
                if (u == null || u == me || IsAlly(u)) continue;
                Vector3 dir = Pos(u) - center;
                dir.y = 0f;
                float dist = dir.magnitude;
                if (dist >= KeepOutRange) continue;
                // Example: an enemy 3 m away is shifted 2.25 m out to 5.25 m. If it is closer than
                // 0.01 m, it is pushed along +x.
                if (dist < 0.01f) dir = Vector3.right; else dir /= dist;

                float target = KeepOutRange + 0.25f;
                Shift(u, dir * (target - dist));

                GeneralInput input = u.data.input;
                if (input != null)
                {
                    // Only the component pointing at our unit is removed. With move (-1,0,0) and
                    // dir (1,0,0), toward is 1 and the input becomes zero; sideways input is kept.
                    // Velocity is handled the same way.
                    Vector3 move = input.inputDirection;
                    float toward = Vector3.Dot(move, -dir);
                    if (toward > 0f) input.inputDirection = move + dir * toward;
                }
                Rigidbody rig = MainRig(u);
                if (rig != null)
                {
                    Vector3 vel = rig.velocity;
                    float toward = Vector3.Dot(vel, -dir);
                    if (toward > 0f) rig.velocity = vel + dir * toward;
                }
                Log("推开 " + u.name + "（" + dist.ToString("F2") + " 米 → " + target.ToString("F2") + " 米）");
            }
        }

        // 附近的投掷物：水平方向反弹出去，至少 45 的速度
        private static void Deflect(Unit me)
        {
            Vector3 center = Pos(me);
            // The sphere sits 1 m above the unit, checks every layer and ignores triggers.
            int n = Physics.OverlapSphereNonAlloc(center + Vector3.up, DeflectRange, hits, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i];
                if (c == null) continue;
                ProjectileHit ph = c.GetComponentInParent<ProjectileHit>();
                if (ph == null) continue;
                int id = ph.GetInstanceID();
                // Each projectile is deflected once until the deflected set is emptied.
                if (deflected.Contains(id)) continue;
                GameObject go = ph.gameObject;
                if (go == null) continue;

                Vector3 away = go.transform.position - center;
                away.y = 0f;
                if (away.sqrMagnitude < 1e-4f) away = Vector3.forward;
                // Directly overhead projectiles, with no horizontal offset, are sent along +z.
                away.Normalize();

                bool done = false;
                MoveTransform mt = go.GetComponent<MoveTransform>();
                if (mt != null)
                {
                    // The speed is kept but raised to at least 45, and the direction becomes
                    // horizontal and away from our unit.
                    mt.velocity = away * Mathf.Max(mt.velocity.magnitude, 45f);
                    done = true;
                }
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.velocity = away * Mathf.Max(rb.velocity.magnitude, 45f);
                    done = true;
                }
                if (done)
                {
                    // ResetTeam and the record in deflected only happen when a velocity was
                    // actually changed.
                    try { ph.ResetTeam(); } catch { }
                    deflected.Add(id);
                    Log("弹开投掷物 " + go.name);
                }
            }
            if (deflected.Count > 256) deflected.Clear();
        }

        // 高速飞来的非单位刚体：往远离它的一侧横跨一步
        private static void Dodge(Unit me)
        {
            Vector3 center = Pos(me) + Vector3.up;
            int n = Physics.OverlapSphereNonAlloc(center, DodgeRange, hits, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i];
                if (c == null) continue;
                int id = c.GetInstanceID();
                if (dodged.Contains(id)) continue;
                Rigidbody rb = c.attachedRigidbody;
                // Skips bodies without a rigidbody, our own object, and bodies on the ragdoll
                // layer; the next line also skips anything inside any unit.
                if (rb == null || rb.gameObject == me.gameObject || rb.gameObject.layer == RagdollLayer) continue;
                if (c.GetComponentInParent<Unit>() != null) continue;

                Vector3 vel = rb.velocity;
                if (vel.sqrMagnitude < DodgeSpeed * DodgeSpeed) continue;
                Vector3 from = rb.position;
                Vector3 toMe = center - from;
                if (toMe.sqrMagnitude < 1e-4f) continue;
                // The body must move at 6 or more and head within 60 degrees of our unit, since a
                // dot product of 0.5 matches 60 degrees.
                if (Vector3.Dot(vel.normalized, toMe.normalized) < 0.5f) continue;

                Vector3 flat = toMe;
                flat.y = 0f;
                if (flat.sqrMagnitude < 1e-4f)
                {
                    // When the object is straight above or below, the unit's facing direction
                    // stands in for the approach direction.
                    Rigidbody main = MainRig(me);
                    flat = (main != null) ? main.transform.forward : me.transform.forward;
                }
                flat.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, flat);
                Vector3 left = center + side * DodgeStep;
                Vector3 right = center - side * DodgeStep;
                // Picks whichever side point, 2 m left or right of the centre, is farther from the
                // object. The step is flattened and applied with Shift, and the break limits this
                // to one dodge per tick.
                Vector3 step = ((left - from).sqrMagnitude >= (right - from).sqrMagnitude ? left : right) - center;
                step.y = 0f;
                Shift(me, step);
                dodged.Add(id);
                break;
            }
            if (dodged.Count > 256) dodged.Clear();
        }

        // 敌方单位靠近时把它弹开：先整体挪开 1.5 米，再给每个刚体一个冲量。
        public static void PushAway(Unit attacker, Unit me)
        {
            try
            {
                // Does nothing for null units, for a unit and itself, and for an attacker that is
                // one of ours.
                if (attacker == null || me == null || attacker == me) return;
                if (IsOurs(attacker)) return;

                Vector3 away = Pos(attacker) - Pos(me);
                away.y = 0f;
                if (away.sqrMagnitude < 1e-4f) away = Vector3.forward;
                away.Normalize();

                const float pushSpeed = 8f;
                // Moves the attacker 1.5 m horizontally, then gives each rigidbody the same
                // impulse of 8 regardless of its mass.
                Shift(attacker, away * 1.5f);
                Rigidbody[] bodies = Bodies(attacker);
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody r = bodies[i];
                    if (r == null) continue;
                    r.AddForce(away * pushSpeed, ForceMode.Impulse);
                }
            }
            catch { }
        }

        public static bool AllowDestroy(UnityEngine.Object obj)
        {
            try
            {
                // Returning true allows the destroy. Outside battle, with nothing protected, for
                // null, or for ids not in protectedIds, the answer is always true.
                if (!inBattle) return true;
                if (protectedIds.Count == 0) return true;
                if (obj == null) return true;
                int id = obj.GetInstanceID();
                // 目标不在保护集合里的直接放行——绝大多数 Destroy 到这里，
                // 别空花调用堆栈去判 J 键
                if (!protectedIds.Contains(id)) return true;
                // 玩家主动删怨念（J 键）→ 放行，别拦
                if (CalledFromPlayerRemove())
                {
                    // A player removal is recorded and its protection dropped before it is
                    // allowed.
                    try { playerRemoved.Add(id); } catch { }
                    ReleaseProtection(obj);
                    return true;
                }
                Log("拦截了一次对「怨念」的 Destroy");
                return false;
            }
            catch { return true; }
        }

        public static void ForceAllowDestroy(UnityEngine.Object obj)
        {
            try
            {
                if (obj == null) return;
                // Removes the object's own id and, for a GameObject, the id of every descendant
                // GameObject. The next Scan adds them back if the unit still exists.
                protectedIds.Remove(obj.GetInstanceID());
                GameObject go = obj as GameObject;
                if (go == null) return;
                Transform[] trs = go.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < trs.Length; i++)
                {
                    if (trs[i] == null) continue;
                    protectedIds.Remove(trs[i].gameObject.GetInstanceID());
                }
            }
            catch { }
        }

        // 解除对某个对象的「Destroy 保护」，传容器或整个 GameObject 都行。
        // 把它从 protectedIds 里摘掉（连带它所属 Unit 的 GameObject），
        // 这样后面给它 Destroy 就再也不会被 AllowDestroy 拦住。
        public static void ReleaseProtection(UnityEngine.Object obj)
        {
            // Removes the object's id and its Unit's GameObject id; the Unit, DataHandler and
            // HealthHandler ids stay protected until the next Scan.
            try { protectedIds.Remove(obj.GetInstanceID()); } catch { }
            Unit u = UnitOf(obj);
            if (u != null) protectedIds.Remove(u.gameObject.GetInstanceID());
        }

        // 这个怨念之前是不是被玩家自己删过（J 删 -> 放行）。只读，不会清记录。
        public static bool WasPlayerRemoved(GameObject go)
        {
            try { return go != null && playerRemoved.Contains(go.GetInstanceID()); }
            catch { return false; }
        }

        // 清掉某只怨念的「被玩家删过」记录。
        public static void ForgetPlayerRemoved(GameObject go)
        {
            try { if (go != null) playerRemoved.Remove(go.GetInstanceID()); }
            catch { }
        }

        private static bool CalledFromPlayerRemove()
        {
            try
            {
                // Walks every frame of the current stack; a type name containing any marker as an
                // ordinal substring counts as a player removal. Any exception returns false, so
                // AllowDestroy then refuses the destroy.
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(false);
                int n = st.FrameCount;
                for (int i = 0; i < n; i++)
                {
                    System.Diagnostics.StackFrame sf = st.GetFrame(i);
                    MethodBase mb = (sf != null) ? sf.GetMethod() : null;
                    if (mb == null || mb.DeclaringType == null) continue;
                    string name = mb.DeclaringType.FullName;
                    if (string.IsNullOrEmpty(name)) continue;
                    for (int j = 0; j < playerRemoveMarkers.Length; j++)
                    {
                        if (name.IndexOf(playerRemoveMarkers[j], StringComparison.Ordinal) >= 0)
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static Unit UnitOf(UnityEngine.Object obj)
        {
            try
            {
                GameObject go = obj as GameObject;
                if (go != null)
                {
                    Unit u = go.GetComponent<Unit>();
                    // A Unit on the object itself wins over one on a parent.
                    return (u != null) ? u : go.GetComponentInParent<Unit>();
                }
                Component c = obj as Component;
                if (c != null)
                {
                    Unit u = c.GetComponent<Unit>();
                    return (u != null) ? u : c.GetComponentInParent<Unit>();
                }
            }
            catch { }
            return null;
        }

        internal static Vector3 Pos(Unit u)
        {
            Rigidbody r = (u.data != null) ? u.data.mainRig : null;
            // mainRig is preferred, since body parts can drift from the root transform.
            return r != null ? r.position : u.transform.position;
        }

        private static Rigidbody MainRig(Unit u)
        {
            return (u.data != null) ? u.data.mainRig : null;
        }

        private static Rigidbody[] Bodies(Unit u)
        {
            int key = u.GetInstanceID();
            Rigidbody[] bs;
            if (!bodies.TryGetValue(key, out bs) || bs == null || bs.Length == 0)
            {
                // Inactive rigidbodies are not collected. The cache is refilled only when it is
                // missing or empty, so entries may later be null, and callers skip those.
                bs = u.GetComponentsInChildren<Rigidbody>();
                bodies[key] = bs;
            }
            return bs;
        }

        // 整单位（所有刚体一起）位移
        internal static void Shift(Unit u, Vector3 delta)
        {
            // Moves under 0.001 m are ignored.
            if (delta.sqrMagnitude < 1e-6f) return;
            Rigidbody[] bs = Bodies(u);
            before.Clear();
            // Positions are recorded before the transform moves, because moving it also carries
            // its child bodies. Setting each body to its recorded position plus delta then moves
            // each by exactly delta.
            for (int i = 0; i < bs.Length; i++) before.Add(bs[i] != null ? bs[i].position : Vector3.zero);
            u.transform.position += delta;
            for (int i = 0; i < bs.Length; i++)
                if (bs[i] != null) bs[i].position = before[i] + delta;
        }
    }
}
