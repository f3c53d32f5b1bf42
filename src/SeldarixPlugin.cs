/*
 * Registers one custom unit and its faction with the game's content database, and turns user
 * settings into static values that other Seldarix classes read. Awake runs first: it sets the
 * shared log, finds the game folder from the DLL's own location, extracts embedded resources into
 * a plugin subfolder, then binds every config entry and copies clamped values onto SeldarixCheats,
 * SeldarixRing, SeldarixSkills, SeldarixReaper, SeldarixRitual and its own music fields. Update
 * then polls each frame until the database is ready and calls Register exactly once; after
 * success, failure or 1800 tries it does nothing more. Register finds or creates the faction,
 * creates the blueprint, swaps in a pooled copy of its body, sets stats and sounds, installs the
 * helpers and keeps the faction's unit list free of duplicates. SeldarixReflect reads, writes and
 * calls members by name for this work, and SeldarixResources copies embedded files to disk without
 * overwriting existing ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DM;
using Landfall.TABS;
using SLMA.UPool;
using TFBGames;
using UnityEngine;

namespace BrivaTix
{
    /// <summary>
    /// BepInEx identifies the plugin by the first string and names its config file after it, so
    /// changing that string starts a fresh config; the display name is UnitName.
    /// </summary>
    [BepInPlugin("seldarix.tabs.mod", UnitName, "1.17.3")]
    public class SeldarixPlugin : BaseUnityPlugin
    {
        // ---------- 玩家游戏目录（末尾不要反斜杠） ----------
        public static string GameDir = @"D:\SteamLibrary\steamapps\common\Totally Accurate Battle Simulator";

        /// <summary>
        /// ApplySound uses these Zeus references and path data for the "宙斯" setting, for any
        /// unrecognised setting, and whenever the "无尽深渊" injection fails.
        /// </summary>
        public const string ZeusVocalRef = "Ancient Attack Vocals/Zeus";
        public const string ZeusDeathRef = "Ancient Death Vocals/Zeus";
        public const string ZeusVocalCategory = "Ancient Attack Vocals";
        public const string ZeusDeathCategory = "Ancient Death Vocals";
        public const string ZeusEffect = "Zeus";

        // ---------- 兵种设定（代码里写死） ----------
        public const string PluginName = "怨念";
        public const string FactionName = "AAA";
        public const string UnitName = "怨念V2";

        /// <summary>
        /// FactionId goes to SLMATool.CreateFaction and PoolId to MyPool.AddObject; they are
        /// separate constants that happen to share a value.
        /// </summary>
        private const int FactionId = 915204;
        private const int PoolId = 915204;

        /// <summary>
        /// Register also prints this value in its log line with format F0, which shows it with no
        /// decimals.
        /// </summary>
        public const float UnitHealth = 1000000000f;   // 十亿
        private const float UnitDamage = float.PositiveInfinity;  // ∞ 伤害
        private const int UnitCost = int.MinValue;      // int 最小值 = 花费 -2147483648 珊瑚点
        private const float UnitSize = 1.3f;           // 体型乘点 1.3倍
        // -----------------------------------------------

        internal static ManualLogSource Log;

        // 背景音乐设置（由配置填入）
        public static string BgmFile = "seldarix/bgm";
        /// <summary>
        /// Awake overwrites these defaults with clamped config values before Register calls
        /// SeldarixBgm.Install.
        /// </summary>
        public static float BgmVolume = 0.5f;
        public static bool BgmEnabled = true;
        public static float BgmGap = 2f;

        // 音效配置（游戏内「模组配置」面板可调）
        private static ConfigEntry<string> cfgSound;
        /// <summary>
        /// Kept as static fields because ApplySound and Register read them later, after Awake has
        /// finished.
        /// </summary>
        private static ConfigEntry<float> cfgPitch;
        private static ConfigEntry<float> cfgVolume;

        // 背景音乐（DLL 内置）
        private static ConfigEntry<string> cfgBgm;
        private static ConfigEntry<float> cfgBgmVolume;
        private static ConfigEntry<bool> cfgBgmOn;
        private static ConfigEntry<float> cfgBgmGap;

        // 出场仪式的四个技能（共鸣脉冲 / 禁武领域 / 怨念标记 / 归魂）
        private static ConfigEntry<bool> cfgRitualOn;
        private static ConfigEntry<float> cfgResonanceInterval;
        private static ConfigEntry<float> cfgSilenceInterval;
        private static ConfigEntry<float> cfgMarkInterval;
        private static ConfigEntry<float> cfgSoulPullInterval;

        // 敌方单位外轮廓
        private static ConfigEntry<string> cfgOutlineColor;
        private static ConfigEntry<float> cfgOutlineWidth;

        // 圆环 / 技能 / 召唤 的配置
        private static ConfigEntry<string> cfgRingTex;
        private static ConfigEntry<float> cfgRingSize;
        private static ConfigEntry<float> cfgRingSpin;
        private static ConfigEntry<float> cfgRingLift;
        private static ConfigEntry<bool> cfgRingBurst;
        private static ConfigEntry<float> cfgRingBurstSpeed;
        private static ConfigEntry<bool> cfgSkillOn;
        private static ConfigEntry<float> cfgSkyInterval;
        private static ConfigEntry<int> cfgSkyCount;
        private static ConfigEntry<float> cfgMissileInterval;
        private static ConfigEntry<int> cfgMissileCount;
        private static ConfigEntry<float> cfgSuckInterval;
        private static ConfigEntry<float> cfgInfectSpeed;
        private static ConfigEntry<float> cfgSummonInterval;
        private static ConfigEntry<int> cfgSummonCount;

        /// <summary>
        /// done and failed each stop Update for good; tries counts Update calls so that polling
        /// gives up after 1800 frames.
        /// </summary>
        private bool done;
        private bool failed;
        private int tries;
        private Faction faction;
        private UnitBlueprint blueprint;
        /// <summary>
        /// nativeUnit caches the template found by FindNativeDarkUnit, so the lookup runs only
        /// while it is still null.
        /// </summary>
        private UnitBlueprint nativeUnit;

        /// <summary>
        /// Order matters: the log must exist before extraction writes through it, and the assets
        /// folder must exist before config values that point into it are used.
        /// </summary>
        private void Awake()
        {
            // Log must be set before EnsureExtracted, which writes through SeldarixPlugin.Log.
            Log = Logger;
            // Runs before extraction so GameDir is settled early; extraction itself uses
            // Paths.PluginPath, not GameDir.
            ResolveGameDir();
            SeldarixResources.EnsureExtracted();
            // Points SeldarixAssets at the folder just filled, so extracted or user-replaced icons
            // and files can be found there.
            SeldarixAssets.SetExternalDir(SeldarixResources.Dir());

            // Config.Bind returns the value saved in the config file when it exists and the given
            // default otherwise, so these lines also create the file on first run.
            cfgSound = Config.Bind("音效", "来源", "宙斯",
                "宙斯 / 无尽深渊 / 原生");
            cfgPitch = Config.Bind("音效", "音调", 1f,
                "0.5~1.5，1 为原声");
            cfgVolume = Config.Bind("音效", "音量", 1f, "0~2");

            cfgBgm = Config.Bind("音乐", "文件", "seldarix/bgm",
                "相对 BepInEx/plugins 的路径，扩展名可省（自动试 .ogg/.mp3/.wav）；找不到就用 DLL 内置的 bgm.wav");
            cfgBgmVolume = Config.Bind("音乐", "音量", 0.5f, "0~1");
            cfgBgmOn = Config.Bind("音乐", "启用", true, "关掉后完全不播背景音乐");
            cfgBgmGap = Config.Bind("音乐", "重播间隔", 2f, "整首放完后隔几秒再从头放，0 为无缝循环");
            // Volume is clamped to 0..1 and the gap floored at 0; for example, a volume of 1.4
            // becomes 1 and a gap of -3 becomes 0.
            BgmFile = cfgBgm.Value;
            BgmVolume = Mathf.Clamp01(cfgBgmVolume.Value);
            BgmEnabled = cfgBgmOn.Value;
            BgmGap = Mathf.Max(0f, cfgBgmGap.Value);

            cfgOutlineColor = Config.Bind("描边", "颜色", "A64BFF", "十六进制 RGB，不用写 #");
            cfgOutlineWidth = Config.Bind("描边", "宽度", 4f, "描边粗细，0 为关闭");
            // Stripping any leading '#' and adding one back accepts both "A64BFF" and "#A64BFF".
            // An unparsable value leaves SeldarixCheats.OutlineColor unchanged.
            if (ColorUtility.TryParseHtmlString("#" + cfgOutlineColor.Value.TrimStart('#'), out Color oc))
                SeldarixCheats.OutlineColor = oc;
            // A negative width is raised to 0, which the setting's description says turns the
            // outline off.
            SeldarixCheats.OutlineWidth = Mathf.Max(0f, cfgOutlineWidth.Value);

            cfgRingTex = Config.Bind("圆环", "贴图", "assets/tex/cs_warn_circle.png",
                "相对 BepInEx/plugins");
            cfgRingSize = Config.Bind("圆环", "大小", 7.2f, "直径（米），0 为关闭");
            cfgRingSpin = Config.Bind("圆环", "转速", 0f, "度/秒，负值顺时针；黑客农民的环不转，默认 0");
            cfgRingLift = Config.Bind("圆环", "离地", 0.06f, "离地高度，防地面闪烁");
            SeldarixRing.TextureFile = cfgRingTex.Value;
            // A negative diameter becomes 0, which the setting's description treats as turning the
            // ring off; spin and lift are passed through unclamped, so negative spin remains
            // allowed.
            SeldarixRing.Diameter = Mathf.Max(0f, cfgRingSize.Value);
            SeldarixRing.Spin = cfgRingSpin.Value;
            SeldarixRing.Lift = cfgRingLift.Value;
            cfgRingBurst = Config.Bind("圆环", "爆发", true,
                "像黑客农民那样由小扩到大约 15 倍并淡出，然后重来");
            cfgRingBurstSpeed = Config.Bind("圆环", "爆发速度", 0.2f, "expansion 每秒增量，黑客农民用 0.2");
            SeldarixRing.Burst = cfgRingBurst.Value;
            // Floored at 0.01 so the burst expansion always grows; a configured 0 or negative
            // speed becomes 0.01 per second.
            SeldarixRing.BurstSpeed = Mathf.Max(0.01f, cfgRingBurstSpeed.Value);

            cfgSkillOn = Config.Bind("技能", "启用", true, "总开关");
            cfgSkyInterval = Config.Bind("技能", "天降间隔", 3.0f, "每隔多少秒砸一轮");
            cfgSkyCount = Config.Bind("技能", "天降数量", 5, "每轮几个");
            cfgMissileInterval = Config.Bind("技能", "飞弹间隔", 2.0f, "每隔多少秒打一轮魔法飞弹");
            cfgMissileCount = Config.Bind("技能", "飞弹数量", 3, "每轮几个");
            cfgSuckInterval = Config.Bind("技能", "吸取间隔", 15f, "每隔多少秒把敌人吸过来");
            cfgInfectSpeed = Config.Bind("技能", "感染体移速", 13f, "被转化单位的移速倍数");
            SeldarixSkills.Enabled = cfgSkillOn.Value;
            // Interval floors keep the skills from firing too often: a sky interval of 0.1 becomes
            // 0.5, and a suck interval of 0.3 becomes 1.
            SeldarixSkills.SkyInterval = Mathf.Max(0.5f, cfgSkyInterval.Value);
            // Counts are clamped per round: a sky count of 20 becomes 12 and 0 becomes 1; missiles
            // use the same 1..12 range.
            SeldarixSkills.SkyCount = Mathf.Clamp(cfgSkyCount.Value, 1, 12);
            SeldarixSkills.MissileInterval = Mathf.Max(0.5f, cfgMissileInterval.Value);
            SeldarixSkills.MissileCount = Mathf.Clamp(cfgMissileCount.Value, 1, 12);
            SeldarixSkills.SuckInterval = Mathf.Max(1f, cfgSuckInterval.Value);
            SeldarixSkills.InfectSpeed = Mathf.Max(1f, cfgInfectSpeed.Value);
            cfgSummonInterval = Config.Bind("召唤", "间隔", 3f, "每隔多少秒召唤一批");
            cfgSummonCount = Config.Bind("召唤", "数量", 5, "每批几个");
            SeldarixSkills.SummonInterval = Mathf.Max(1f, cfgSummonInterval.Value);
            // Summons use a tighter 1..8 range, so a configured 10 spawns 8 per batch.
            SeldarixSkills.SummonCount = Mathf.Clamp(cfgSummonCount.Value, 1, 8);

            cfgRitualOn = Config.Bind("仪式", "启用", true, "共鸣脉冲 / 禁武领域 / 怨念标记 / 归魂，四个技能的总开关");
            cfgResonanceInterval = Config.Bind("仪式", "共鸣间隔", 6f, "共鸣脉冲：几秒定身一次");
            cfgSilenceInterval = Config.Bind("仪式", "禁武间隔", 12f, "禁武领域：几秒让全场敌人无法攻击一次");
            cfgMarkInterval = Config.Bind("仪式", "标记间隔", 4f, "怨念标记：几秒给一名敌人打一次标记");
            cfgSoulPullInterval = Config.Bind("仪式", "归魂间隔", 9f, "归魂：几秒把最远的敌人拽到面前一次");
            // These Reaper entries are bound inline and not stored in fields; only their values,
            // read once here, are kept.
            SeldarixReaper.Enabled = Config.Bind("死神之翼", "启用", true,
                "放置就展开死神/收割者翅膀并常驻；开战后每秒收割最近的敌人").Value;
            // Attack interval has a 0.2 second floor and search radius a 5 metre floor, so 0.05
            // becomes 0.2 and a radius of 2 becomes 5.
            SeldarixReaper.AttackInterval = Mathf.Max(0.2f, Config.Bind("死神之翼", "攻击间隔", 1f, "每隔多少秒对最近的敌人打一次（无限伤害）").Value);
            SeldarixReaper.Range = Mathf.Max(5f, Config.Bind("死神之翼", "搜索半径", 60f, "找最近敌人的搜索范围（米）").Value);
            SeldarixRitual.Enabled = cfgRitualOn.Value;
            // Each ritual interval is floored at 1 second.
            SeldarixRitual.ResonanceInterval = Mathf.Max(1f, cfgResonanceInterval.Value);
            SeldarixRitual.SilenceInterval = Mathf.Max(1f, cfgSilenceInterval.Value);
            SeldarixRitual.MarkInterval = Mathf.Max(1f, cfgMarkInterval.Value);
            SeldarixRitual.SoulPullInterval = Mathf.Max(1f, cfgSoulPullInterval.Value);

            Logger.LogInfo("怨念 已加载，等待内容数据库…");
        }

        /// <summary>
        /// Trace: with the DLL at game/BepInEx/plugins/x.dll the three ".." steps reach game, which
        /// contains BepInEx, so GameDir becomes game. With the DLL one folder deeper, the result is
        /// game/BepInEx, which has no BepInEx child, so the default stays. Any exception also
        /// leaves the default.
        /// </summary>
        private static void ResolveGameDir()
        {
            try
            {
                string dir = Path.GetFullPath(Path.Combine(Assembly.GetExecutingAssembly().Location, "..", "..", ".."));
                if (Directory.Exists(Path.Combine(dir, "BepInEx")))
                    GameDir = dir;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs every frame, but only does work until Register has been attempted once.
        /// </summary>
        private void Update()
        {
            if (done || failed) return;
            // The counter is incremented before the check, so the 1801st call marks the plugin as
            // failed and logs a timeout.
            if (++tries > 1800)
            {
                failed = true;
                Logger.LogError("怨念 等待内容数据库超时");
                return;
            }
            ContentDatabase db;
            // Instance() may throw before the game has built its database; that case just retries
            // next frame and does not count as failure.
            try
            {
                db = ContentDatabase.Instance();
            }
            catch
            {
                return;
            }
            // Both the database and its Landfall content must exist before Register can look up
            // factions and units.
            if (db == null || db.LandfallContentDatabase == null) return;

            try
            {
                // Register is attempted only once: a false result or an exception both set failed,
                // so a partial registration is never retried.
                if (Register()) done = true;
                else failed = true;
            }
            catch (Exception e)
            {
                failed = true;
                Logger.LogError("怨念 注册失败: " + e);
            }
        }

        private bool Register()
        {
            // 派系（已存在就复用）
            faction = FindFaction(FactionName);
            if (faction == null)
            {
                faction = SLMATool.CreateFaction(FactionName, null,
                    SeldarixAssets.GetFactionIcon(), FactionId);
                if (faction == null)
                {
                    Logger.LogError("CreateFaction 返回 null");
                    return false;
                }
            }

            // 兵种 + 复制一份模板部件放进对象池
            blueprint = SLMATool.CreateUnit(UnitName, null, faction, SeldarixAssets.GetUnitIcon());
            if (blueprint == null)
            {
                Logger.LogError("CreateUnit 返回 null");
                return false;
            }

            // The template body is kept so that pooling can fall back to it if the custom body
            // cannot be pooled.
            GameObject originBase = blueprint.UnitBase;
            GameObject customBase = ResolveUnitBase();
            if (customBase != null) blueprint.UnitBase = customBase;

            // If the custom body fails to pool, the template body is tried once; if both fail,
            // registration stops with an error.
            GameObject clone = AddToPool();
            if (clone == null && customBase != null)
            {
                blueprint.UnitBase = originBase;
                clone = AddToPool();
            }
            if (clone == null)
            {
                Logger.LogError("AddObject 返回 null，兵种进不了战场");
                return false;
            }
            // From here on the blueprint uses the pooled clone, so everything below, including
            // ApplySound, works on that clone's components.
            blueprint.UnitBase = clone;

            // 属性
            blueprint.health = UnitHealth;
            blueprint.damageMultiplier = UnitDamage;          // float.PositiveInfinity
            blueprint.attackSpeedMultiplier = 1f;
            blueprint.healthMultiplier = 1f;
            blueprint.rangeMultiplier = 1f;
            SLMATool.UnitCost(blueprint, UnitCost);           // int.MinValue
            blueprint.sizeMultiplier = UnitSize;
            blueprint.forceNoRandomSize = true;
            // Both weapon slots are cleared and two-handed holding turned off, so the unit spawns
            // with no weapons.
            blueprint.LeftWeapon = null;
            blueprint.RightWeapon = null;
            blueprint.holdinigWithTwoHands = false;

            // This pitch applies to the blueprint; ApplySound sets the same value again on the
            // path data and the body's UnitSounds.
            blueprint.VoicePitch = cfgPitch.Value;
            if (nativeUnit == null) nativeUnit = FindNativeDarkUnit();
            // The native template may be null here when it was not found; it is passed on to
            // ApplyDarkUnitClothes either way.
            SeldarixClothes.ApplyDarkUnitClothes(blueprint, nativeUnit);
            // ApplySound must run after the clone is assigned, because it looks up UnitSounds on
            // blueprint.UnitBase.
            ApplySound();
            SeldarixWheel.Install();
            SeldarixBgm.Install();         // 背景音乐（DLL 内置）
            SeldarixCheats.Install();
            // 登记到 SLMA 的字典
            if (SLMATool.SLMADic != null)
            {
                // Overwrites an existing entry instead of calling Add, because Dictionary.Add
                // throws on a duplicate key.
                if (SLMATool.SLMADic.ContainsKey(UnitName)) SLMATool.SLMADic[UnitName] = blueprint;
                else SLMATool.SLMADic.Add(UnitName, blueprint);
            }
            // Deduplication runs last so that the final blueprint is the one kept in the faction.
            DedupeFactionUnits();

            Logger.LogInfo("注册完成：派系 " + FactionName + " / 兵种 " + UnitName
                + " / 血量 " + UnitHealth.ToString("F0")
                + " / 伤害 ∞ / 价格 " + UnitCost + " / 体型 " + UnitSize.ToString("F1")
                + " / 音效 " + cfgSound.Value);
            return true;
        }

        /// <summary>
        /// Returns null, so Register keeps the template body, when the clothes data has no unit
        /// base id or the database has no object for it; only the second case logs a warning.
        /// </summary>
        private GameObject ResolveUnitBase()
        {
            if (!SeldarixClothes.TryGetUnitBaseId(out DatabaseID id)) return null;
            GameObject go = ContentDatabase.Instance().GetGameObject(id);
            if (go == null)
                Logger.LogWarning("找不到 m_unitBase(" + id.m_modID + "/" + id.m_ID + ")，沿用模板身体");
            return go;
        }

        /// <summary>
        /// Pools whatever blueprint.UnitBase holds at the time of the call, so Register sets
        /// UnitBase before each call.
        /// </summary>
        private GameObject AddToPool()
        {
            GameObject origin = blueprint.UnitBase;
            if (origin == null) return null;
            return MyPool.AddObject(UnitName, origin, true,
                HideFlags.HideAndDontSave, null, PoolId, false);
        }

        // ---------- 音效 ----------
        private void ApplySound()
        {
            // "原生" keeps the template sounds untouched; "无尽深渊" tries the injected sound bank; any
            // other value, including typos, falls through to the Zeus branch.
            string src = cfgSound.Value;
            UnitSounds us = blueprint.UnitBase != null
                ? blueprint.UnitBase.GetComponentInChildren<UnitSounds>()
                : null;

            if (src == "原生") return;

            // InjectIntoSoundBank is called only when the setting is "无尽深渊"; if it returns false,
            // control goes to the Zeus branch.
            if (src == "无尽深渊" && SeldarixAudio.InjectIntoSoundBank())
            {
                // The voice bundle and both ref fields are cleared, so only the path data set
                // below identifies the sounds; Set quietly returns false if a field name does not
                // exist.
                blueprint.voiceBundle = null;
                SeldarixReflect.Set(blueprint, "vocalRef", null);
                SeldarixReflect.Set(blueprint, "deathRef", null);
                AudioPathData vp = new AudioPathData(SeldarixAudio.SoundCategory, SeldarixAudio.SoundRoar, cfgPitch.Value, cfgVolume.Value);
                AudioPathData dp = new AudioPathData(SeldarixAudio.SoundCategory, SeldarixAudio.SoundDeath, cfgPitch.Value, cfgVolume.Value);
                SeldarixReflect.Set(blueprint, "vocalPathData", vp);
                SeldarixReflect.Set(blueprint, "deathPathData", dp);
                if (us != null)
                {
                    // The body's UnitSounds component gets the same data as the blueprint, so the
                    // pooled clone also plays these sounds.
                    us.VocalPathData = vp;
                    us.DeathPathData = dp;
                    us.Pitch = cfgPitch.Value;
                }
                Logger.LogInfo("音效：无尽深渊");
            }
            else // 宙斯 / 无尽深渊注入失败 → 宙斯
            {
                // Same steps as the branch above, but the ref fields get Zeus names instead of
                // null.
                blueprint.voiceBundle = null;
                SeldarixReflect.Set(blueprint, "vocalRef", ZeusVocalRef);
                SeldarixReflect.Set(blueprint, "deathRef", ZeusDeathRef);
                AudioPathData vp = new AudioPathData(ZeusVocalCategory, ZeusEffect, cfgPitch.Value, cfgVolume.Value);
                AudioPathData dp = new AudioPathData(ZeusDeathCategory, ZeusEffect, cfgPitch.Value, cfgVolume.Value);
                SeldarixReflect.Set(blueprint, "vocalPathData", vp);
                SeldarixReflect.Set(blueprint, "deathPathData", dp);
                if (us != null)
                {
                    us.VocalPathData = vp;
                    us.DeathPathData = dp;
                    us.Pitch = cfgPitch.Value;
                }
                Logger.LogInfo("音效：宙斯");
            }
        }

        /// <summary>
        /// Keeps one entry for this unit and puts it first in the faction list. Example: [A, old
        /// copy named UnitName, blueprint] becomes [blueprint, A]; the length goes from 3 to 2, so
        /// the array is replaced. With [A] the result is [blueprint, A]. With [A, blueprint] the
        /// length stays 2, so the array is left unchanged in its original order.
        /// </summary>
        private void DedupeFactionUnits()
        {
            Faction f = faction;
            UnitBlueprint[] old = f.Units;
            if (old == null) return;
            List<UnitBlueprint> clean = new List<UnitBlueprint>();
            foreach (UnitBlueprint u in old)
            {
                if (u == null) continue;
                if (ReferenceEquals(u, blueprint)) continue;
                if (u.Name == UnitName) continue;
                clean.Add(u);
            }
            clean.Insert(0, blueprint);
            if (clean.Count != old.Length) f.Units = clean.ToArray();
        }

        // 用内置的 1585306391 黑暗 当模板
        private static UnitBlueprint FindNativeDarkUnit()
        {
            // Looks up the local template by id first, then falls back to scanning user content
            // for a unit with the expected display name; returns null when neither matches.
            ContentDatabase db = ContentDatabase.Instance();
            if (db == null) return null;
            UnitBlueprint u = db.GetUnitBlueprint(new DatabaseID(DatabaseID._LOCAL_CONTENT, SeldarixClothes.DarkUnitLocalId));
            if (u != null) return u;
            IEnumerable<UnitBlueprint> all = db.UserContentDatabase.GetUnitBlueprints();
            if (all == null) return null;
            foreach (UnitBlueprint ub in all)
                if (ub != null && ub.Name == SeldarixClothes.UnitDisplayName) return ub;
            return null;
        }

        private static Faction FindFaction(string name)
        {
            // The SLMA dictionary is checked first, and only an entry that really is a Faction
            // counts; otherwise the database is searched by name.
            if (SLMATool.SLMADic != null
                && SLMATool.SLMADic.TryGetValue(name, out object obj)
                && obj is Faction f) return f;
            ContentDatabase db = ContentDatabase.Instance();
            return db == null ? null : db.GetFactionByName(name);
        }
    }

    public static class SeldarixReflect
    {
        /// <summary>
        /// The key joins the type's full name and the field name; null results are cached too, so a
        /// missing field is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> fieldCache = new Dictionary<string, FieldInfo>();

        public static FieldInfo GetField(Type type, string name)
        {
            if (type == null) return null;
            string key = type.FullName + "|" + name;
            if (fieldCache.TryGetValue(key, out FieldInfo fi)) return fi;
            // With Instance binding, FlattenHierarchy adds nothing, and GetField finds public
            // fields and fields declared on the runtime type itself.
            fi = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            fieldCache[key] = fi;
            return fi;
        }

        /// <summary>
        /// Returns default(T) when the object is null, the field is missing, or the stored value is
        /// null or not a T.
        /// </summary>
        public static T Get<T>(object obj, string name)
        {
            if (obj == null) return default(T);
            FieldInfo fi = GetField(obj.GetType(), name);
            if (fi == null) return default(T);
            object v = fi.GetValue(obj);
            return v is T ? (T)v : default(T);
        }

        /// <summary>
        /// Returns false without logging for a null object or missing field; a SetValue exception,
        /// such as a type mismatch, is logged and also gives false.
        /// </summary>
        public static bool Set(object obj, string name, object value)
        {
            if (obj == null) return false;
            FieldInfo fi = GetField(obj.GetType(), name);
            if (fi == null) return false;
            try
            {
                fi.SetValue(obj, value);
                return true;
            }
            catch (Exception e)
            {
                SeldarixPlugin.Log.LogError("[彩色的] 反射写入 " + obj.GetType().Name + "." + name + " 失败: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Walks from the runtime type up through each base type, so private methods declared on
        /// base classes are found; the first type declaring a method with that name wins. A null
        /// result can mean the method was not found, returned nothing or threw.
        /// </summary>
        public static object Invoke(object obj, string name, params object[] args)
        {
            if (obj == null) return null;
            for (Type t = obj.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (m != null)
                {
                    try { return m.Invoke(obj, args); }
                    catch (Exception e)
                    {
                        SeldarixPlugin.Log.LogError("[彩色的] 反射调用 " + t.Name + "." + name + " 失败: " + e.Message);
                        return null;
                    }
                }
            }
            return null;
        }
    }

    // ------------------------------------------------------------------
    // 资源释放：DLL 内置的默认数据（服装配置 / 兵种 / 图标 / 音乐）。
    // 文件被删掉也没关系，下次启动会从 DLL 里重新释放出来。
    // ------------------------------------------------------------------
    public static class SeldarixResources
    {
        /// <summary>
        /// Subfolder under BepInEx's plugin path; Dir and all the path helpers below build on it.
        /// </summary>
        public const string Folder = "seldarix";
        public const string ResBgmOgg = "BrivaTix.Assets.bgm.ogg";
        public const string ResBgm = "BrivaTix.Assets.bgm.wav";
        /// <summary>
        /// Set before the work starts, so extraction is tried at most once per run even if it fails
        /// partway.
        /// </summary>
        private static bool ensured;

        public static string Dir() => Path.Combine(Paths.PluginPath, Folder);
        public static string ClothesPath() => Path.Combine(Dir(), "clothes.txt");
        public static string UnitPath() => Path.Combine(Dir(), "dark.unit");
        public static string UnitIconPath() => Path.Combine(Dir(), "unit_icon.png");
        public static string FactionIconPath() => Path.Combine(Dir(), "faction_icon.png");
        public static string BgmOggPath() => Path.Combine(Dir(), "bgm.ogg");

        public static void EnsureExtracted()
        {
            if (ensured) return;
            ensured = true;
            try
            {
                string d = Dir();
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                // n counts only files newly written, so a run where every file already exists logs
                // nothing.
                int n = 0;
                n += Dump(SeldarixClothes.ResClothes, ClothesPath());
                n += Dump(SeldarixClothes.ResUnit, UnitPath());
                n += Dump(SeldarixAssets.ResUnitIcon, UnitIconPath());
                n += Dump(SeldarixAssets.ResFactionIcon, FactionIconPath());
                n += Dump(ResBgmOgg, BgmOggPath());
                // The readme is written only when absent, in the same way Dump leaves existing
                // files alone.
                string readme = Path.Combine(d, "readme.txt");
                if (!File.Exists(readme))
                {
                    File.WriteAllText(readme,
                        "这是「怨念V2」模组的资源目录，首次启动自动生成，删掉会在下次启动重新释放。\r\n"
                        + "\r\n"
                        + "clothes.txt      服装名 -> 哈希。改错了会导致衣服穿不上。\r\n"
                        + "dark.unit        服装与底模配置（m_props / m_unitBase）。\r\n"
                        + "unit_icon.png    兵种图标（256x256）。\r\n"
                        + "faction_icon.png 派系图标（256x256）。\r\n"
                        + "bgm.ogg          背景音乐：B 站「猩红之王小曲」音轨，约 189 秒，\r\n"
                        + "                 已经内置在 DLL 里，放完隔 2 秒从头再放。\r\n"
                        + "\r\n"
                        + "想换音乐：把这里的 bgm.ogg 换成自己的文件即可（同名覆盖）。\r\n"
                        + "也可以在配置「音乐/文件」里改成 seldarix/xxx.ogg 之类。\r\n"
                        + "把整个 seldarix 目录删光也没关系，会从 DLL 里重新释放。\r\n"
                        + "「音乐/启用」关掉静音；「音乐/重播间隔」改循环间隔（默认 2 秒）。\r\n");
                    n++;
                }
                if (n > 0) SeldarixPlugin.Log.LogInfo("已释放内置资源 " + n + " 个到 " + d);
            }
            catch (Exception e)
            {
                SeldarixPlugin.Log.LogWarning("释放内置资源失败: " + e.Message);
            }
        }

        /// <summary>
        /// Existing files are never overwritten, so user replacements survive restarts; a missing
        /// resource or an I/O error returns 0, and errors are logged as warnings.
        /// </summary>
        private static int Dump(string res, string path)
        {
            try
            {
                if (File.Exists(path)) return 0;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    if (s == null) return 0;
                    using (FileStream fs = File.Create(path)) s.CopyTo(fs);
                }
                return 1;
            }
            catch (Exception e)
            {
                SeldarixPlugin.Log.LogWarning("释放 " + res + " 失败: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the resource's bytes, or null when the resource name is not embedded or reading
        /// fails.
        /// </summary>
        public static byte[] Read(string res)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
                {
                    if (s == null) return null;
                    using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
                }
            }
            catch { return null; }
        }
    }
}
