/*
 * Integration tests drive the plugin through the shared Game harness: each test reads or edits the
 * on-disk config and plugin folder, restarts the game so the plugin reloads, then checks the
 * registered blueprint, its faction, clothes, icons and sounds. The tests change shared files,
 * static fields and the content database, so each one puts them back in a finally block, often
 * with another Restart, so that later tests start from the default state. Game.SetStatic clears
 * cached statics so that a restart repeats work the plugin would otherwise skip.
 */
using System;
using System.IO;
using System.Linq;
using BrivaTix.Example;
using DM;
using Landfall.TABS;
using SLMA.UPool;
using TFBGames;
using UnityEngine;
using Xunit;

namespace BrivaTix.Tests
{
    /// <summary>J1 加载、J2 注册、J3 图标、J4 服装、J5 音效。</summary>
    public class StartTests
    {
        /// <summary>
        /// The renderer material of this local-content body is the one the registered unit base
        /// must share.
        /// </summary>
        private static readonly DatabaseID DarkBody = new DatabaseID(DatabaseID._LOCAL_CONTENT, TabsGame.DarkBodyId);

        [Fact]
        public void LoadWritesConfigAndResourcesAndRereadsEdits()
        {
            string cfg = File.ReadAllText(Game.Config);
            foreach (string entry in new[] { "[音效]", "来源 = 宙斯", "## 宙斯 / 无尽深渊 / 原生", "[音乐]", "重播间隔 = 2", "[描边]", "颜色 = A64BFF",
                "[圆环]", "贴图 = assets/tex/cs_warn_circle.png", "[技能]", "天降数量 = 5", "[召唤]", "数量 = 5", "[仪式]", "归魂间隔 = 9",
                "[死神之翼]", "搜索半径 = 60" })
                Assert.Contains(entry, cfg);
            // Counting lines that contain " = " fixes the number of written config keys at 32, so
            // adding or removing a key means changing this number.
            Assert.Equal(32, cfg.Split('\n').Count(l => l.Contains(" = ")));

            string seldarix = Path.Combine(Game.Plugins, "seldarix");
            foreach (string f in new[] { "clothes.txt", "dark.unit", "unit_icon.png", "faction_icon.png", "bgm.ogg", "readme.txt" })
                Assert.True(File.Exists(Path.Combine(seldarix, f)), f);

            // The original bytes are kept so the finally block can restore the file exactly,
            // whatever the test wrote.
            byte[] clothes = File.ReadAllBytes(Path.Combine(seldarix, "clothes.txt"));
            try
            {
                File.Delete(Path.Combine(seldarix, "dark.unit"));
                File.WriteAllText(Path.Combine(seldarix, "clothes.txt"), "Edited|1\n");
                Game.SetConfig("技能", "天降数量", "99");
                Game.SetConfig("音乐", "音量", "0.25");
                // Resetting ensured makes the restart write resources again, which must recreate
                // the deleted dark.unit while keeping the edited clothes.txt.
                Game.SetStatic(typeof(SeldarixResources), "ensured", false);
                Game.Restart();
                Assert.True(File.Exists(Path.Combine(seldarix, "dark.unit")));
                Assert.Equal("Edited|1\n", File.ReadAllText(Path.Combine(seldarix, "clothes.txt")));
                // The config asks for 99, but the skill reads 12, so the loaded value is capped:
                // 99 becomes 12.
                Assert.Equal(12, SeldarixSkills.SkyCount);
                Assert.Equal(0.25f, SeldarixPlugin.BgmVolume);
            }
            finally
            {
                File.WriteAllBytes(Path.Combine(seldarix, "clothes.txt"), clothes);
                Game.SetConfig("技能", "天降数量", "5");
                Game.SetConfig("音乐", "音量", "0.5");
                // Restarting after the restore reloads the defaults (5 and 0.5), so later tests do
                // not see 12 or 0.25.
                Game.Restart();
            }
        }

        [Fact]
        public void RegisterBuildsTheUnitInFactionAAA()
        {
            UnitBlueprint bp = Game.Ours;
            // The blueprint has extreme values: a health of 1e9, an infinite damage multiplier and
            // the lowest int cost.
            Assert.Equal(1e9f, bp.health);
            Assert.True(float.IsPositiveInfinity(bp.damageMultiplier));
            Assert.Equal(int.MinValue, bp.cost);
            Assert.Equal(1.3f, bp.sizeMultiplier);
            Assert.True(bp.forceNoRandomSize);
            Assert.Null(bp.LeftWeapon);
            Assert.Null(bp.RightWeapon);
            // The unit base is the pooled object under "怨念V2" and stays inactive, so it works only
            // as a template.
            Assert.Same(MyPool.Objects["怨念V2"], bp.UnitBase);
            Assert.False(bp.UnitBase.activeSelf);
            Material dark = ContentDatabase.Instance().GetGameObject(DarkBody).GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            Assert.Same(dark, bp.UnitBase.GetComponentInChildren<MeshRenderer>(true).sharedMaterial);
            AssertFirstAndOnce(bp);
            Assert.Contains("注册完成：派系 AAA / 兵种 怨念V2", Game.Log);
        }

        /// <summary>
        /// Checks that the blueprint is the first unit of AAA, that only one unit has its name, and
        /// that only one AAA faction exists, so registering again must reuse the faction and not
        /// add a second copy.
        /// </summary>
        private static void AssertFirstAndOnce(UnitBlueprint bp)
        {
            Faction aaa = ContentDatabase.Instance().GetFactionByName("AAA");
            Assert.Same(bp, aaa.Units[0]);
            Assert.Single(aaa.Units, u => u.Name == "怨念V2");
            Assert.Single(ContentDatabase.Instance().LandfallContentDatabase.Factions, f => f.Name == "AAA");
        }

        [Fact]
        public void RegisterAgainReusesFactionAndReadsIconsFromPluginFolder()
        {
            string icon = Path.Combine(Game.Plugins, "seldarix", "unit_icon.png");
            byte[] old = File.ReadAllBytes(icon);
            try
            {
                // The embedded texture is 4 pixels wide, so its width shows that the icon was read
                // from the plugin folder. The cached unitIcon is cleared so the next registration
                // loads from disk.
                File.WriteAllBytes(icon, SeldarixResources.Read("BrivaTix.Assets.orb_albedo.png"));
                Game.SetStatic(typeof(SeldarixAssets), "unitIcon", null);
                Game.Restart(register: true);
                AssertFirstAndOnce(Game.Ours);
                Assert.Equal(4, Game.Ours.icon.texture.width);

                // With the file gone and the cache cleared, GetUnitIcon falls back to a 256-wide
                // texture.
                File.Delete(icon);
                Game.SetStatic(typeof(SeldarixAssets), "unitIcon", null);
                Assert.Equal(256, SeldarixAssets.GetUnitIcon().texture.width);
            }
            finally
            {
                File.WriteAllBytes(icon, old);
                Game.SetStatic(typeof(SeldarixAssets), "unitIcon", null);
            }
        }

        [Fact]
        public void DatabaseThatNeverComesTimesOutOnce()
        {
            Game.Clear();
            int ready = ContentDatabase.ReadyFrame;
            var go = new GameObject("late");
            try
            {
                // ReadyFrame set to int.MaxValue keeps the database from ever becoming ready.
                ContentDatabase.ReadyFrame = int.MaxValue;
                go.AddComponent<SeldarixPlugin>();
                // After 1799 frames no timeout is logged yet. The two extra frames below, 1801 in
                // total, must log it.
                for (int i = 0; i < 1799; i++) EngineLoop.Frame(Host.FrameTime);
                Assert.Equal(0, Game.LogCount("怨念 等待内容数据库超时"));
                for (int i = 0; i < 2; i++) EngineLoop.Frame(Host.FrameTime);
                ContentDatabase.ReadyFrame = ready;
                // The database becomes ready and one more frame runs, but the count stays at 1, so
                // the timeout is reported once and never repeated.
                EngineLoop.Frame(Host.FrameTime);
                Assert.Equal(1, Game.LogCount("怨念 等待内容数据库超时"));
            }
            finally
            {
                ContentDatabase.ReadyFrame = ready;
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void ClothesFromDarkUnitGoOnTheBlueprint()
        {
            UnitBlueprint bp = Game.Ours;
            // The props are the game objects for TabsGame.PropIds in id space -1, in the same
            // order.
            Assert.Equal(TabsGame.PropIds.Select(id => ContentDatabase.Instance().GetGameObject(new DatabaseID(-1, id))), bp.m_props);
            // The first prop entry is the hood, with its offset, scale, head slot, colour indices
            // and team-colour flags.
            PropItemData hood = bp.m_propData[0];
            Assert.Equal(new Vector3(0f, 0.1f, 0f), hood.m_positionOffset);
            Assert.Equal(new Vector3(1.1f, 1.1f, 1.1f), hood.m_scale);
            Assert.Equal(UnitRig.EquipType.Head, hood.m_equip);
            Assert.Equal(new[] { 3, 0 }, hood.m_colors);
            Assert.Equal(new[] { false, true }, hood.m_isTeamColor);
            Assert.Equal(TabsGame.PropIds, SeldarixReflect.Get<DatabaseID[]>(bp, "m_propDatabaseIds").Select(d => d.m_ID));
        }

        [Fact]
        public void MissingClothIsLoggedByItsName()
        {
            // The character-prop dictionary is read by field name so one prop can be removed for
            // the test; the finally block puts it back under the same key.
            var props = (System.Collections.Generic.Dictionary<DatabaseID, GameObject>)SLMA.s.GetField<LandfallContentDatabase>(
                ContentDatabase.Instance().LandfallContentDatabase, "m_characterProps");
            var id = new DatabaseID(-1, TabsGame.PropIds[1]);
            GameObject cloak = props[id];
            props.Remove(id);
            try
            {
                var bp = new UnitBlueprint();
                // With the second of the three props missing, only 2 are applied, yet all 3
                // database ids are still stored, and the log names the missing piece.
                Assert.Equal(2, SeldarixClothes.ApplyDarkUnitClothes(bp, null));
                Assert.Equal(3, SeldarixReflect.Get<DatabaseID[]>(bp, "m_propDatabaseIds").Length);
                Assert.Contains("缺 1 件: DarkCloak", Game.Log);
            }
            finally { props[id] = cloak; }
        }

        [Fact]
        public void VoiceFollowsTheConfiguredSource()
        {
            // The default source 宙斯 puts the Zeus references on both the blueprint and the placed
            // unit's sounds.
            Assert.Equal(SeldarixPlugin.ZeusVocalRef, SeldarixReflect.Get<string>(Game.Ours, "vocalRef"));
            Assert.Equal(SeldarixPlugin.ZeusDeathCategory, SeldarixReflect.Get<AudioPathData>(Game.Ours, "deathPathData").Category);
            UnitSounds placed = Game.Field().GetComponent<UnitSounds>();
            Assert.Equal(SeldarixPlugin.ZeusVocalCategory, placed.VocalPathData.Category);
            Assert.Equal(SeldarixPlugin.ZeusDeathCategory, placed.DeathPathData.Category);
            try
            {
                // Switching the source to 无尽深渊 and the pitch to 0.8 takes effect only after the
                // re-registering restart below.
                Game.SetConfig("音效", "来源", "无尽深渊");
                Game.SetConfig("音效", "音调", "0.8");
                Game.Restart(register: true);
                Assert.Null(SeldarixReflect.Get<string>(Game.Ours, "vocalRef"));
                placed = Game.Field().GetComponent<UnitSounds>();
                Assert.Equal(("Seldarix", "AbyssRoar"), (placed.VocalPathData.Category, placed.VocalPathData.Effect));
                Assert.Equal(("Seldarix", "AbyssDeath"), (placed.DeathPathData.Category, placed.DeathPathData.Effect));
                Assert.Equal(0.8f, placed.Pitch);
                Assert.Equal("AbyssRoar", SeldarixReflect.Get<AudioPathData>(Game.Ours, "vocalPathData").Effect);
                Assert.Equal("AbyssDeath", SeldarixReflect.Get<AudioPathData>(Game.Ours, "deathPathData").Effect);
                // The sound player's bank must gain exactly one "Seldarix" category that holds the
                // two abyss effects in order.
                SoundBank bank = SLMA.s.GetField<SoundPlayer>(ServiceLocator.GetService<SoundPlayer>(), "soundBank") as SoundBank;
                SoundBankCategory cat = Assert.Single(bank.Categories, c => c.categoryName == "Seldarix");
                Assert.Equal(new[] { "AbyssRoar", "AbyssDeath" }, cat.soundEffects.Select(e => e.soundRef));

                // The 原生 source leaves both vocalPathData and vocalRef null.
                Game.SetConfig("音效", "来源", "原生");
                Game.Restart(register: true);
                Assert.Null(SeldarixReflect.Get<AudioPathData>(Game.Ours, "vocalPathData"));
                Assert.Null(SeldarixReflect.Get<string>(Game.Ours, "vocalRef"));
            }
            finally
            {
                Game.SetConfig("音效", "来源", "宙斯");
                Game.SetConfig("音效", "音调", "1");
                // Resetting the config alone is not enough here: the state is cleared and the unit
                // registered again, so later tests find the Zeus voice.
                Game.Clear();
                Game.Restart(register: true);
            }
        }
    }
}
