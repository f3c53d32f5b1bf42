// 起点：替游戏和加载器做它们那一份 —— 摆好游戏目录、启动游戏替身、像 BepInEx 那样从 plugins 加载插件、跑帧。
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DM;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using UnityEngine;

namespace BrivaTix.Example
{
    public static class Host
    {
        /// <summary>
        /// This is a fixed 60 fps step shared by Frames and WaitForRegistration, so time in this
        /// harness advances only in these increments.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        /// <summary>像玩家装好的那样摆目录：DLL 和圆环贴图放进 BepInEx/plugins，config 留着不动。</summary>
        public static string Layout(string gameDir)
        {
            string plugins = Path.Combine(gameDir, "BepInEx", "plugins");
            Directory.CreateDirectory(Path.Combine(plugins, "assets", "tex"));
            Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", "config"));
            // Sources come from the plugin folder next to the running executable. The DLL is
            // overwritten on every run, but the ring texture is copied only when missing, so an
            // existing one is kept.
            string built = Path.Combine(AppContext.BaseDirectory, "plugin");
            File.Copy(Path.Combine(built, "BrivaTix.dll"), Path.Combine(plugins, "BrivaTix.dll"), true);
            string ring = Path.Combine("assets", "tex", "cs_warn_circle.png");
            if (!File.Exists(Path.Combine(plugins, ring))) File.Copy(Path.Combine(built, ring), Path.Combine(plugins, ring));
            // File.Delete does not throw when the file is absent, so the first run and later runs
            // both start with no old log.
            File.Delete(Path.Combine(gameDir, "BepInEx", "LogOutput.log"));
            return Path.GetFullPath(gameDir);
        }

        /// <summary>启动游戏替身，再做加载器那一份：加载 plugins 下每个 DLL，给每个 BepInPlugin 类建一个物体。</summary>
        public static void Start(string gameDir)
        {
            // The game root is set before anything else, because the plugin scan below reads
            // Paths.PluginPath.
            Paths.SetGameRoot(gameDir);
            TabsGame.Start();
            // 插件之间按名字互相引用时，交回已经从 plugins 加载的那一份
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
            // The resolver above compares simple names only, so any requested version is answered
            // by whatever copy is already loaded, and null comes back when none is. Each type
            // marked BepInPlugin gets its own new active GameObject, so AddComponent wakes it at
            // once.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll"))
                foreach (Type t in Assembly.LoadFrom(dll).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
                    new GameObject(t.FullName).AddComponent(t);
        }

        public static void Frames(float seconds) => EngineLoop.Run(seconds, FrameTime);

        /// <summary>跑帧直到 怨念V2 登记进 SLMA 的字典，返回它的蓝图。</summary>
        public static UnitBlueprint WaitForRegistration(int maxFrames = 2000)
        {
            // The loop stops as soon as the key appears or after maxFrames frames. The default
            // 2000 frames is about 33 s at FrameTime.
            for (int i = 0; i < maxFrames && !SLMATool.SLMADic.ContainsKey("怨念V2"); i++) EngineLoop.Frame(FrameTime);
            // This returns null both when the key never appeared and when the stored value is not
            // a UnitBlueprint.
            return SLMATool.SLMADic.TryGetValue("怨念V2", out object bp) ? bp as UnitBlueprint : null;
        }

        /// <summary>
        /// This always takes the first unit of the Legacy faction.
        /// </summary>
        public static UnitBlueprint EnemyBlueprint() => ContentDatabase.Instance().GetFactionByName("Legacy").Units[0];

        public static Unit Spawn(UnitBlueprint bp, Vector3 pos, Team team)
        {
            bp.Spawn(pos, Quaternion.identity, team, out Unit u);
            return u;
        }

        public static GameStateManager States => ServiceLocator.GetService<GameStateManager>();
        public static BaseGameMode Mode => ServiceLocator.GetService<GameModeService>().CurrentGameMode;

        public static string Summary()
        {
            // Dead units are dropped, then every Team value is counted, including teams with no
            // units, which show 0.
            Unit[] alive = UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => !u.dead).ToArray();
            string teams = string.Join("，", Enum.GetValues(typeof(Team)).Cast<Team>().Select(t => t + " 存活 " + alive.Count(u => u.Team == t)));
            // A missing winner or message prints 无 instead of failing on null.
            return "胜者：" + (Mode.Winner?.ToString() ?? "无") + " / 消息：" + (Mode.WinnerMessage ?? "无") + " / " + teams;
        }
    }
}
