/*
 * Tests skills, ritual and reaper wings with the plugin driving each frame. Quiet places our unit
 * and enemies, then zeroes every skill count and turns off ritual and reaper. Battle enters battle
 * and pushes every timer a test doesn't keep to float.MaxValue, so only one effect fires. Dispose
 * resets the ritual timers to 0 because they are static and persist between tests.
 */
using System;
using System.Linq;
using BrivaTix.Example;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrivaTix.Tests
{
    /// <summary>J12 技能、J13 仪式、J14 死神之翼：怨念V2 在场、开战，由 CheatsHost 驱动。</summary>
    public class SkillTests : IDisposable
    {
        /// <summary>
        /// Names of the ritual's static next-fire timers, set by reflection.
        /// </summary>
        private static readonly string[] RitualTimers = { "resonanceNext", "silenceNext", "markNext", "pullNext" };

        /// <summary>只留下要测的那一项：其它技能、仪式、死神之翼都关掉。</summary>
        private static Unit Quiet(params Vector3[] enemies)
        {
            Unit me = Game.Field(enemies);
            // With counts at zero, no skill fires until a test raises one.
            SeldarixSkills.SkyCount = 0;
            SeldarixSkills.MissileCount = 0;
            SeldarixSkills.SummonCount = 0;
            SeldarixRitual.Enabled = false;
            SeldarixReaper.Enabled = false;
            return me;
        }

        private static void Battle(params string[] keepRitual)
        {
            Host.States.EnterBattleState();
            // Setting the suck timer to MaxValue means suck never comes due unless a test sets it
            // back to 0.
            Game.SetStatic(typeof(SeldarixSkills), "suckNext", float.MaxValue);
            foreach (string t in RitualTimers.Except(keepRitual)) Game.SetStatic(typeof(SeldarixRitual), t, float.MaxValue);
        }

        public void Dispose()
        {
            foreach (string t in RitualTimers) Game.SetStatic(typeof(SeldarixRitual), t, 0f);
            Game.Clear();
            Game.Restart();
        }

        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        private static float Flat(Unit a, Unit b)
        {
            Vector3 d = SeldarixCheats.Pos(a) - SeldarixCheats.Pos(b);
            d.y = 0f;
            return d.magnitude;
        }

        /// <summary>
        /// FindObjectsOfType skips inactive objects, so only live orbs are counted.
        /// </summary>
        private static int Orbs() => Object.FindObjectsOfType<GameObject>().Count(g => g.name == "SeldarixOrb");

        [Fact]
        public void SkyStrikeFallsAndKillsEnemiesNearItsTarget()
        {
            Quiet();
            // The two enemies stand about 1.4 m apart, close enough for one strike to hit both.
            Unit a = Game.PlaceEnemy(new Vector3(20f, 0f, 0f)), b = Game.PlaceEnemy(new Vector3(21f, 0f, 1f));
            Host.Frames(0.6f);
            SeldarixSkills.SkyCount = 1;
            Battle();
            Host.Frames(0.4f);
            // After 0.4 s the orb is falling and both enemies are still alive. Within 0.6 s more,
            // both are dead.
            Assert.Equal(1, Orbs());
            Assert.True(a != null && b != null);
            Host.Frames(0.6f);
            Assert.True(a == null && b == null);
        }

        [Fact]
        public void MissilesKillTheNearest()
        {
            // Enemies stand 10, 12 and 30 m away. Two missiles take the two nearest, and the one
            // at 30 m is the only enemy left.
            Quiet(new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 12f), new Vector3(-30f, 0f, 0f));
            Unit far = Object.FindObjectsOfType<Unit>().Single(u => SeldarixCheats.Pos(u).x < -20f);
            SeldarixSkills.MissileCount = 2;
            Battle();
            Host.Frames(0.1f);
            Assert.Equal(2, Orbs());
            Host.Frames(1.2f);
            Assert.Equal(new[] { far }, SeldarixCheats.Enemies().Where(u => u != null).ToArray());
        }

        [Fact]
        public void SuckPullsEnemiesInAndInfectsThem()
        {
            Unit me = Quiet(new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, -15f));
            Unit[] foes = SeldarixCheats.Enemies().ToArray();
            Battle();
            // Setting suckNext to 0 makes suck fire on the next frame.
            Game.SetStatic(typeof(SeldarixSkills), "suckNext", 0f);
            Host.Frames(1f);
            Assert.True(SeldarixSkills.Sucking);
            // Within 1 s both enemies are pulled to about 2 m. After 0.6 s more the suck has ended
            // and they have joined Red with speed ×13.
            Assert.All(foes, u => Assert.InRange(Flat(u, me), 1.9f, 2.1f));
            Host.Frames(0.6f);
            Assert.False(SeldarixSkills.Sucking);
            Assert.All(foes, u => Assert.Equal(Team.Red, u.Team));
            Assert.All(foes, u => Assert.Equal(13f, u.data.movementSpeedMultiplier));
            Assert.All(foes, u => Assert.True(SeldarixCheats.IsAlly(u)));
            Assert.Empty(foes.Intersect(SeldarixCheats.Enemies()));
        }

        [Fact]
        public void SummonPutsDarkUnitsOnMyTeam()
        {
            Unit me = Quiet(new Vector3(30f, 0f, 0f));
            // Three "黑暗" units join Red, each 3 m from ours.
            SeldarixSkills.SummonCount = 3;
            Battle();
            Host.Frames(0.1f);
            Unit[] dark = Object.FindObjectsOfType<Unit>().Where(u => u.unitBlueprint.Name == "黑暗").ToArray();
            Assert.Equal(3, dark.Length);
            Assert.All(dark, u => Assert.Equal(Team.Red, u.Team));
            Assert.All(dark, u => Assert.Equal(3f, (u.transform.position - me.transform.position).magnitude, 2));
        }

        [Fact]
        public void SkillsOffLeavesOnlyTheRitual()
        {
            // Uses Field rather than Quiet, so the ritual stays on. After 2 s the enemies are
            // alive and Blue, no skill has acted, and only the ritual's silence shows, as an
            // attack speed of 0.
            Game.Field(new Vector3(10f, 0f, 0f), new Vector3(-20f, 0f, 0f));
            Unit[] foes = SeldarixCheats.Enemies().ToArray();
            foreach (Unit u in foes) u.data.health = 1e6f;
            SeldarixSkills.Enabled = false;
            SeldarixReaper.Enabled = false;
            Host.States.EnterBattleState();
            Host.Frames(2f);
            Assert.All(foes, u => Assert.True(u != null && u.Team == Team.Blue));
            Assert.Equal(0, Orbs());
            Assert.False(SeldarixSkills.Sucking);
            Assert.DoesNotContain(Object.FindObjectsOfType<Unit>(), u => u.unitBlueprint.Name == "黑暗");
            Assert.All(foes, u => Assert.Equal(0f, u.GetComponent<WeaponHandler>().attackSpeedMultiplier));
        }

        [Fact]
        public void HousekeepOutsideBattleStopsSuckAndOrbs()
        {
            Quiet(new Vector3(30f, 0f, 0f));
            SeldarixSkills.MissileCount = 1;
            Battle();
            Game.SetStatic(typeof(SeldarixSkills), "suckNext", 0f);
            Host.Frames(0.2f);
            Assert.True(SeldarixSkills.Sucking);
            Assert.Equal(1, Orbs());
            // Entering placement ends the suck and removes the orbs within 0.05 s.
            Host.States.EnterPlacementState();
            Host.Frames(0.05f);
            Assert.False(SeldarixSkills.Sucking);
            Assert.Equal(0, Orbs());
        }

        [Fact]
        public void ResonanceHoldsEnemiesInPlace()
        {
            Quiet(new Vector3(7f, 0f, 0f));
            Unit foe = SeldarixCheats.Enemies()[0];
            SeldarixRitual.Enabled = true;
            Battle("resonanceNext");
            Host.Frames(0.1f);
            Vector3 anchor = SeldarixCheats.Pos(foe);
            // During resonance a 2 m shift is undone within 0.1 s. After 1.5 s more the hold has
            // ended and the shift sticks.
            SeldarixCheats.Shift(foe, new Vector3(0f, 0f, 2f));
            Host.Frames(0.1f);
            Assert.Equal(anchor, SeldarixCheats.Pos(foe));
            Host.Frames(1.5f);
            SeldarixCheats.Shift(foe, new Vector3(0f, 0f, 2f));
            Host.Frames(0.1f);
            Assert.Equal(anchor + new Vector3(0f, 0f, 2f), SeldarixCheats.Pos(foe));
        }

        [Fact]
        public void SilenceStopsAttacksThenRestoresThem()
        {
            Quiet(new Vector3(20f, 0f, 0f), new Vector3(-20f, 0f, 0f));
            Unit[] foes = SeldarixCheats.Enemies().ToArray();
            // The first enemy starts at 1.5 and the second at 1. After silence ends each gets its
            // own earlier value back, so the values are kept per unit.
            foes[0].GetComponent<WeaponHandler>().attackSpeedMultiplier = 1.5f;
            SeldarixRitual.Enabled = true;
            Battle("silenceNext");
            Host.Frames(2.4f);
            Assert.All(foes, u => Assert.Equal(0f, u.GetComponent<WeaponHandler>().attackSpeedMultiplier));
            Host.Frames(0.2f);
            Assert.Equal(1.5f, foes[0].GetComponent<WeaponHandler>().attackSpeedMultiplier);
            Assert.Equal(1f, foes[1].GetComponent<WeaponHandler>().attackSpeedMultiplier);
        }

        [Fact]
        public void MarkTakesEightPercentButAtLeastFifty()
        {
            Quiet(new Vector3(20f, 0f, 0f));
            Unit foe = SeldarixCheats.Enemies()[0];
            foe.data.health = 1000f;
            SeldarixRitual.Enabled = true;
            Battle("markNext");
            Host.Frames(0.1f);
            // 8% of 1000 is 80, giving 920. 8% of 400 is only 32, so the 50 minimum applies: 400 −
            // 50 = 350.
            Assert.Equal(920f, foe.data.health, 2);
            foe.data.health = 400f;
            Host.Frames(0.8f);
            Assert.Equal(350f, foe.data.health, 2);
        }

        [Fact]
        public void SoulPullDragsTheFarthestToSixMetres()
        {
            Unit me = Quiet(new Vector3(10f, 0f, 0f), new Vector3(-30f, 0f, 0f));
            Unit near = SeldarixCheats.Enemies().Single(u => SeldarixCheats.Pos(u).x > 0f);
            Unit far = SeldarixCheats.Enemies().Single(u => SeldarixCheats.Pos(u).x < 0f);
            SeldarixRitual.Enabled = true;
            Battle("pullNext");
            Host.Frames(0.1f);
            // The enemy at 30 m is dragged to 6 m and stays on the -x side. The enemy at 10 m is
            // untouched.
            Assert.Equal(6f, Flat(far, me), 2);
            Assert.True(SeldarixCheats.Pos(far).x < 0f);
            Assert.Equal(10f, Flat(near, me), 2);
        }

        [Fact]
        public void RitualResetOutsideBattleRestoresSilenced()
        {
            Quiet(new Vector3(20f, 0f, 0f));
            Unit foe = SeldarixCheats.Enemies()[0];
            SeldarixRitual.Enabled = true;
            Battle("silenceNext");
            Host.Frames(0.2f);
            Assert.Equal(0f, foe.GetComponent<WeaponHandler>().attackSpeedMultiplier);
            // Leaving battle puts the silenced multiplier back from 0 to 1.
            Host.States.EnterPlacementState();
            Host.Frames(0.05f);
            Assert.Equal(1f, foe.GetComponent<WeaponHandler>().attackSpeedMultiplier);
        }

        [Fact]
        public void ReaperWingsOpenAtPlacementAndReapTheNearestInRange()
        {
            // Enemies stand 10, 20 and 70 m away. The wings are attached during placement with
            // unit set to ours.
            Unit me = Quiet(new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 20f), new Vector3(70f, 0f, 0f));
            SeldarixReaper.Enabled = true;
            Host.Frames(0.1f);
            Transform wings = me.transform.Find("SeldarixReaperWings");
            Assert.Same(me, wings.GetComponent<ReaperWings>().unit);
            Unit[] foes = SeldarixCheats.Enemies().OrderBy(u => Flat(u, me)).ToArray();
            Battle();
            Host.Frames(0.1f);
            // The nearest dies at once and the next within 1 s. The enemy at 70 m survives 2 s
            // more, so it lies out of range.
            Assert.True(foes[0] == null && foes[1] != null);
            Host.Frames(1f);
            Assert.True(foes[1] == null);
            Host.Frames(2f);
            Assert.True(foes[2] != null);
        }

        [Fact]
        public void MissingWingsPrefabWarnsOnceAndTurnsOff()
        {
            GameObject prefab = Resources.Load<GameObject>("Moves/Move_ReaperWings");
            try
            {
                Game.Clear();
                // Unregistering and renaming the prefab hides it from every lookup. Clearing the
                // cached prefab forces a new lookup, which warns once and switches the reaper off.
                Resources.Register("Moves/Move_ReaperWings", null);
                prefab.name = "Moved";
                Game.SetStatic(typeof(SeldarixReaper), "prefab", null);
                int before = Game.LogCount("没找到 Move_ReaperWings，死神之翼跳过");
                Game.PlaceOurs(Vector3.zero);
                Host.Frames(1f);
                Assert.False(SeldarixReaper.Enabled);
                Assert.Equal(before + 1, Game.LogCount("没找到 Move_ReaperWings，死神之翼跳过"));
            }
            finally
            {
                // The prefab's name and registration are restored so later tests can find it.
                prefab.name = "Move_ReaperWings";
                Resources.Register("Moves/Move_ReaperWings", prefab);
            }
        }
    }
}
