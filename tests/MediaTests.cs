/*
 * Tests the background music, the magic wheel attached to ours and the ground ring, all driven by
 * frames on a live field. Music finds the single SeldarixBgm source. Play and Load step frames
 * until it starts, and Load switches the configured source first. Static settings and file changes
 * are put back in Dispose or in finally blocks, because other tests share them.
 */
using System;
using System.IO;
using System.Linq;
using BrivaTix.Example;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrivaTix.Tests
{
    /// <summary>J6 背景音乐、J7 魔法阵、J8 圆环。</summary>
    public class MediaTests : IDisposable
    {
        /// <summary>
        /// Clears and restarts after each test so placed units and mode state don't leak into the
        /// next test.
        /// </summary>
        public void Dispose()
        {
            Game.Clear();
            Game.Restart();
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also finds inactive objects. Single throws unless exactly
        /// one SeldarixBgm exists.
        /// </summary>
        private static AudioSource Music => Resources.FindObjectsOfTypeAll<SeldarixBgm>().Single().GetComponent<AudioSource>();

        private static void Play(float seconds)
        {
            // Stops as soon as the music starts, so a test never waits longer than it needs to.
            for (float t = 0f; t < seconds && !Music.isPlaying; t += Host.FrameTime) EngineLoop.Frame(Host.FrameTime);
        }

        [Fact]
        public void MusicPlaysWhileOursIsOnTheField()
        {
            Game.Clear();
            Host.Frames(0.5f);
            // Clearing the clip forces a fresh load, so the source log line is written again.
            Music.clip = null;
            Game.PlaceOurs(Vector3.zero);
            Play(1f);
            Assert.True(Music.isPlaying);
            // The default source is plugins/seldarix/bgm.ogg: 3 s long, at volume 0.5. A change to
            // BgmVolume is picked up within 0.05 s.
            Assert.Contains("背景音乐（外部文件）: " + Path.Combine(Game.Plugins, "seldarix", "bgm.ogg"), Game.Log);
            Assert.Equal(3f, Music.clip.length, 1);
            Assert.Equal(0.5f, Music.volume);
            SeldarixPlugin.BgmVolume = 0.2f;
            Host.Frames(0.05f);
            Assert.Equal(0.2f, Music.volume);

            // Runs 0.1 s past the end of the track. It stays silent 1.8 s later and plays again
            // after 0.2 s more, so the replay gap lies between about 1.9 s and 2.1 s.
            Host.Frames(3f - Music.time + 0.1f);
            Assert.False(Music.isPlaying);
            Host.Frames(1.8f);
            Assert.False(Music.isPlaying);
            Host.Frames(0.2f);
            Assert.True(Music.isPlaying);

            // Clearing the field stops the music. With BgmEnabled false, placing ours again starts
            // nothing.
            Game.Clear();
            Host.Frames(0.5f);
            Assert.False(Music.isPlaying);

            SeldarixPlugin.BgmEnabled = false;
            Game.PlaceOurs(Vector3.zero);
            Host.Frames(1f);
            Assert.False(Music.isPlaying);
        }

        /// <summary>换一个来源重新加载，返回加载到的曲子长度。</summary>
        private static float Load(string file)
        {
            Game.Clear();
            Host.Frames(0.5f);
            // The clip is cleared before BgmFile changes so the next placement loads the new
            // source. A result of 0 means nothing loaded.
            Music.clip = null;
            SeldarixPlugin.BgmFile = file;
            Game.PlaceOurs(Vector3.zero);
            Play(1f);
            return Music.clip == null ? 0f : Music.clip.length;
        }

        [Fact]
        public void MusicSourcesAreTriedInOrder()
        {
            string music = Path.Combine(Game.Plugins, "music"), ogg = Path.Combine(Game.Plugins, "seldarix", "bgm.ogg");
            string temp = Path.Combine(Path.GetTempPath(), "seldarix_bgm.ogg");
            // The original bgm.ogg bytes are kept so the finally block can restore the file after
            // it is deleted below.
            byte[] oggBytes = File.ReadAllBytes(ogg);
            try
            {
                Directory.CreateDirectory(music);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tone.mp3"), Path.Combine(music, "tone.mp3"), true);
                File.WriteAllBytes(Path.Combine(music, "fallback.wav"), SeldarixResources.Read(SeldarixResources.ResBgm));
                // "music/tone" finds tone.mp3 (3 s). "music/fallback" finds the wav written from
                // the embedded ResBgm (1.5 s).
                Assert.Equal(3f, Load("music/tone"), 1);
                Assert.Contains("背景音乐（外部文件）: " + Path.Combine(music, "tone.mp3"), Game.Log);
                Assert.Equal(1.5f, Load("music/fallback"), 2);

                // With bgm.ogg deleted and a name that matches no file, the OGG built into the DLL
                // is used (3 s).
                File.Delete(ogg);
                Assert.Equal(3f, Load("music/none"), 1);
                Assert.Contains("背景音乐（DLL 内置 OGG）", Game.Log);

                File.Delete(temp);
                // A directory now occupies the temp file path. With it there, the embedded OGG
                // fails to load and the 1.5 s synthesized fallback plays, as the log line
                // confirms.
                Directory.CreateDirectory(temp);
                Assert.Equal(1.5f, Load("music/none"), 2);
                Assert.Contains("OGG 加载失败，改用合成兜底曲", Game.Log);
            }
            finally
            {
                if (Directory.Exists(temp)) Directory.Delete(temp);
                File.WriteAllBytes(ogg, oggBytes);
                Directory.Delete(music, true);
            }
        }

        [Fact]
        public void OneWheelBehindOursTurningAndPulsing()
        {
            // The wheel log count is taken before the field is built, to prove the wheel is
            // attached only once.
            int before = Game.LogCount("魔法阵挂到");
            Unit me = Game.Field();
            Transform hip = me.data.mainRig.transform;
            Transform wheel = hip.Find("SeldarixWheel");
            // 身高：腿底 0 到头顶 2.925（体型 1.3）
            Assert.Equal(new Vector3(0f, 0.3f * 2.925f, -1f), wheel.localPosition);
            Assert.Equal(1e9f, me.data.maxHealth);

            Transform outer = wheel.Find("RingOuter"), inner = wheel.Find("RingInner");
            Quaternion o0 = outer.localRotation, i0 = inner.localRotation;
            float lo = 2f, hi = 0f;
            // Over 100 frames the wheel scale is tracked. After 30 frames (i = 29) the outer ring
            // has turned 45° and the inner ring 120°.
            for (int i = 0; i < 100; i++)
            {
                EngineLoop.Frame(Host.FrameTime);
                lo = Mathf.Min(lo, wheel.localScale.x);
                hi = Mathf.Max(hi, wheel.localScale.x);
                if (i != 29) continue;
                Assert.Equal(45f, Quaternion.Angle(o0, outer.localRotation), 0);
                Assert.Equal(120f, Quaternion.Angle(i0, inner.localRotation), 0);
            }
            // The pulse must dip to about 0.88–0.9 and peak at about 1.1–1.12.
            Assert.InRange(lo, 0.879f, 0.9f);
            Assert.InRange(hi, 1.1f, 1.121f);

            // 1.5 s later there is still one wheel and only one new log line.
            Host.Frames(1.5f);
            Assert.Equal(1, Enumerable.Range(0, hip.childCount).Count(i => hip.GetChild(i).name == "SeldarixWheel"));
            Assert.Equal(before + 1, Game.LogCount("魔法阵挂到"));
        }

        /// <summary>
        /// Includes inactive renderers, so a hidden ring still counts.
        /// </summary>
        private static SpriteRenderer[] Rings() => Resources.FindObjectsOfTypeAll<SpriteRenderer>().Where(r => r.name == "SeldarixRing").ToArray();

        [Fact]
        public void RingLiesOnTheGroundAndBurstsOut()
        {
            Game.Clear();
            Host.Frames(0.6f);
            Game.PlaceOurs(new Vector3(2f, 0f, 0f));
            // Waits up to 40 frames for the ring to appear.
            for (int i = 0; i < 40 && Rings().Length == 0; i++) EngineLoop.Frame(Host.FrameTime);
            SpriteRenderer ring = Rings().Single();
            // The ring lies at the placement point, raised by Lift. Its width assumes 100 texture
            // pixels per world unit, and the span must be 7.2–7.6.
            Assert.Equal(new Vector3(2f, SeldarixRing.Lift, 0f), ring.transform.position);
            float width = ring.sprite.texture.width / 100f;
            Assert.InRange(ring.transform.localScale.x * width, 7.2f, 7.6f);
            Assert.Equal(1f, ring.color.a);

            // At burst speed 0.6, the widest span seen in 150 frames must reach 100–108, and the
            // ring must have faded below 0.1 alpha at that point.
            SeldarixRing.BurstSpeed = 0.6f;
            float widest = 0f, alpha = 1f;
            for (int i = 0; i < 150; i++)
            {
                EngineLoop.Frame(Host.FrameTime);
                float span = ring.transform.localScale.x * width;
                if (span > widest) { widest = span; alpha = ring.color.a; }
            }
            Assert.InRange(widest, 100f, 108f);
            Assert.True(alpha < 0.1f);
        }

        [Fact]
        public void NoRingAtSizeZeroOrWithoutTexture()
        {
            Game.Clear();
            Host.Frames(0.6f);
            // A diameter of 0 means no ring is made.
            SeldarixRing.Diameter = 0f;
            Game.PlaceOurs(Vector3.zero);
            Host.Frames(0.6f);
            Assert.Empty(Rings());

            Game.Clear();
            Host.Frames(0.6f);
            SeldarixRing.Diameter = 7.2f;
            SeldarixRing.TextureFile = "assets/tex/none.png";
            // The cached sprite and the one-time warning flag are reset, so the missing file is
            // looked up again and logged exactly once.
            Game.SetStatic(typeof(SeldarixRing), "sprite", null);
            Game.SetStatic(typeof(SeldarixRing), "complained", false);
            int before = Game.LogCount("没找到圆环贴图");
            Game.PlaceOurs(Vector3.zero);
            Host.Frames(1f);
            Assert.Empty(Rings());
            Assert.Equal(before + 1, Game.LogCount("没找到圆环贴图"));

            // A file that is not an image must be logged once, produce no ring and leave no extra
            // Texture2D behind.
            Game.SetStatic(typeof(SeldarixRing), "complained", false);
            string bad = Path.Combine(Game.Plugins, "assets", "tex", "bad.png");
            File.WriteAllText(bad, "not a png");
            SeldarixRing.TextureFile = "assets/tex/bad.png";
            int textures = Resources.FindObjectsOfTypeAll<Texture2D>().Length;
            before = Game.LogCount("圆环贴图解不开");
            Host.Frames(1f);
            File.Delete(bad);
            Assert.Empty(Rings());
            Assert.Equal(before + 1, Game.LogCount("圆环贴图解不开"));
            Assert.Equal(textures, Resources.FindObjectsOfTypeAll<Texture2D>().Length);
            // The warning flag is reset so a later test can see the warning again.
            Game.SetStatic(typeof(SeldarixRing), "complained", false);
        }
    }
}
