/*
 * Runs four timed field abilities from Tick, which is called with the caster unit. Each Tick first
 * advances ongoing effects (holds, silences, marks), then fires any ability whose own next-time
 * has come. Resonance pins nearby non-ally enemies by shifting them back to an anchor every tick.
 * SilenceField sets attackSpeedMultiplier to 0 and reapplies it each tick until expiry, then
 * restores the saved value. ApplyMark drains a random enemy periodically, and SoulPull moves the
 * farthest enemy in front of the caster. Reset restores attack speeds and clears effects and
 * timers.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace BrivaTix
{
    /// 作战回合领域类技能。
    /// `怨念`按各自间隔施放：
    ///   ① 共鸣 — 钉住附近 9 米内的敌人 1.5 秒（每帧拉回锚点位置）
    ///   ② 禁武 — 全场敌人强制 0 攻速 2.5 秒（attackSpeedMultiplier）
    ///   ③ 怨念标记 — 随机给一个敌人打标记，5 秒内每 0.8 秒掉血
    ///   ④ 归魂 — 拽最远的敌人到我面前 6 米
    ///
    /// Reset() 在回合/开局时清空活状态，避免状态残留。
    public static class SeldarixRitual
    {
        public static bool Enabled = true;
        /// <summary>
        /// Each interval is clamped to at least 1 second when it is rescheduled.
        /// </summary>
        public static float ResonanceInterval = 6f;
        public static float SilenceInterval = 12f;
        public static float MarkInterval = 4f;
        public static float SoulPullInterval = 9f;

        private const float ResonanceRange = 9f;
        private const float ResonanceHold = 1.5f;
        private const float SilenceDuration = 2.5f;
        private const float MarkDuration = 5f;
        private const float MarkTick = 0.8f;
        /// <summary>
        /// Fraction of current health taken per tick, with a floor of 50 applied in TickMarks.
        /// </summary>
        private const float MarkFraction = 0.08f;
        private const float SoulPullDistance = 6f;

        private class Hold { public Unit U; public Vector3 Anchor; public float Until; }
        /// <summary>
        /// Restore holds the multiplier read just before it was set to 0.
        /// </summary>
        private class Silence { public Unit U; public float Until; public float Restore; }
        private class Mark { public Unit U; public float Until; public float Next; }

        private static readonly List<Hold> holds = new List<Hold>();
        private static readonly List<Silence> silences = new List<Silence>();
        private static readonly List<Mark> marks = new List<Mark>();

        /// <summary>
        /// Timers start at 0, so every ability fires on the first Tick.
        /// </summary>
        private static float resonanceNext, silenceNext, markNext, pullNext;

        public static void Tick(Unit me)
        {
            if (!Enabled || me == null || me.data == null) return;

            // Ongoing effects advance before new casts, so a hold or mark added below first acts
            // on the next Tick.
            TickHolds();
            TickSilences();
            TickMarks(me);

            if (Time.time >= resonanceNext)
            {
                resonanceNext = Time.time + Mathf.Max(1f, ResonanceInterval);
                Resonance(me);
            }
            if (Time.time >= silenceNext)
            {
                silenceNext = Time.time + Mathf.Max(1f, SilenceInterval);
                SilenceField(me);
            }
            if (Time.time >= markNext)
            {
                markNext = Time.time + Mathf.Max(1f, MarkInterval);
                ApplyMark(me);
            }
            if (Time.time >= pullNext)
            {
                pullNext = Time.time + Mathf.Max(1f, SoulPullInterval);
                SoulPull(me);
            }
        }

        public static void Reset()
        {
            // When no effect is active the method returns here, so the timers keep their values.
            if (holds.Count == 0 && silences.Count == 0 && marks.Count == 0) return;
            // Attack speeds are restored before the list is cleared, or silenced enemies would
            // stay at 0.
            for (int i = 0; i < silences.Count; i++) Restore(silences[i]);
            holds.Clear(); silences.Clear(); marks.Clear();
            resonanceNext = 0f; silenceNext = 0f; markNext = 0f; pullNext = 0f;
        }

        private static void Resonance(Unit me)
        {
            Vector3 myPos = SeldarixCheats.Pos(me);
            var enemies = SeldarixCheats.Enemies();
            if (enemies.Count == 0) return;

            int touched = 0;
            // Squared range (81); an enemy exactly 9 m away is still included because the test is
            // strictly greater-than.
            float best = ResonanceRange * ResonanceRange;
            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                if (e == null || e.data == null) continue;
                if (SeldarixCheats.IsAlly(e)) continue;
                if ((SeldarixCheats.Pos(e) - myPos).sqrMagnitude > best) continue;

                bool exists = false;
                for (int k = 0; k < holds.Count; k++)
                    if (holds[k].U == e) { holds[k].Until = Time.time + ResonanceHold; exists = true; break; }
                if (exists) { touched++; continue; }

                holds.Add(new Hold { U = e, Anchor = SeldarixCheats.Pos(e), Until = Time.time + ResonanceHold });
                touched++;
            }

            if (touched > 0)
            {
                SeldarixSkills.RandomEffect(myPos);
                SeldarixCheats.Log($"共鸣脉冲：钉住 {touched} 个敌人 {ResonanceHold:F1} 秒");
            }
        }

        private static void TickHolds()
        {
            for (int i = holds.Count - 1; i >= 0; i--)
            {
                var h = holds[i];
                if (h.U == null || h.U.data == null || Time.time >= h.Until)
                {
                    holds.RemoveAt(i); continue;
                }
                Vector3 delta = h.Anchor - SeldarixCheats.Pos(h.U);
                // 0.0004 is 0.02 squared, so drift under 2 cm is not corrected.
                if (delta.sqrMagnitude > 0.0004f)
                    SeldarixCheats.Shift(h.U, delta);
            }
        }

        private static void SilenceField(Unit me)
        {
            var enemies = SeldarixCheats.Enemies();
            if (enemies.Count == 0) return;
            int n = 0;
            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                if (e == null || e.data == null) continue;
                if (SeldarixCheats.IsAlly(e)) continue;

                bool dup = false;
                // Already silenced enemies are skipped, so Restore never records the 0 that
                // silencing set.
                for (int k = 0; k < silences.Count; k++) if (silences[k].U == e) { dup = true; break; }
                if (dup) continue;

                var wh = e.GetComponent<WeaponHandler>();
                if (wh == null) continue;
                float old = wh.attackSpeedMultiplier;
                silences.Add(new Silence { U = e, Until = Time.time + SilenceDuration, Restore = old });
                wh.attackSpeedMultiplier = 0f;
                n++;
            }
            if (n > 0)
            {
                SeldarixSkills.RandomEffect(SeldarixCheats.Pos(me));
                SeldarixCheats.Log($"禁武领域：全场 {n} 个敌人 {SilenceDuration:F1} 秒无法攻击");
            }
        }

        private static void TickSilences()
        {
            for (int i = silences.Count - 1; i >= 0; i--)
            {
                var s = silences[i];
                if (s.U == null || s.U.data == null) { silences.RemoveAt(i); continue; }
                if (Time.time >= s.Until) { Restore(s); silences.RemoveAt(i); continue; }
                var wh = s.U.GetComponent<WeaponHandler>();
                // Reapplied every tick, so a multiplier changed elsewhere during the silence is
                // set back to 0.
                if (wh != null) wh.attackSpeedMultiplier = 0f;
            }
        }

        private static void Restore(Silence s)
        {
            if (s == null || s.U == null) return;
            try
            {
                var wh = s.U.GetComponent<WeaponHandler>();
                // A saved value of 0 or less restores 1 instead.
                if (wh != null) wh.attackSpeedMultiplier = (s.Restore > 0f ? s.Restore : 1f);
            }
            catch { }
        }

        private static void ApplyMark(Unit me)
        {
            var enemies = SeldarixCheats.Enemies();
            if (enemies.Count == 0) return;
            Unit pick = null;
            // Up to ten random draws with replacement. If all of them hit allies, nulls or marked
            // units, nothing is marked, and the timer has still advanced.
            for (int tries = 0; tries < 10; tries++)
            {
                var e = enemies[UnityEngine.Random.Range(0, enemies.Count)];
                if (e == null || e.data == null) continue;
                if (SeldarixCheats.IsAlly(e)) continue;
                bool dup = false;
                for (int k = 0; k < marks.Count; k++) if (marks[k].U == e) { dup = true; break; }
                if (dup) continue;
                pick = e;
                break;
            }
            if (pick == null) return;
            // Next set to now makes the first damage land on the next TickMarks.
            marks.Add(new Mark { U = pick, Until = Time.time + MarkDuration, Next = Time.time });
            SeldarixSkills.RandomEffect(SeldarixCheats.Pos(pick));
            SeldarixCheats.Log($"怨念标记：{pick.name} 持续 {MarkDuration:F0} 秒掉血");
        }

        private static void TickMarks(Unit me)
        {
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                var m = marks[i];
                if (m.U == null || m.U.data == null || Time.time >= m.Until) { marks.RemoveAt(i); continue; }
                if (Time.time < m.Next) continue;
                m.Next = Time.time + MarkTick;
                float hp = m.U.data.health;
                // For example, health 2000 takes 160 per tick and health 300 takes 50. With ticks
                // every 0.8 s over 5 s, that is about seven hits.
                float dmg = Mathf.Max(50f, hp * MarkFraction);
                SeldarixSkills.Damage(m.U, dmg, me);
                SeldarixSkills.RandomEffect(SeldarixCheats.Pos(m.U));
            }
        }

        private static void SoulPull(Unit me)
        {
            Vector3 myPos = SeldarixCheats.Pos(me);
            var enemies = SeldarixCheats.Enemies();
            if (enemies.Count == 0) return;
            Unit target = null;
            // Starting at −1 lets any enemy, even one at distance 0, become the target; ties keep
            // the first one found.
            float far = -1f;
            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                if (e == null || e.data == null) continue;
                if (SeldarixCheats.IsAlly(e)) continue;
                float d2 = (SeldarixCheats.Pos(e) - myPos).sqrMagnitude;
                if (d2 <= far) continue;
                far = d2; target = e;
            }
            if (target == null) return;
            Vector3 dir = SeldarixCheats.Pos(target) - myPos;
            dir.y = 0f;
            // When the target is within 0.1 m horizontally, world forward is used, so Normalize
            // never gets a near-zero vector.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            Vector3 goal = myPos + dir * SoulPullDistance;
            // The target keeps its own height; only its horizontal position is moved to 6 m from
            // the caster.
            goal.y = SeldarixCheats.Pos(target).y;
            SeldarixSkills.RandomEffect(SeldarixCheats.Pos(target));
            SeldarixCheats.Shift(target, goal - SeldarixCheats.Pos(target));
            SeldarixSkills.RandomEffect(goal);
            SeldarixCheats.Log($"归魂：把 {target.name} 拽到面前 {SoulPullDistance:F0} 米");
        }
    }
}
