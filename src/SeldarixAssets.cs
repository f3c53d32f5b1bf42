/*
 * Loads PNG icons into Unity textures and sprites, either from resources embedded in the executing
 * assembly or from files on disk. The two icon getters first try a PNG in the directory set by
 * SetExternalDir, then the embedded resource. They keep whichever sprite they get in a static
 * field, so later calls return it without touching disk or the assembly again. Embedded textures
 * and sprites are also cached per resource path in two dictionaries, but file-loaded sprites are
 * not. On failure the loaders log and return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BrivaTix
{
    /// <summary>派系图标/兵种图标外壳：优先外部目录，失败后回内置 PNG，再回空白。</summary>
    public static class SeldarixAssets
    {
        /// <summary>程序集内嵌资源路径</summary>
        public const string ResFactionIcon = "BrivaTix.Assets.faction_icon.png";
        public const string ResUnitIcon    = "BrivaTix.Assets.unit_icon.png";

        /// <summary>
        /// Set on the first successful lookup and returned as-is afterwards; while it is null, each
        /// call retries the whole file-then-resource chain.
        /// </summary>
        private static Sprite factionIcon;
        private static Sprite unitIcon;
        /// <summary>
        /// Null or empty means embedded resources only; it is read only while an icon is not yet
        /// cached, so setting it after a successful lookup changes nothing.
        /// </summary>
        private static string externalDir;
        /// <summary>
        /// Both caches are keyed by manifest resource path, and the sprite cache reuses the texture
        /// cache, so a sprite and its texture come from one decode.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

        // ==================== 通用读取接口 ====================

        /// <summary>按内嵌资源路径读取</summary>
        public static Texture2D LoadTextureAsset(string resourcePath)
        {
            // The null test uses Unity's overloaded equality, so a texture destroyed elsewhere
            // counts as missing and is decoded again.
            if (textureCache.TryGetValue(resourcePath, out var cached) && cached != null) return cached;
            byte[] bytes = ReadManifestBytes(resourcePath);
            if (bytes == null) return null;
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image's
            // dimensions.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    // The texture is destroyed on decode failure so no native texture is left
                    // behind, and nothing is cached, so the next call tries again.
                    UnityEngine.Object.DestroyImmediate(tex);
                    return null;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Object.DestroyImmediate(tex);
                SeldarixPlugin.Log.LogError($"[彩色的] 图标解码失败: {resourcePath} -> {ex.Message}");
                return null;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            textureCache[resourcePath] = tex;
            return tex;
        }

        public static Sprite LoadTextureAssetAsSprite(string resourcePath, Vector2? pivot = null, float ppu = 100f)
        {
            if (!pivot.HasValue) pivot = new Vector2(0.5f, 0.5f);
            // The cache key is the path alone, so a later call with a different pivot or ppu still
            // gets the sprite built by the first call.
            if (spriteCache.TryGetValue(resourcePath, out var cached) && cached != null) return cached;
            var tex = LoadTextureAsset(resourcePath);
            if (tex == null) return null;
            // The rect covers the whole texture, and FullRect gives a plain quad mesh rather than
            // a tight outline.
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot.Value, ppu, 0, SpriteMeshType.FullRect);
            spriteCache[resourcePath] = sprite;
            return sprite;
        }

        /// <summary>外部文件回退：直接读文件系统</summary>
        public static Sprite LoadTextureFromFile(string path, Vector2? pivot = null, float ppu = 100f)
        {
            try
            {
                // Each call decodes a fresh texture and sprite; callers that want reuse must keep
                // the result, as the icon getters do in their static fields.
                if (!File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    UnityEngine.Object.DestroyImmediate(tex);
                    return null;
                }
                if (!pivot.HasValue) pivot = new Vector2(0.5f, 0.5f);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot.Value, ppu, 0, SpriteMeshType.FullRect);
            }
            catch (Exception ex)
            {
                SeldarixPlugin.Log.LogError($"[彩色的] 外部图标加载失败: {path} -> {ex.Message}");
                return null;
            }
        }

        // ==================== 派系图标 / 兵种图标 ====================

        public static Sprite GetFactionIcon()
        {
            if (factionIcon != null) return factionIcon;
            if (!string.IsNullOrEmpty(externalDir))
            {
                // If externalDir holds a readable faction_icon.png, it wins over the embedded
                // icon; if the file is missing or fails to decode, the loader returns null and
                // control falls through to the resource.
                var ext = LoadTextureFromFile(Path.Combine(externalDir, "faction_icon.png"));
                if (ext != null) { factionIcon = ext; return factionIcon; }
            }
            factionIcon = LoadTextureAssetAsSprite(ResFactionIcon);
            // A null result is returned without being cached, so every later call repeats both the
            // file and the resource attempts.
            if (factionIcon == null)
                SeldarixPlugin.Log.LogError("[彩色的] 派系图标加载失败，将使用默认空白图标");
            return factionIcon;
        }

        public static Sprite GetUnitIcon()
        {
            if (unitIcon != null) return unitIcon;
            if (!string.IsNullOrEmpty(externalDir))
            {
                var ext = LoadTextureFromFile(Path.Combine(externalDir, "unit_icon.png"));
                if (ext != null) { unitIcon = ext; return unitIcon; }
            }
            unitIcon = LoadTextureAssetAsSprite(ResUnitIcon);
            if (unitIcon == null)
                SeldarixPlugin.Log.LogError("[彩色的] 兵种图标加载失败，将使用默认空白图标");
            return unitIcon;
        }

        public static void SetExternalDir(string dir) { externalDir = dir; }

        public static string Describe()
        {
            return "内置资源: BrivaTix.Assets.faction_icon.png / BrivaTix.Assets.unit_icon.png" +
                   (string.IsNullOrEmpty(externalDir) ? "（纯内置）" : $"，外部目录: {externalDir}");
        }

        // ==================== 底层：读嵌入资源 ====================

        private static byte[] ReadManifestBytes(string resourcePath)
        {
            try
            {
                // The name is looked up in this assembly's manifest, and a null stream means no
                // resource has that exact name.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
                {
                    if (stream == null)
                    {
                        SeldarixPlugin.Log.LogError($"[彩色的] 找不到内置资源: {resourcePath}");
                        return null;
                    }
                    // The buffer is sized from the stream's reported length.
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    // Read may return fewer bytes than requested, so the loop continues until the
                    // buffer is full or the stream reports its end.
                    while (read < data.Length)
                    {
                        int n = stream.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    return data;
                }
            }
            catch (Exception ex)
            {
                SeldarixPlugin.Log.LogError($"[彩色的] 读取内置资源异常: {resourcePath} -> {ex.Message}");
                return null;
            }
        }
    }
}
