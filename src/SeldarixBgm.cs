/*
 * Plays background music on its own hidden, scene-persistent AudioSource while the game contains
 * an object of this faction. Update polls every 0.4 unscaled seconds and feeds SetPlaying, which
 * starts or stops playback only when the wanted state changes, and forces it off when music is
 * disabled in config. The clip is loaded lazily on the first start by a coroutine that tries a
 * configured external file, then the embedded OGG unpacked to a temp file, then an embedded WAV.
 * The loaded clip is kept for later starts. Looping is done by hand, so a configurable silence can
 * sit between repeats.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace BrivaTix
{
    /// <summary>
    /// 背景音乐：
    ///   · 局内有本派系的对象时才响，没有时安静
    ///   · 先读外部音频文件，再读 DLL 内置 OGG；都失败时回落到内置 WAV 兜底曲
    /// 使用独立的音源，不与游戏自带的音乐共用。
    /// </summary>
    public class SeldarixBgm : MonoBehaviour
    {
        /// <summary>
        /// Created by Install; the static entry points do nothing until it exists.
        /// </summary>
        private static SeldarixBgm instance;
        private AudioSource source;
        /// <summary>
        /// Holds the latest requested state, which is checked again after loading, so a stop that
        /// arrives during the load prevents playback.
        /// </summary>
        private bool want;
        /// <summary>
        /// True while LoadAndPlay runs, so repeated Begin calls start only one coroutine.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Limits the all-sources-failed warning to once per instance, even though loading is
        /// retried on each start.
        /// </summary>
        private bool complained;
        /// <summary>
        /// Counts the seconds of silence since the clip finished and is compared against BgmGap
        /// before replaying.
        /// </summary>
        private float gap;
        private float scanTimer;
        private const float Rescan = 0.4f;

        public static void Install()
        {
            if (instance != null) return;
            var go = new GameObject("SeldarixBgm");
            // HideAndDontSave together with DontDestroyOnLoad keeps the object alive and out of
            // the hierarchy across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<SeldarixBgm>();
        }

        /// <summary>设置是否应该响着</summary>
        public static void SetPlaying(bool on)
        {
            if (instance == null) return;
            // The config switch overrides the caller; equal-state calls then return early, so
            // Begin and Cut run only on a transition.
            if (!SeldarixPlugin.BgmEnabled) on = false;
            if (instance.want == on) return;
            instance.want = on;
            if (on) instance.Begin(); else instance.Cut();
        }

        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            // Built-in looping is off because Update restarts the clip itself to insert the gap.
            source.loop = false;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            // The source keeps playing while AudioListener.pause is set, and a spatialBlend of 0
            // makes it non-positional.
            source.ignoreListenerPause = true;
            source.volume = SeldarixPlugin.BgmVolume;
        }

        private void Update()
        {
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer <= 0f)
            {
                scanTimer = Rescan;
                bool inGame = false;
                // Any exception from the faction lookup is treated as not in game, so the music
                // stops instead of Update failing.
                try { inGame = SeldarixCheats.FirstOurs() != null; } catch { }
                SetPlaying(SeldarixPlugin.BgmEnabled && inGame);
            }
            if (!want) return;
            // Volume is reapplied every frame while music is wanted, so config changes take effect
            // live.
            source.volume = SeldarixPlugin.BgmVolume;
            if (source.clip == null) return;
            if (source.isPlaying) { gap = 0f; return; }
            gap += Time.unscaledDeltaTime;
            // For example, with BgmGap at 3 there are about three seconds of silence after the
            // clip ends, then it replays from 0; a negative gap is clamped to 0 and the clip
            // replays on the next frame.
            if (gap >= Mathf.Max(0f, SeldarixPlugin.BgmGap)) { gap = 0f; source.time = 0f; source.Play(); }
        }

        private void Begin()
        {
            source.volume = SeldarixPlugin.BgmVolume;
            gap = 0f;
            // Once a clip exists it is reused; loading runs only on the first start, or on a start
            // after every source has failed.
            if (source.clip != null) { source.Play(); return; }
            if (!loading) StartCoroutine(LoadAndPlay());
        }

        private void Cut()
        {
            if (source == null) return;
            source.Stop();
            gap = 0f;
        }

        private IEnumerator LoadAndPlay()
        {
            loading = true;
            bool embedded = false;
            string path = ResolveFile();
            // An external file has priority, so the embedded OGG is unpacked only when none is
            // found; the embedded flag only changes the log text.
            if (path == null)
            {
                path = UnpackEmbeddedOgg();
                embedded = path != null;
            }
            if (path != null)
            {
                // Backslashes are turned into forward slashes so a Windows path forms a usable
                // file URL for UnityWebRequest.
                string url = "file:///" + path.Replace("\\", "/");
                var req = UnityWebRequestMultimedia.GetAudioClip(url, TypeOf(path));
                yield return req.SendWebRequest();
                if (!req.isNetworkError && !req.isHttpError)
                {
                    source.clip = DownloadHandlerAudioClip.GetContent(req);
                    SeldarixPlugin.Log.LogInfo(embedded
                        ? "背景音乐（DLL 内置 OGG）: 猩红之王小曲 / 189 秒"
                        : $"背景音乐（外部文件）: {path}");
                }
                else SeldarixPlugin.Log.LogWarning($"读不到背景音乐 {path}: {req.error}");
                req.Dispose();
            }
            if (source.clip == null)
            {
                var wav = SeldarixResources.Read(SeldarixResources.ResBgm);
                // More than 44 bytes are required, the size of a canonical WAV header, so a
                // header-only or empty resource is skipped.
                if (wav != null && wav.Length > 44)
                {
                    try
                    {
                        source.clip = SeldarixAudio.AudioClipFromWAVBytes(wav, "SeldarixBgmFallback");
                        SeldarixPlugin.Log.LogWarning("OGG 加载失败，改用合成兜底曲");
                    }
                    catch (Exception ex) { SeldarixPlugin.Log.LogWarning($"内置音乐解析失败: {ex.Message}"); }
                }
                if (source.clip == null && !complained)
                {
                    complained = true;
                    SeldarixPlugin.Log.LogWarning("背景音乐一切来源都失败了");
                }
            }
            loading = false;
            // If want became false during the load, the clip is kept on the source but not played.
            if (source.clip != null && want)
            {
                source.volume = SeldarixPlugin.BgmVolume;
                source.Play();
            }
        }

        /// <summary>
        /// 在哪儿找 OGG:
        ///   · 绝对路径 → 原样
        ///   · 相对路径 → BepInEx/plugins 下、补后缀(.ogg/.mp3/.wav)、再看 plugins/seldarix/bgm.ogg
        ///   · 配置写空 → 直接交给内置回退
        /// </summary>
        private static string ResolveFile()
        {
            string f = SeldarixPlugin.BgmFile;
            // An empty setting skips every external lookup, including the bgm.ogg in the plugins
            // subfolder.
            if (string.IsNullOrEmpty(f)) return null;
            if (Path.IsPathRooted(f))
                return File.Exists(f) ? f : null;
            string dir = Path.Combine(SeldarixPlugin.GameDir, "BepInEx", "plugins");
            string direct = Path.Combine(dir, f);
            if (File.Exists(direct)) return direct;
            // For example, a BgmFile of theme tries plugins/theme, then theme.ogg, theme.mp3 and
            // theme.wav, and finally bgm.ogg in the resource folder.
            foreach (var x in new[] { ".ogg", ".mp3", ".wav" })
                if (File.Exists(direct + x)) return direct + x;
            string sub = Path.Combine(dir, SeldarixResources.Folder, "bgm.ogg");
            if (File.Exists(sub)) return sub;
            return null;
        }

        /// <summary>外部文件不存在 → DLL 自带的 OGG 写到临时目录，照常走文件路径加载</summary>
        private static string UnpackEmbeddedOgg()
        {
            var ogg = SeldarixResources.Read(SeldarixResources.ResBgmOgg);
            // Data shorter than 64 bytes is treated as unusable.
            if (ogg == null || ogg.Length < 64) return null;
            try
            {
                // The temp file has a fixed name and is overwritten on each unpack.
                string p = Path.Combine(Path.GetTempPath(), "seldarix_bgm.ogg");
                File.WriteAllBytes(p, ogg);
                return p;
            }
            catch (Exception ex) { SeldarixPlugin.Log.LogWarning($"释放内置 OGG 失败: {ex.Message}"); return null; }
        }

        private static AudioType TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".wav": return AudioType.WAV;
                case ".ogg": return AudioType.OGGVORBIS;
                // Any extension other than .wav or .ogg, including .mp3, is decoded as MPEG.
                default: return AudioType.MPEG;
            }
        }
    }
}
