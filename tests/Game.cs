/*
 * Shared harness for the xunit tests: the game and plugin are booted once, in a fresh temporary
 * folder, when the test module loads. Tests then use its helpers to edit the plugin's config file,
 * restart the plugin, read the log and set up a field. Parallel runs are turned off because every
 * test shares this one game world. Each scenario should start with Clear. Clear returns to
 * placement, removes every unit and resets the winner; Field places our unit and the enemies, and
 * Battle switches to the battle state.
 */
using System;
using System.IO;
using System.Linq;
using BrivaTix.Example;
using Landfall.TABS;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivaTix.Tests
{
    /// <summary>所有测试共用一个已启动的游戏和插件；每个测试清掉自己放的单位。</summary>
    public static class Game
    {
        /// <summary>
        /// The process id in the folder name keeps two simultaneous test runs from sharing one game
        /// folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "brivatix-tests-" + Environment.ProcessId);
        /// <summary>
        /// The dictionary indexer throws if the key was never added; the as cast gives null if the
        /// stored value is not a UnitBlueprint.
        /// </summary>
        public static UnitBlueprint Ours => SLMATool.SLMADic["怨念V2"] as UnitBlueprint;
        public static string Plugins => Path.Combine(Dir, "BepInEx", "plugins");
        public static string Config => Path.Combine(Dir, "BepInEx", "config", "seldarix.tabs.mod.cfg");

        /// <summary>测试程序集一加载就把游戏和插件起好，测试方法才找得到插件的类型。</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Boot()
        {
            // Clears a leftover folder with this process id, so the log and config start empty.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Host.Start(Host.Layout(Dir));
            Host.WaitForRegistration();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(Dir, true);
        }

        /// <summary>改配置文件里 [section] 下的 key。</summary>
        public static void SetConfig(string section, string key, string value)
        {
            string[] lines = File.ReadAllLines(Config);
            string current = "";
            for (int i = 0; i < lines.Length; i++)
            {
                // A key is matched by the prefix "key =", the form ConfigFile.Save writes. If the
                // section or key is absent, the file is written back unchanged.
                if (lines[i].StartsWith("[")) current = lines[i].Trim('[', ']');
                else if (current == section && lines[i].StartsWith(key + " =")) lines[i] = key + " = " + value;
            }
            File.WriteAllLines(Config, lines);
        }

        /// <summary>下一次启动：新的插件实例，Awake 重新读配置；register 时再跑到注册完成。</summary>
        public static SeldarixPlugin Restart(bool register = false)
        {
            var go = new GameObject("restart");
            var plugin = go.AddComponent<SeldarixPlugin>();
            if (!register) { UnityEngine.Object.DestroyImmediate(go); return plugin; }
            UnitBlueprint old = Ours;
            // Waits at most 100 frames for Ours to become a different object. If that never
            // happens, it returns anyway with no error.
            for (int i = 0; i < 100 && ReferenceEquals(Ours, old); i++) EngineLoop.Frame(Host.FrameTime);
            UnityEngine.Object.DestroyImmediate(go);
            return plugin;
        }

        public static void SetStatic(Type type, string field, object value) =>
            type.GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, value);

        public static string Log => File.ReadAllText(Path.Combine(Dir, "BepInEx", "LogOutput.log"));

        /// <summary>清场：解除保护后移走所有单位，回到布阵。</summary>
        public static void Clear()
        {
            Host.States.EnterPlacementState();
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                SeldarixCheats.MarkNoRebirth(u.gameObject);
                SeldarixCheats.ForceAllowDestroy(u.gameObject);
                UnityEngine.Object.DestroyImmediate(u.gameObject);
            }
            // Lets the deletions settle over 0.1 s of frames; the later ResetWinner drops any
            // result left by the previous test.
            Host.Frames(0.1f);
            Host.Mode.ResetWinner();
        }

        public static Unit PlaceOurs(Vector3 pos) => Host.Spawn(Ours, pos, Team.Red);
        public static Unit PlaceEnemy(Vector3 pos) => Host.Spawn(Host.EnemyBlueprint(), pos, Team.Blue);

        /// <summary>放好 怨念V2（原点）和敌人，跑帧让插件扫描一次。</summary>
        public static Unit Field(params Vector3[] enemies)
        {
            Clear();
            Unit me = PlaceOurs(Vector3.zero);
            foreach (Vector3 p in enemies) PlaceEnemy(p);
            Host.Frames(0.6f);
            return me;
        }

        public static void Battle(float seconds = 0f)
        {
            Host.States.EnterBattleState();
            Host.Frames(seconds);
        }

        public static int LogCount(string text)
        {
            string log = Log;
            int n = 0;
            // Searching again from i + 1 counts overlapping matches: "aa" in "aaa" gives 2.
            for (int i = log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = log.IndexOf(text, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}
