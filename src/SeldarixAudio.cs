/*
 * Loads WAV sounds embedded as resources in this assembly, decodes them into mono Unity
 * AudioClips, and registers two of them as 3D effects in the game's SoundBank under a category of
 * their own. InjectIntoSoundBank drives the path: LoadSoundAsset reads bytes through
 * ReadManifestBytes and decodes them with AudioClipFromWAVBytes, which locates the samples through
 * FindAudioDataChunkOffset. FindSoundBank then supplies the bank, whose category array is
 * replaced. Two static fields are shared state: a clip cache keyed by resource name, and a flag
 * that makes every call after a successful injection return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TFBGames;
using UnityEngine;

namespace BrivaTix
{
    public static class SeldarixAudio
    {
        // 嵌入资源的名字是“名字空间 + 相对目录”，也就是 BrivaTix.Assets.xxx.wav
        public const string ResRoar = "BrivaTix.Assets.abyss_roar.wav";
        public const string ResDeath = "BrivaTix.Assets.abyss_death.wav";

        /// <summary>
        /// The category name both labels the injected category and identifies an earlier copy to
        /// drop on re-injection; the two sound names are the soundRef keys of its effects.
        /// </summary>
        public const string SoundCategory = "Seldarix";
        public const string SoundRoar = "AbyssRoar";
        public const string SoundDeath = "AbyssDeath";

        // ---- 解码出来的 AudioClip 缓存 ----
        private static readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();

        // ---- 是否已经完成了 SoundBank 注入（只做一次）----
        private static bool injected;

        // 从 DLL 内置资源加载一个音效（得到 AudioClip）
        public static AudioClip LoadSoundAsset(string resourcePath)
        {
            // 先看缓存
            AudioClip cached;
            // A cached entry counts only if it is not null; a clip Unity has destroyed compares
            // equal to null, so it is decoded again.
            if (clipCache.TryGetValue(resourcePath, out cached) && cached != null) return cached;

            byte[] data = ReadManifestBytes(resourcePath);
            // The missing resource was already logged by ReadManifestBytes, and nothing is cached,
            // so a later call tries again.
            if (data == null) return null;

            AudioClip clip;
            try { clip = AudioClipFromWAVBytes(data, resourcePath); }
            catch (Exception e)
            {
                SeldarixPlugin.Log.LogError($"[彩色的] 音效解析失败: {resourcePath} -> {e.Message}");
                return null;
            }

            // A failed decode returns before this point, so only good clips are cached.
            if (clip != null) clipCache[resourcePath] = clip;
            return clip;
        }

        // 把 16-bit PCM WAV 解码成单声道 AudioClip
        public static AudioClip AudioClipFromWAVBytes(byte[] wavFile, string clipName = "loadedClip")
        {
            // A header shorter than 44 bytes is rejected here, before the fixed reads at offsets
            // 22, 24 and 34.
            if (wavFile == null || wavFile.Length < 44)
                throw new ArgumentException("WAV 数据太短");

            int nChannels = BitConverter.ToInt16(wavFile, 22);
            int nSampleRate = BitConverter.ToInt32(wavFile, 24);
            int nBitsPerSample = BitConverter.ToInt16(wavFile, 34);

            // Zero or negative header values are replaced instead of rejected: one channel and
            // 44100 Hz.
            if (nChannels <= 0) nChannels = 1;
            if (nSampleRate <= 0) nSampleRate = 44100;

            // Any other sample width throws; LoadSoundAsset catches this, logs it and returns
            // null.
            if (nBitsPerSample != 16)
                throw new NotSupportedException("只支持 16-bit PCM，实际 " + nBitsPerSample);

            // Throws when the marker is absent; the exception reaches LoadSoundAsset's catch.
            int dataChunkOffset = FindAudioDataChunkOffset(wavFile);
            // The data chunk ends at its size field, so a chunk after it is not read as sound. A
            // size that is not positive or runs past the file falls back to the file's end.
            int dataSize = BitConverter.ToInt32(wavFile, dataChunkOffset - 4);
            int dataEnd = dataSize > 0 && dataSize <= wavFile.Length - dataChunkOffset ? dataChunkOffset + dataSize : wavFile.Length;

            // For 16-bit stereo a frame is 2 * 2 = 4 bytes, so 1000 data bytes give 250 frames and
            // 1002 bytes also give 250, with two bytes left over.
            int bytesPerFrame = (nBitsPerSample / 8) * nChannels;
            int frameCount = (dataEnd - dataChunkOffset) / bytesPerFrame;

            var audioDatas = new float[frameCount];

            int i = 0;
            // One whole frame per step; bytes left over after the last whole frame are skipped.
            for (int byteIndex = dataChunkOffset; i < frameCount; byteIndex += bytesPerFrame)
            {
                short sourceData = BitConverter.ToInt16(wavFile, byteIndex);
                // Dividing by 32768 maps the range -32768..32767 onto -1 up to just under 1.
                float normalData = sourceData / 32768f;

                // The first two channels are averaged into one sample, and any further channels of
                // the frame are skipped. For example, 0.5 and -0.5 give 0.
                if (nChannels > 1)
                {
                    short secondChannel = BitConverter.ToInt16(wavFile, byteIndex + 2);
                    normalData = (sourceData / 32768f + secondChannel / 32768f) * 0.5f;
                }

                audioDatas[i++] = normalData;
            }

            // The clip always has one channel, frameCount samples and the header's rate, and is
            // not streamed; SetData fills it from sample 0.
            AudioClip newAudioClip = AudioClip.Create(clipName, frameCount, 1, nSampleRate, false);
            newAudioClip.SetData(audioDatas, 0);
            return newAudioClip;
        }

        /// <summary>
        /// Searches every byte position, not chunk by chunk, for a fixed four-byte marker and
        /// returns the position 8 bytes later, past the marker and the 4-byte size field that the
        /// caller reads at the returned offset minus 4. The first match is used.
        /// </summary>
        public static int FindAudioDataChunkOffset(byte[] wavFile)
        {
            for (int offset = 0; offset < wavFile.Length - 4; offset++)
            {
                if (wavFile[offset] == 100 && wavFile[offset + 1] == 97 && wavFile[offset + 2] == 116 && wavFile[offset + 3] == 97)
                    return offset + 8;
            }
            throw new Exception("WAV data chunk not found.");
        }

        // 把两段音效 3D 化、塞进 TABS 的 SoundBank，供引擎用 SoundBank.Play("AbyssRoar") 播放
        public static bool InjectIntoSoundBank()
        {
            // The flag is set only after a successful injection, so failed attempts can be
            // retried.
            if (injected) return true;
            try
            {
                var roarClip = LoadSoundAsset(ResRoar);
                var deathClip = LoadSoundAsset(ResDeath);
                // Both clips are required; the bank is not touched if either one fails.
                if (roarClip == null || deathClip == null)
                {
                    SeldarixPlugin.Log.LogError("[彩色的] 内置音效加载失败，未注入 SoundBank");
                    return false;
                }

                SoundBank bank = FindSoundBank();
                if (bank == null)
                {
                    SeldarixPlugin.Log.LogError("[彩色的] 找不到 SoundBank，无法注入音效");
                    return false;
                }

                // 先把上次注入的（如果有）去掉，避免重复
                var cats = new List<SoundBankCategory>();
                // The array is rebuilt without any category already named SoundCategory, so repeat
                // injections do not stack; null entries are dropped as well.
                if (bank.Categories != null)
                {
                    foreach (var c in bank.Categories)
                        if (c != null && c.categoryName != SoundCategory) cats.Add(c);
                }

                // 3D 音效参数
                SoundEffectInstance roarEffect = MakeEffect(SoundRoar, roarClip, volume: 1f);
                SoundEffectInstance deathEffect = MakeEffect(SoundDeath, deathClip, volume: 1f);

                var newCat = new SoundBankCategory
                {
                    categoryName = SoundCategory,
                    volumeMultiplier = 1f,
                    pitchMultiplier = 1f,
                    minDistanceMultiplier = 1f,
                    maxDistanceMultiplier = 1f,
                    categoryMixerGroup = null,
                    soundEffects = new[] { roarEffect, deathEffect }
                };
                cats.Add(newCat);
                // The whole array is replaced, not edited in place.
                bank.Categories = cats.ToArray();

                injected = true;
                SeldarixPlugin.Log.LogInfo("[彩色的] 已把「无尽深渊」音效注入 SoundBank（分类 " + SoundCategory + "）");
                return true;
            }
            catch (Exception e)
            {
                // Any exception leaves the flag false, so a later call tries again.
                SeldarixPlugin.Log.LogError($"[彩色的] 注入 SoundBank 失败: {e}");
                return false;
            }
        }

        /// <summary>
        /// Volume and pitch are given as ranges with equal ends, so every play uses the same
        /// values; a spatialBlend of 1 makes the sound fully 3D in Unity terms.
        /// </summary>
        private static SoundEffectInstance MakeEffect(string soundRef, AudioClip clip, float volume)
        {
            return new SoundEffectInstance
            {
                soundRef = soundRef,
                volume = new Vector2(volume, volume),
                pitch = new Vector2(1f, 1f),
                priority = 0,
                maxInstances = 8,
                cooldown = 0.05f,
                spatialBlend = 1.0f,      // 3D
                reverbZoneMix = 1f,
                minDistance = 4f,
                maxDistance = 60f,
                lengthInMeasures = 0,
                transitionMeasures = new int[0],
                category = default(SoundBackSettings),
                clipTypes = new[] { MakeVariations(clip) }
            };
        }

        /// <summary>
        /// One variation with no material type, holding the single clip.
        /// </summary>
        private static SoundEffectVariations MakeVariations(AudioClip clip)
        {
            return new SoundEffectVariations
            {
                materialType = SoundEffectVariations.MaterialType.None,
                clips = new[] { clip }
            };
        }

        // 把 SoundBank 找出来（常见位置）
        private static SoundBank FindSoundBank()
        {
            try
            {
                var sp = ServiceLocator.GetService<SoundPlayer>();
                if (sp != null)
                {
                    var f = typeof(SoundPlayer).GetField("soundBank", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null)
                    {
                        var bank = f.GetValue(sp) as SoundBank;
                        if (bank != null) return bank;
                    }
                }
            }
            catch { }

            try
            {
                var all = Resources.FindObjectsOfTypeAll<SoundBank>();
                if (all != null && all.Length > 0) return all[0];
            }
            catch { }

            try
            {
                var all = UnityEngine.Object.FindObjectsOfType<SoundBank>();
                if (all != null && all.Length > 0) return all[0];
            }
            catch { }

            return null;
        }

        // 从 DLL 内嵌资源读字节
        private static byte[] ReadManifestBytes(string resourcePath)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
                {
                    if (stream == null)
                    {
                        SeldarixPlugin.Log.LogError($"[彩色的] 找不到内置音效资源: {resourcePath}");
                        return null;
                    }
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    return data;
                }
            }
            catch (Exception e)
            {
                SeldarixPlugin.Log.LogError($"[彩色的] 读取内置音效异常: {resourcePath} -> {e.Message}");
                return null;
            }
        }
    }
}
