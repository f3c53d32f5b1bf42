/*
 * Tests the plugin's public static helpers, covering both rules and failure paths. SeldarixReflect
 * reads, writes and invokes members by name. SeldarixAudio parses wav bytes. SeldarixAssets loads
 * textures from resources and files. SeldarixClothes parses clothes.txt and the unit file, and
 * finds the unit file on disk. The clothes tests rewrite real files and restore them in finally.
 * Reset clears the parse caches so each step reads the files again.
 */
using System;
using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace BrivaTix.Tests
{
    /// <summary>J15 公开的静态调用：规则和出错路径。</summary>
    public class PublicCallTests
    {
#pragma warning disable CS0414 // 只让反射去找
        /// <summary>
        /// The private members sit on Base and are reached only through a Derived instance.
        /// </summary>
        private class Base { private int hidden = 7; private string Hello(string who) => "hi " + who; }
        private class Derived : Base { public float speed = 2f; }
#pragma warning restore CS0414

        [Fact]
        public void ReflectReadsWritesAndInvokesByName()
        {
            var d = new Derived();
            // Get finds a public field of the matching type. For the base-private "hidden" it
            // gives 0, not 7, and for a type mismatch it gives null.
            Assert.Equal(2f, SeldarixReflect.Get<float>(d, "speed"));
            Assert.Equal(0, SeldarixReflect.Get<int>(d, "hidden"));
            Assert.Null(SeldarixReflect.Get<string>(d, "speed"));
            // Set returns false for an unknown name and for a value of the wrong type; the wrong
            // type also writes a log line.
            Assert.False(SeldarixReflect.Set(d, "missing", 1f));
            Assert.False(SeldarixReflect.Set(d, "speed", "fast"));
            Assert.Contains("反射写入 Derived.speed 失败", Game.Log);
            Assert.True(SeldarixReflect.Set(d, "speed", 5f));
            Assert.Equal(5f, d.speed);
            // Invoke does reach the private base method. An unknown method gives null.
            Assert.Equal("hi you", SeldarixReflect.Invoke(d, "Hello", "you"));
            Assert.Null(SeldarixReflect.Invoke(d, "Nothing"));
            Assert.Null(SeldarixResources.Read("BrivaTix.Assets.none"));
        }

        [Fact]
        public void WavRulesAndErrors()
        {
            byte[] wav = SeldarixResources.Read(SeldarixAudio.ResRoar);
            // Data starts at byte 44, and the sample count is (length − 44) / 2, which matches
            // 16-bit mono.
            Assert.Equal(44, SeldarixAudio.FindAudioDataChunkOffset(wav));
            AudioClip clip = SeldarixAudio.AudioClipFromWAVBytes(wav, "roar");
            Assert.Equal((wav.Length - 44) / 2, clip.samples);
            Assert.Equal(1, clip.channels);

            byte[] stereo = (byte[])wav.Clone();
            // Byte 22 is the WAV header's channel count. Two channels give a quarter of the byte
            // count as samples, and four give an eighth.
            stereo[22] = 2;
            Assert.Equal((wav.Length - 44) / 4, SeldarixAudio.AudioClipFromWAVBytes(stereo).samples);
            stereo[22] = 4;
            Assert.Equal((wav.Length - 44) / 8, SeldarixAudio.AudioClipFromWAVBytes(stereo).samples);
            // Ten 4-byte stereo frames plus 2 leftover bytes give 10 samples, so the partial frame
            // is dropped.
            byte[] odd = wav.Take(44 + 4 * 10 + 2).ToArray();
            odd[22] = 2;
            Assert.Equal(10, SeldarixAudio.AudioClipFromWAVBytes(odd).samples);
            // Twelve bytes appended after the data must not change the sample count.
            byte[] tail = wav.Concat(new byte[] { 76, 73, 83, 84, 4, 0, 0, 0, 255, 127, 255, 127 }).ToArray();
            Assert.Equal(clip.samples, SeldarixAudio.AudioClipFromWAVBytes(tail).samples);

            byte[] eight = (byte[])wav.Clone();
            // Byte 34 is bits per sample, and 8-bit is refused. Assert.Throws needs the exact
            // exception type, so each failure has a distinct type.
            eight[34] = 8;
            Assert.Throws<NotSupportedException>(() => SeldarixAudio.AudioClipFromWAVBytes(eight));
            Assert.Throws<ArgumentException>(() => SeldarixAudio.AudioClipFromWAVBytes(new byte[10]));
            Assert.Throws<Exception>(() => SeldarixAudio.FindAudioDataChunkOffset(new byte[64]));
            Assert.Null(SeldarixAudio.LoadSoundAsset("BrivaTix.Assets.none.wav"));
        }

        [Fact]
        public void TexturesFromResourcesAndFiles()
        {
            // A missing resource, a non-image resource and a missing file all give null. The
            // warning-circle file loads as a 512-wide sprite.
            Assert.Null(SeldarixAssets.LoadTextureAsset("BrivaTix.Assets.none.png"));
            Assert.Null(SeldarixAssets.LoadTextureAsset("BrivaTix.Assets.clothes.txt"));
            Assert.Null(SeldarixAssets.LoadTextureFromFile(Path.Combine(Game.Dir, "none.png")));
            Sprite s = SeldarixAssets.LoadTextureFromFile(Path.Combine(Game.Plugins, "assets", "tex", "cs_warn_circle.png"));
            Assert.Equal(512f, s.rect.width);
            Assert.Contains(Path.Combine(Game.Plugins, "seldarix"), SeldarixAssets.Describe());
        }

        [Fact]
        public void ClothesAndUnitFilesParseWhatTheyCan()
        {
            string dir = Path.Combine(Game.Plugins, "seldarix");
            string clothes = File.ReadAllText(Path.Combine(dir, "clothes.txt")), unit = File.ReadAllText(Path.Combine(dir, "dark.unit"));
            try
            {
                // Lines are "name|hash", with spaces trimmed. "|5" (empty name), "a|b|1" (three
                // fields) and "NoHash|x" (non-numeric hash) are dropped.
                File.WriteAllText(Path.Combine(dir, "clothes.txt"), "Hat|-12\r\n|5\na|b|1\nNoHash|x\nCoat | 7 \n");
                File.WriteAllText(Path.Combine(dir, "dark.unit"),
                    "{\"m_props\":[{\"m_modID\":-1,\"m_ID\":1585306391},{\"m_modID\":0,\"m_ID\":2}],\"m_propData\":[{\"m_scale\":{\"x\":0},\"m_equip\":2.5,\"m_colors\":[1,\"x\",2.6]}]}");
                Reset();
                Assert.Equal(new[] { "Hat", "Coat" }, SeldarixClothes.GetClothTable().Select(c => c.Name));
                Assert.True(SeldarixClothes.TryGetByName("Coat", out var coat) && coat.Hash == 7);
                Assert.True(SeldarixClothes.TryGetByHash(-12, out var hat) && hat.Name == "Hat");
                Assert.False(SeldarixClothes.TryGetByName("a", out _));
                var p = Assert.Single(SeldarixClothes.GetDarkUnitProps());
                Assert.Equal(1585306391, p.Id);
                Assert.Equal(Vector3.one, p.Scale);
                Assert.Equal(2, p.Equip);
                Assert.Equal(new[] { 1, 3 }, p.Colors);
                Assert.Null(p.IsTeamColor);
                // No base id is found in this unit file.
                Assert.False(SeldarixClothes.TryGetUnitBaseId(out _));
            }
            finally
            {
                File.WriteAllText(Path.Combine(dir, "clothes.txt"), clothes);
                File.WriteAllText(Path.Combine(dir, "dark.unit"), unit);
                Reset();
            }
        }

        /// <summary>
        /// Clears the static caches by reflection so the next call parses the files again.
        /// </summary>
        private static void Reset()
        {
            foreach (string f in new[] { "clothTable", "darkUnitProps", "cachedUnitPath" }) Game.SetStatic(typeof(SeldarixClothes), f, null);
            Game.SetStatic(typeof(SeldarixClothes), "unitBaseParsed", false);
            Game.SetStatic(typeof(SeldarixClothes), "unitBaseId", 0);
        }

        [Fact]
        public void UnitFileFoundByNameThenIdThenFallback()
        {
            string root = Path.Combine(SeldarixPlugin.GameDir, "TotallyAccurateBattleSimulator_Data", "CustomContent", "CustomUnits");
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "b"));
                // A file whose m_ID matches is found first. Once a file with m_name "黑暗" exists it
                // wins. With the folder gone, a fixed fallback path is returned.
                File.WriteAllText(Path.Combine(root, "b", "by-id.unit"), "{\"m_ID\":1585306391}");
                Reset();
                Assert.Equal(Path.Combine(root, "b", "by-id.unit"), SeldarixClothes.GetUnitFilePath());
                File.WriteAllText(Path.Combine(root, "b", "by-name.unit"), "{\"m_name\":\"黑暗\"}");
                Reset();
                Assert.Equal(Path.Combine(root, "b", "by-name.unit"), SeldarixClothes.GetUnitFilePath());
                Directory.Delete(root, true);
                Reset();
                Assert.Equal(Path.Combine(root, "-21585306391", "-21585306391.unit"), SeldarixClothes.GetUnitFilePath());
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
                Reset();
            }
        }
    }
}
