/*
 * Drives one unit's combat skills from Tick, which must be called every battle frame with the
 * caster. Four timers fire the sky strike, the missiles, a pull window and the summon. Orbs in
 * flight and the pulled units live in static lists that TickOrbs and TickSuck advance each frame,
 * so the state is shared by every caller. Housekeep must run between battles to destroy leftover
 * orbs and zero the timers. Cleanup prunes dead units. Every kill goes through Damage with the
 * Lethal amount.
 */
using System;
using System.Collections.Generic;
using DM;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrivaTix
{
    /// 战斗中的主动技能。
    /// `怨念`按各自间隔施放：
    ///   ① 天降 — 随机挑敌人，头顶 20 米砸下光球，落地处 2.5 米内的敌人秒杀
    ///   ② 飞弹 — 向最近的几个敌人各发一颗追踪光球，碰到就秒杀
    ///   ③ 吸取 — 1.5 秒内把 40 米内的敌人吸到身前 2 米，吸进来的敌人被感染：倒戈并加速
    ///   ④ 召唤 — 在身边 3 米的圆上召唤一批黑暗
    ///
    /// 仪式（SeldarixRitual）也从这里驱动。Housekeep() 在战斗外收尾，下一场从头开始。
    public static class SeldarixSkills
    {
        /// <summary>
        /// These tunables are public and read on every Tick, so a change takes effect at the next
        /// firing. Enabled only gates the skills; the ritual is ticked before that check.
        /// </summary>
        public static bool Enabled = true;
        public static float SkyInterval = 3f;
        public static int SkyCount = 5;
        public static float MissileInterval = 2f;
        public static int MissileCount = 3;
        public static float SuckInterval = 15f;
        public static float InfectSpeed = 13f;
        public static float SummonInterval = 3f;
        public static int SummonCount = 5;

        /// <summary>
        /// This is true from the frame a pull window opens until TickSuck converts the pulled units
        /// and closes it.
        /// </summary>
        public static bool Sucking { get; private set; }

        private const float SkyHeight = 20f;
        private const float SkySpeed = 25f;
        private const float SkyRadius = 2.5f;
        private const float MissileLift = 1.5f;
        private const float MissileSpeed = 18f;
        private const float MissileHit = 0.6f;
        private const float SuckDuration = 1.5f;
        private const float SuckRange = 40f;
        private const float SuckSpeed = 20f;
        private const float SuckStop = 2f;
        private const float SummonRadius = 3f;
        private const float EffectLife = 1f;
        /// <summary>
        /// This damage amount is used as an instant kill by every skill.
        /// </summary>
        private const float Lethal = 1e9f;

        // 怨念的红与紫
        private static readonly Color[] Palette =
        {
            new Color(1f, 0.08f, 0.08f, 1f), new Color(0.55f, 0f, 0f, 1f),
            new Color(0.651f, 0.294f, 1f, 1f), new Color(0.6f, 0.4f, 1f, 1f),
        };

        /// <summary>
        /// Sky orbs fly to the fixed Goal captured at launch. Missile orbs chase Target's current
        /// position and are dropped when it is gone.
        /// </summary>
        private class Orb { public GameObject Go; public Unit Target; public Vector3 Goal; public bool Sky; }

        private static readonly List<Orb> orbs = new List<Orb>();
        private static readonly List<Unit> sucked = new List<Unit>();

        /// <summary>
        /// These start at 0, so every skill fires on the first Tick of a battle.
        /// </summary>
        private static float skyNext, missileNext, suckNext, summonNext, suckUntil;

        public static void Tick(Unit me)
        {
            // Nothing runs, not even the ritual, outside a running battle or without a live
            // caster.
            if (me == null || me.data == null || !SeldarixCheats.BattleRunning) return;
            SeldarixRitual.Tick(me);
            if (!Enabled) return;

            // Each next time is set from the firing time. With a 1/60 s step, a 2 s interval can
            // therefore slip by up to one frame per shot.
            float now = Time.time;
            if (now >= skyNext)
            {
                skyNext = now + SkyInterval;
                SkyStrike(me);
            }
            if (now >= missileNext)
            {
                missileNext = now + MissileInterval;
                Missiles(me);
            }
            // A new window opens only after the previous one has closed. suckNext is counted from
            // the opening, so at 15 s intervals windows open at 0, 15, 30 s and so on.
            if (!Sucking && now >= suckNext)
            {
                suckNext = now + SuckInterval;
                Sucking = true;
                suckUntil = now + SuckDuration;
                sucked.Clear();
            }
            if (now >= summonNext)
            {
                summonNext = now + SummonInterval;
                Summon(me);
            }
            // TickSuck runs in the same frame the window opens, so pulling starts immediately.
            if (Sucking) TickSuck(me);
            TickOrbs(me);
        }

        /// <summary>
        /// Because the timers are set back to 0, every skill fires again on the first Tick of the
        /// next battle. suckUntil is left stale, but Sucking is cleared, so it is overwritten
        /// before it is read.
        /// </summary>
        public static void Housekeep()
        {
            Sucking = false;
            sucked.Clear();
            for (int i = 0; i < orbs.Count; i++) if (orbs[i].Go != null) Object.Destroy(orbs[i].Go);
            orbs.Clear();
            skyNext = 0f; missileNext = 0f; suckNext = 0f; summonNext = 0f;
            SeldarixRitual.Reset();
            SeldarixReaper.Reset();
        }

        /// <summary>
        /// Units removed here can no longer be converted at the end of a pull. The reaper is
        /// destroyed once no own unit remains.
        /// </summary>
        public static void Cleanup()
        {
            // 飞弹的目标没了由 TickOrbs 当帧收掉
            sucked.RemoveAll(Gone);
            if (SeldarixCheats.FirstOurs() == null) SeldarixReaper.Destroy();
        }

        /// <summary>
        /// Units that are already dead or have no health handler are ignored. The hit direction
        /// points from the caster to the target, or straight up when there is no caster.
        /// </summary>
        public static void Damage(Unit target, float amount, Unit me)
        {
            if (Gone(target) || target.dead) return;
            HealthHandler h = target.data.healthHandler;
            if (h == null) return;
            Vector3 dir = me != null ? SeldarixCheats.Pos(target) - SeldarixCheats.Pos(me) : Vector3.up;
            h.TakeDamage(amount, dir.normalized, me, DamageType.Default);
        }

        /// <summary>
        /// The material is instanced so that the random colour does not tint the shared prefab
        /// material. The copy and the object are both destroyed after EffectLife, 1 s. The scale is
        /// random between 0.5 and 1.5.
        /// </summary>
        public static void RandomEffect(Vector3 pos)
        {
            GameObject fx = SpawnOrb(pos);
            if (fx == null) return;
            fx.name = "SeldarixEffect";
            fx.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.5f, 1.5f);
            MeshRenderer mr = fx.GetComponent<MeshRenderer>();
            if (mr != null && mr.sharedMaterial != null)
            {
                Material mat = Object.Instantiate(mr.sharedMaterial);
                mat.color = Palette[UnityEngine.Random.Range(0, Palette.Length)];
                mr.sharedMaterial = mat;
                Object.Destroy(mat, EffectLife);
            }
            Object.Destroy(fx, EffectLife);
        }

        /// <summary>
        /// This checks data.Dead, while Damage also checks the unit's own dead flag; a unit passes
        /// only if both checks pass.
        /// </summary>
        private static bool Gone(Unit u)
        {
            return u == null || u.data == null || u.data.Dead;
        }

        /// <summary>
        /// Enemies that have turned ally, such as converted units, are excluded, so skills never
        /// strike them.
        /// </summary>
        private static List<Unit> Targets()
        {
            var list = new List<Unit>();
            var enemies = SeldarixCheats.Enemies();
            for (int i = 0; i < enemies.Count; i++)
                if (!Gone(enemies[i]) && !SeldarixCheats.IsAlly(enemies[i])) list.Add(enemies[i]);
            return list;
        }

        private static GameObject SpawnOrb(Vector3 pos)
        {
            GameObject prefab = OrbModel.Prefab();
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = "SeldarixOrb";
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Targets are picked with replacement, so SkyCount orbs always fall. For example, 2
        /// targets with 5 orbs means at least one target takes several. Each goal is the target's
        /// position at launch, so a moving unit may leave the 2.5 m blast.
        /// </summary>
        private static void SkyStrike(Unit me)
        {
            var targets = Targets();
            if (targets.Count == 0) return;
            for (int i = 0; i < SkyCount; i++)
            {
                Vector3 goal = targets[UnityEngine.Random.Range(0, targets.Count)].transform.position;
                GameObject go = SpawnOrb(goal + Vector3.up * SkyHeight);
                // 没有光球模型就直接落地
                if (go == null) Land(goal, me);
                else orbs.Add(new Orb { Go = go, Goal = goal, Sky = true });
            }
            SeldarixCheats.Log($"天降：砸下 {SkyCount} 颗光球");
        }

        private static void Land(Vector3 pos, Unit me)
        {
            foreach (Unit e in Targets())
                if ((SeldarixCheats.Pos(e) - pos).sqrMagnitude <= SkyRadius * SkyRadius) Damage(e, Lethal, me);
            RandomEffect(pos);
        }

        private static void Missiles(Unit me)
        {
            var targets = Targets();
            if (targets.Count == 0) return;
            Vector3 myPos = SeldarixCheats.Pos(me);
            // Targets are sorted nearest first by squared distance, and n is capped by the target
            // count. For example, MissileCount 3 with 2 targets fires 2 missiles.
            targets.Sort((a, b) => (SeldarixCheats.Pos(a) - myPos).sqrMagnitude.CompareTo((SeldarixCheats.Pos(b) - myPos).sqrMagnitude));
            int n = Math.Min(MissileCount, targets.Count);
            for (int i = 0; i < n; i++)
            {
                GameObject go = SpawnOrb(myPos + Vector3.up * MissileLift);
                // Without an orb model the missile's target dies at once instead.
                if (go == null) { Damage(targets[i], Lethal, me); continue; }
                orbs.Add(new Orb { Go = go, Target = targets[i] });
            }
            SeldarixCheats.Log($"飞弹：向最近的 {n} 个敌人发射");
        }

        private static void TickOrbs(Unit me)
        {
            // The loop runs backwards so that RemoveAt does not skip the following entry.
            for (int i = orbs.Count - 1; i >= 0; i--)
            {
                Orb o = orbs[i];
                // Missile orbs whose target is gone are discarded without a hit. Sky orbs keep
                // falling regardless of the target.
                if (o.Go == null || (!o.Sky && Gone(o.Target)))
                {
                    if (o.Go != null) Object.Destroy(o.Go);
                    orbs.RemoveAt(i);
                    continue;
                }
                Vector3 goal = o.Sky ? o.Goal : SeldarixCheats.Pos(o.Target);
                // MoveTowards never overshoots. A sky orb falls 20 m at 25 m/s, which takes 0.8 s,
                // or 48 frames at 60 fps.
                Vector3 pos = Vector3.MoveTowards(o.Go.transform.position, goal, (o.Sky ? SkySpeed : MissileSpeed) * Time.deltaTime);
                o.Go.transform.position = pos;
                // Sky orbs land exactly on the goal, so a tiny threshold is enough. Missiles hit
                // once within 0.6 m of a moving target.
                float reach = o.Sky ? 0.001f : MissileHit;
                if ((goal - pos).sqrMagnitude > reach * reach) continue;
                if (o.Sky) Land(goal, me);
                else { Damage(o.Target, Lethal, me); RandomEffect(goal); }
                Object.Destroy(o.Go);
                orbs.RemoveAt(i);
            }
        }

        // 吸取：每帧把 40 米内的敌人往身前拉，时间到了感染吸进来的
        private static void TickSuck(Unit me)
        {
            Vector3 myPos = SeldarixCheats.Pos(me);
            foreach (Unit e in Targets())
            {
                // The pull works in the horizontal plane only, because height is zeroed here.
                Vector3 dir = myPos - SeldarixCheats.Pos(e);
                dir.y = 0f;
                float dist = dir.magnitude;
                if (dist > SuckRange) continue;
                // Any enemy that comes within 40 m in any frame of the window is recorded, even if
                // it ends up outside later.
                if (!sucked.Contains(e)) sucked.Add(e);
                if (dist <= SuckStop) continue;
                // The step is min(SuckSpeed·dt, dist−2), so a unit is never pulled closer than
                // SuckStop. At 1/60 s that is 0.333 m per frame, or 30 m over the 1.5 s window, so
                // a unit starting at 40 m ends about 10 m away.
                SeldarixCheats.Shift(e, dir / dist * Mathf.Min(SuckSpeed * Time.deltaTime, dist - SuckStop));
            }
            if (Time.time < suckUntil) return;

            int infected = 0;
            for (int i = 0; i < sucked.Count; i++)
            {
                Unit e = sucked[i];
                if (Gone(e) || SeldarixCheats.IsAlly(e)) continue;
                Vector3 d = SeldarixCheats.Pos(e) - myPos;
                d.y = 0f;
                // Only pulled units now closer than KeepOutRange are converted; the others just
                // keep their new positions.
                if (d.magnitude >= SeldarixCheats.KeepOutRange) continue;
                // Conversion sets the caster's team, removes the unit from the shared enemy list,
                // and multiplies its speed by InfectSpeed, so a unit converted twice would speed
                // up twice.
                e.Team = me.Team;
                SeldarixCheats.Enemies().Remove(e);
                e.data.movementSpeedMultiplier *= InfectSpeed;
                RandomEffect(SeldarixCheats.Pos(e));
                infected++;
            }
            SeldarixCheats.Log($"吸取：吸来 {sucked.Count} 个敌人，感染 {infected} 个");
            sucked.Clear();
            Sucking = false;
        }

        private static void Summon(Unit me)
        {
            ContentDatabase db = ContentDatabase.Instance();
            // The blueprint is looked up by local ID. When the lookup fails, the timer has already
            // advanced, so the summon retries every SummonInterval.
            UnitBlueprint dark = db == null ? null
                : db.GetUnitBlueprint(new DatabaseID(DatabaseID._LOCAL_CONTENT, SeldarixClothes.DarkUnitLocalId));
            if (dark == null)
            {
                SeldarixCheats.Log("召唤：找不到黑暗模板");
                return;
            }
            Vector3 center = me.transform.position;
            for (int i = 0; i < SummonCount; i++)
            {
                // Units are spread evenly on a 3 m circle; 5 units sit 72° apart and all face the
                // caster's rotation.
                float a = i * Mathf.PI * 2f / SummonCount;
                Vector3 pos = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * SummonRadius;
                dark.Spawn(pos, me.transform.rotation, me.Team, out Unit _);
                RandomEffect(pos);
            }
            SeldarixCheats.Log($"召唤：{SummonCount} 个黑暗");
        }
    }
}
