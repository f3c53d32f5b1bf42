/*
 * Tests the plugin's guard over "ours", its control of the field and its forced win, with the
 * plugin running as it does in play. Each test builds a field through Game, advances time with
 * Host.Frames, then compares our unit with an enemy that gets the same treatment. Calm gives every
 * enemy huge health and turns off skills, ritual and reaper, so only the guard code changes
 * anything. The SeldarixCheats settings are static and shared by all tests, so Dispose puts the
 * outline width back and clears the field after each test. Most tests end with Game.Restart, so
 * the next test starts from a fresh mode.
 */
using System.Linq;
using System.Reflection;
using BrivaTix.Example;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrivaTix.Tests
{
    /// <summary>J9 保护、J10 场上控制、J11 强制胜利：插件照常运行（CheatsHost 每帧、补丁已打），旁边放一个敌人作对照。</summary>
    public class GuardTests : System.IDisposable
    {
        /// <summary>
        /// xUnit calls Dispose after each test. The outline width goes back to 4 because
        /// RagdollLayerEyesAndOutlineAreKept sets it to 0.
        /// </summary>
        public void Dispose()
        {
            SeldarixCheats.OutlineWidth = 4f;
            Game.Clear();
        }

        /// <summary>
        /// LINQ First throws if no enemy is left, so only call this on a field that has one.
        /// </summary>
        private static Unit Enemy() => SeldarixCheats.Enemies().First(u => u != null);

        /// <summary>
        /// Enemies get 1e6 health so stray damage can't kill the control unit. With skills, ritual
        /// and reaper off, every change a test sees comes from the guard.
        /// </summary>
        private static Unit Calm(params Vector3[] enemies)
        {
            Unit me = Game.Field(enemies);
            foreach (Unit e in SeldarixCheats.Enemies()) e.data.health = 1e6f;
            SeldarixSkills.Enabled = false;
            SeldarixRitual.Enabled = false;
            SeldarixReaper.Enabled = false;
            return me;
        }

        [Fact]
        public void DamageLeavesHealthAndPushesTheAttacker()
        {
            // The single enemy stands 6 m along +x, so a push away from us increases its x.
            Unit me = Calm(new Vector3(6f, 0f, 0f));
            Unit foe = Enemy();
            Game.Battle();
            Vector3 at = SeldarixCheats.Pos(foe);
            // Our unit takes 500 damage with foe as the attacker. Health must stay at 1e9, and the
            // attacker is moved 1.5 further along x and given a positive x velocity, away from us.
            me.data.healthHandler.TakeDamage(500f, Vector3.left, foe, DamageType.Default);
            Assert.Equal(1e9f, me.data.health);
            Assert.Equal(at.x + 1.5f, SeldarixCheats.Pos(foe).x, 3);
            Assert.True(foe.data.mainRig.velocity.x > 0f);
            // In the control case the same hit on the enemy does count: 1e6 − 500.
            foe.data.healthHandler.TakeDamage(500f, Vector3.right, me, DamageType.Default);
            Assert.Equal(1e6f - 500f, foe.data.health);
            Game.Restart();
        }

        [Fact]
        public void DeathDestroyHideAndFreezeAreRefusedForOursOnly()
        {
            Unit me = Calm(new Vector3(8f, 0f, 0f), new Vector3(-8f, 0f, 0f), new Vector3(0f, 0f, 8f));
            Unit[] foes = SeldarixCheats.Enemies().ToArray();
            Game.Battle();
            // The same tampering is done to ours and to foes[0]. On ours every change is undone
            // (kinematic stays false, gravity stays on, renderer and object stay enabled), while
            // on the enemy every change sticks.
            foreach (Unit u in new[] { me, foes[0] })
            {
                Rigidbody rb = u.data.mainRig;
                Renderer r = u.GetComponentInChildren<Renderer>();
                rb.isKinematic = true;
                rb.useGravity = false;
                r.enabled = false;
                u.gameObject.SetActive(false);
                bool ours = u == me;
                Assert.Equal(!ours, rb.isKinematic);
                Assert.Equal(ours, rb.useGravity);
                Assert.Equal(ours, r.enabled);
                Assert.Equal(ours, u.gameObject.activeSelf);
            }
            // Every path to death or removal is tried on ours. foes[1] and foes[2] go through Die
            // and Destroy as controls.
            me.data.healthHandler.Die((Unit)null);
            me.data.healthHandler.Die(true);
            me.DestroyUnit();
            Object.Destroy(me.gameObject);
            me.data.Dead = true;
            foes[1].data.healthHandler.Die((Unit)null);
            Object.Destroy(foes[2].gameObject);
            // Object.Destroy takes effect at the end of a frame, so frames must run before
            // checking. The `== null` checks use Unity's null test, which reports destroyed
            // objects as null.
            Host.Frames(0.1f);
            Assert.True(me != null && !me.data.Dead && !me.dead);
            Assert.True(foes[1] == null && foes[2] == null);
            Game.Restart();
        }

        [Fact]
        public void RagdollLayerEyesAndOutlineAreKept()
        {
            Unit me = Calm();
            Rigidbody[] bodies = me.GetComponentsInChildren<Rigidbody>();
            // After every body part is moved to the ragdoll layer, one short run of frames must
            // bring them all back to UnitLayer.
            foreach (Rigidbody rb in bodies) rb.gameObject.layer = HealthHandler.RagdollLayer;
            Host.Frames(0.05f);
            Assert.All(bodies, rb => Assert.Equal(TabsGame.UnitLayer, rb.gameObject.layer));

            GooglyEye eye = me.GetComponentInChildren<GooglyEye>();
            // The dead-eye sprite is swapped for the open one, and every eye part is scaled to
            // zero.
            Assert.Same(eye.open, eye.dead);
            Assert.All(new[] { eye.open.transform, eye.blink.transform, eye.startle.transform, eye.pupil }, t => Assert.Equal(Vector3.zero, t.localScale));

            Outline o = me.GetComponent<Outline>();
            Assert.Equal(new Color(0xA6 / 255f, 0x4B / 255f, 1f), o.OutlineColor);
            Assert.Equal(4f, o.OutlineWidth);
            Assert.Equal(Outline.Mode.OutlineAll, o.OutlineMode);
            // The outline is applied to ours only. Enemy0 gives null on an empty field, so the
            // check also passes when Calm placed no enemies.
            Assert.Null(Enemy0()?.GetComponent<Outline>());

            // With width 0, a unit placed afterwards gets no Outline component at all, even after
            // 0.6 s.
            SeldarixCheats.OutlineWidth = 0f;
            Game.Clear();
            Unit plain = Game.PlaceOurs(Vector3.zero);
            Host.Frames(0.6f);
            Assert.Null(plain.GetComponent<Outline>());
        }

        /// <summary>
        /// Returns null when there are no enemies; unlike Enemy, it does not throw.
        /// </summary>
        private static Unit Enemy0() => SeldarixCheats.Enemies().FirstOrDefault();

        [Fact]
        public void SecondOursIsRemovedAndPlayerRemovalGoesThrough()
        {
            Unit me = Calm();
            // A second unit of ours placed at (4,0,4) is removed within 0.6 s of battle, leaving
            // exactly one unit for which IsOurs is true.
            Unit second = Game.PlaceOurs(new Vector3(4f, 0f, 4f));
            Game.Battle(0.6f);
            Assert.True(second == null);
            Assert.Single(Object.FindObjectsOfType<Unit>(), SeldarixCheats.IsOurs);

            // Removal by the placement brush is allowed. After 1.5 s the unit is gone and
            // FirstOurs finds nothing.
            UnitPlacementBrush.RemoveUnit(me);
            Host.Frames(1.5f);
            Assert.True(me == null);
            Assert.Null(SeldarixCheats.FirstOurs());
        }

        [Fact]
        public void DestroyedInGameplayRespawnsWhereItWasPlacedAndForcesTheWin()
        {
            Game.Clear();
            Unit me = Game.PlaceOurs(new Vector3(3f, 0f, -2f));
            Unit foe = Game.PlaceEnemy(new Vector3(20f, 0f, 0f));
            Host.Frames(0.6f);
            // The unit is shifted away from where it was placed, so the respawn check below proves
            // the placement spot (3,0,-2) is used, not the last position.
            SeldarixCheats.Shift(me, new Vector3(5f, 0f, 5f));
            // Without ReleaseProtection, Object.Destroy would be refused, as in
            // DeathDestroyHideAndFreezeAreRefusedForOursOnly.
            SeldarixCheats.ReleaseProtection(me.gameObject);
            Object.Destroy(me.gameObject);
            Host.Frames(0.05f);
            // Losing ours during gameplay removes the enemy, sets Red as winner and respawns ours
            // at (3,0,-2).
            Assert.True(me == null && foe == null);
            Assert.Equal(Team.Red, Host.Mode.Winner);
            Unit again = SeldarixCheats.FirstOurs();
            Assert.Equal(new Vector3(3f, 0f, -2f), again.transform.position);
        }

        [Fact]
        public void EnemiesAreKeptOutAndStripedOfTheirApproach()
        {
            Game.Clear();
            Unit me = Game.PlaceOurs(Vector3.zero);
            // The enemy stands 3 m away and is driven toward us, both by input (-1,0,1) and by a
            // velocity of -4 on x.
            Unit foe = Game.PlaceEnemy(new Vector3(3f, 0f, 0f));
            foe.data.input.inputDirection = new Vector3(-1f, 0f, 1f);
            foe.data.mainRig.velocity = new Vector3(-4f, 0f, 0f);
            Host.Frames(0.6f);
            Vector3 d = SeldarixCheats.Pos(foe) - SeldarixCheats.Pos(me);
            // Expected after 0.6 s: the enemy is pushed out to 5.25 m flat distance, the toward-us
            // x part of its input is removed leaving (0,0,1), and its velocity is zeroed.
            Assert.Equal(5.25f, new Vector3(d.x, 0f, d.z).magnitude, 3);
            Assert.Equal(new Vector3(0f, 0f, 1f), foe.data.input.inputDirection);
            Assert.Equal(Vector3.zero, foe.data.mainRig.velocity);
        }

        /// <summary>
        /// Builds a bare object at pos with a 0.1-radius sphere collider and a T component, giving
        /// the guard a moving body to react to.
        /// </summary>
        private static T Flying<T>(string name, Vector3 pos) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            go.AddComponent<SphereCollider>().radius = 0.1f;
            return go.AddComponent<T>();
        }

        [Fact]
        public void ProjectilesAreTurnedAwayAndFastBodiesDodged()
        {
            Unit me = Calm();
            Vector3 c = SeldarixCheats.Pos(me);
            // The arrow starts 4 m along +x moving at -30. The spear starts 4 m along -z moving at
            // +60. Both head at us.
            var slow = Flying<MoveTransform>("Arrow", c + new Vector3(4f, 0.5f, 0f));
            slow.velocity = new Vector3(-30f, 0f, 0f);
            var fast = Flying<MoveTransform>("Spear", c + new Vector3(0f, 0.5f, -4f));
            fast.velocity = new Vector3(0f, 0f, 60f);
            foreach (var m in new[] { slow, fast }) m.gameObject.AddComponent<ProjectileHit>().team = Team.Blue;
            Host.Frames(0.02f);
            // The slower one is reversed and scaled by 1.5 (-30 → 45), and its ProjectileHit team
            // is cleared. The faster one is only reversed (60 → -60).
            Assert.Equal(new Vector3(45f, 0f, 0f), slow.velocity);
            Assert.Equal(new Vector3(0f, 0f, -60f), fast.velocity);
            Assert.Null(slow.GetComponent<ProjectileHit>().team);
            // Both are destroyed and a frame run lets the destruction land before the rock part
            // starts.
            Object.Destroy(slow.gameObject);
            Object.Destroy(fast.gameObject);
            Host.Frames(0.02f);

            c = SeldarixCheats.Pos(me);
            // A plain rigidbody 5 m out, moving at -20 toward us, must make ours sidestep exactly
            // 2 m along z with no movement on x.
            var rock = Flying<Rigidbody>("Rock", c + new Vector3(5f, 1f, 0f));
            rock.velocity = new Vector3(-20f, 0f, 0f);
            Host.Frames(0.02f);
            Vector3 step = SeldarixCheats.Pos(me) - c;
            Assert.Equal(0f, step.x, 3);
            Assert.Equal(2f, Mathf.Abs(step.z), 3);
            Object.Destroy(rock.gameObject);
            Game.Restart();
        }

        [Fact]
        public void FallenOrLostIsPutBackAboveItsLastSafeSpot()
        {
            Unit me = Calm();
            Vector3 spot = SeldarixCheats.Pos(me);
            // The torso offset from the main rig is recorded so the test can check that the whole
            // body is moved as one piece.
            Vector3 torso = me.data.torso.position - me.data.mainRig.position;
            // Dropped 600 m, the unit is put back 1.5 above the spot, keeping its torso offset.
            SeldarixCheats.Shift(me, new Vector3(0f, -600f, 0f));
            Host.Frames(0.02f);
            Assert.Equal(spot + Vector3.up * 1.5f, SeldarixCheats.Pos(me));
            Assert.Equal(0f, (me.data.torso.position - me.data.mainRig.position - torso).magnitude, 3);
            // A NaN position also triggers the reset. The last safe spot is now spot + 1.5, so 1.5
            // more above it gives spot + 3.
            me.data.mainRig.position = new Vector3(float.NaN, 0f, 0f);
            Host.Frames(0.02f);
            Assert.Equal(spot + Vector3.up * 3f, SeldarixCheats.Pos(me));
            Game.Restart();
        }

        [Fact]
        public void EveryWinGoesToOursAndOtherWinnersAreCleared()
        {
            Unit me = Calm(new Vector3(20f, 0f, 0f), new Vector3(-20f, 0f, 0f));
            Unit[] foes = SeldarixCheats.Enemies().ToArray();
            Game.Battle();
            BaseGameMode mode = Host.Mode;
            // A win for Blue is turned into a win for Red with message "6767". A win for Red keeps
            // Red with message "67".
            mode.DecideWinner(Team.Blue, "Blue");
            Assert.Equal((Team?)Team.Red, mode.Winner);
            Assert.Equal("6767", mode.WinnerMessage);
            mode.DecideWinner(Team.Red, "Red");
            Assert.Equal("67", mode.WinnerMessage);

            // After the reset, our unit dying must not decide any winner.
            mode.ResetWinner();
            ((UnitCreatorGameMode)mode).OnUnitDied(me);
            Assert.Null(mode.Winner);

            // The private OnWinnerDecided is reached by reflection. A Blue win through it ends, a
            // few frames later, with every enemy destroyed and Red as winner.
            typeof(SandboxGameMode).GetMethod("OnWinnerDecided", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mode, new object[] { Team.Blue });
            Host.Frames(0.02f);
            Assert.All(foes, u => Assert.True(u == null));
            Assert.Equal((Team?)Team.Red, mode.Winner);
            Game.Restart();
        }
    }
}
