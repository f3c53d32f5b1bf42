/*
 * Draws a flat textured ring on the ground under each unit passed to Tick, one ring per unit, kept
 * in a dictionary keyed by instance id. A single sprite is built from a PNG on disk and shared by
 * every ring. If building it fails, Tick does nothing and retries on the next call. Each Tick
 * raycasts down to find ground, places the ring Lift above it, optionally spins it, and in Burst
 * mode grows and fades it in a repeating cycle. Tick never removes entries; Prune destroys rings
 * whose unit or object is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Landfall.TABS;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrivaTix
{
    /// <summary>
    /// 脚下那圈。
    /// 贴在地面，一直往外冲。
    ///
    /// 贴图 TextureFile：红底深红圈，想换颜色换它。
    /// 红光从里面往外冲，冲到头就归零重来。
    /// </summary>
    public static class SeldarixRing
    {
        /// <summary>
        /// A relative path is looked up under GameDir/BepInEx/plugins; a rooted path is used as
        /// given.
        /// </summary>
        public static string TextureFile = "assets/tex/cs_warn_circle.png";
        /// <summary>
        /// World-space diameter of the ring at scale factor ExpansionStart in Burst mode, or at 1
        /// otherwise. Tick does nothing when this is zero or less.
        /// </summary>
        public static float Diameter = 7.2f;
        /// <summary>
        /// Degrees per second around world up; 0 skips rotation.
        /// </summary>
        public static float Spin = 0f;
        public static float Lift = 0.06f;
        // 颜色用贴图自备的，不 tint
        public static Color Tint = Color.white;
        public static bool Burst = true;
        /// <summary>
        /// Expansion units per second. The cycle runs from 0.1 to 1.5, a span of 1.4, so at 0.2 one
        /// cycle takes 7 seconds.
        /// </summary>
        public static float BurstSpeed = 0.2f;

        // 一圈红光从里面往外冲，冲完归零重来。速度就一个：BurstSpeed
        private const float PixelsPerUnit = 100f;
        private const float ExpansionStart = 0.1f;
        private const float ExpansionEnd = 1.5f;

        /// <summary>
        /// Shared by every ring; built once on success.
        /// </summary>
        private static Sprite sprite;
        /// <summary>
        /// The missing-file, undecodable-texture and sprite-creation warnings share this flag
        /// through WarnOnce, so at most one of them is ever logged.
        /// </summary>
        private static bool complained;

        private class Ring
        {
            public Unit Unit;
            public GameObject Go;
            public Transform T;
            public SpriteRenderer Sr;
            /// <summary>
            /// Current expansion factor, carried between frames by BurstTick.
            /// </summary>
            public float Expansion;
        }

        private static readonly Dictionary<int, Ring> rings = new Dictionary<int, Ring>();

        /// <summary>
        /// Reused raycast buffer; hits beyond 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        public static void Tick(Unit u)
        {
            if (u == null || u.data == null) return;
            if (Diameter <= 0f) return;

            if (sprite == null && !BuildSprite()) return;

            int key = u.GetInstanceID();
            // An entry whose GameObject was destroyed elsewhere is rebuilt and replaced.
            if (!rings.TryGetValue(key, out var r) || r.Go == null)
            {
                r = Build(u);
                if (r == null) return;
                rings[key] = r;
            }

            r.T.position = Ground(u) + Vector3.up * Lift;
            if (Spin != 0f)
                r.T.Rotate(Vector3.up, Spin * Time.deltaTime, Space.World);
            if (Burst)
                BurstTick(r);
        }

        // 红光一圈：从里面往外冲，透明度跟着淡出，冲到 ExpansionEnd 就归零
        private static void BurstTick(Ring ring)
        {
            ring.Expansion += BurstSpeed * Time.deltaTime;

            // Wraps to the start instead of clamping, e.g. 1.49 plus 0.02 becomes 0.1.
            if (ring.Expansion >= ExpansionEnd)
                ring.Expansion = ExpansionStart;

            float e = ring.Expansion;
            // The sprite's world size is 10 × Diameter × e, so e = 0.1 spans exactly Diameter and
            // e = 1.5 spans 15 × Diameter.
            ring.T.localScale = Vector3.one * (ScaleFactor() * e);

            Color c = Tint;
            // Alpha stays at 1 until e = 1.3, then falls linearly: e = 1.4 gives 7.5 − 7 = 0.5,
            // and e = 1.5 gives 0.
            c.a = Tint.a * Mathf.Clamp01(7.5f - e * 5f);
            ring.Sr.color = c;
        }
        private static float ScaleFactor()
        {
            // Only the texture width is used, converted at 100 pixels per unit.
            float texWorldSize = sprite.texture.width / PixelsPerUnit;
            return Diameter / (texWorldSize * ExpansionStart);
        }

        public static void Prune()
        {
            if (rings.Count == 0) return;
            // Keys are gathered first because a Dictionary cannot be modified while it is being
            // enumerated.
            List<int> dead = null;
            foreach (var kv in rings)
                if (kv.Value.Unit == null || kv.Value.Go == null)
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(kv.Key);
                }
            if (dead == null) return;

            for (int i = 0; i < dead.Count; i++)
            {
                Ring r = rings[dead[i]];
                if (r.Go != null) Object.Destroy(r.Go);
                rings.Remove(dead[i]);
            }
        }

        private static Ring Build(Unit u)
        {
            try
            {
                GameObject go = new GameObject("SeldarixRing");
                // Hidden from the hierarchy, never saved, and not unloaded with the scene, so
                // Prune is what destroys it.
                go.hideFlags = HideFlags.HideAndDontSave;
                go.transform.position = Ground(u) + Vector3.up * Lift;
                // Points the object's forward axis down, which lays the sprite's XY plane flat on
                // the ground.
                go.transform.rotation = Quaternion.LookRotation(Vector3.down);

                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = sprite;
                sr.color = Tint;

                // 不投影也不收影
                sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                sr.receiveShadows = false;

                // Burst 时从 ExpansionStart 开始往外冲
                float texWorldSize = sprite.texture.width / PixelsPerUnit;
                // With Burst off, BurstTick never runs, so this scale stays fixed and the ring
                // spans exactly Diameter.
                float e = Burst ? ExpansionStart : 1f;
                go.transform.localScale = Vector3.one * (Diameter / (texWorldSize * e));

                return new Ring { Unit = u, Go = go, T = go.transform, Sr = sr, Expansion = e };
            }
            catch (Exception ex)
            {
                SeldarixPlugin.Log.LogWarning($"圆环建不出来：{ex.Message}");
                return null;
            }
        }

        private static bool BuildSprite()
        {
            Texture2D tex = LoadTexture();
            if (tex == null) return false;
            try
            {
                // 一张贴图就是一个 sprite，pivot 正中
                sprite = Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), PixelsPerUnit);
                sprite.name = "SeldarixRingSprite";
                return true;
            }
            catch (Exception ex)
            {
                WarnOnce($"圆环精灵建不出来：{ex.Message}");
                return false;
            }
        }

        // 三种失败共用一次警告
        private static void WarnOnce(string msg)
        {
            // Never reset, so at most one of these warnings appears for the whole session.
            if (complained) return;
            complained = true;
            SeldarixPlugin.Log.LogWarning(msg);
        }

        // 读不着就不装圆环
        private static Texture2D LoadTexture()
        {
            string path = Resolve();
            if (path == null)
            {
                WarnOnce($"没找到圆环贴图：{Path.Combine(SeldarixPlugin.GameDir, "BepInEx", "plugins", TextureFile)}");
                return null;
            }
            try
            {
                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the image's
                // dimensions.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.name = "SeldarixRingTex";
                tex.wrapMode = TextureWrapMode.Clamp;
                // 平滑插值
                tex.filterMode = FilterMode.Bilinear;
                // LoadImage returns false when the bytes cannot be decoded as an image.
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                {
                    // 解不开的贴图当场销毁，警告只报一次
                    Object.Destroy(tex);
                    WarnOnce($"圆环贴图解不开：{path}");
                    return null;
                }
                // Uploads the pixels to the GPU and keeps the CPU copy readable.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                SeldarixPlugin.Log.LogInfo($"圆环贴图: {path}（{tex.width}×{tex.height}）");
                return tex;
            }
            catch (Exception ex)
            {
                // This path logs directly, not through WarnOnce, so it repeats on every retry from
                // Tick.
                SeldarixPlugin.Log.LogWarning($"圆环贴图读取失败：{ex.Message}");
                return null;
            }
        }

        // 只解析插件目录下的相对路径和玩家填的绝对路径
        private static string Resolve()
        {
            string s = TextureFile;
            if (string.IsNullOrEmpty(s)) return null;

            // 玩家填的绝对路径，原样信
            if (Path.IsPathRooted(s))
                return File.Exists(s) ? s : null;

            string path = Path.Combine(SeldarixPlugin.GameDir, "BepInEx", "plugins", s);
            return File.Exists(path) ? path : null;
        }

        private static Vector3 Ground(Unit u)
        {
            // The main rig is preferred, because the unit's transform may not follow the body.
            Vector3 from = u.data.mainRig != null ? u.data.mainRig.position : u.transform.position;
            // Fallback point 1 below the body, used when no hit qualifies.
            Vector3 endp = new Vector3(from.x, from.y - 1f, from.z);
            // The ray starts 1.5 above the body and reaches 12 down. With no usable hit, the ring
            // sits 1 below the body.
            Vector3 start = new Vector3(from.x, from.y + 1.5f, from.z);

            // ~0 tests every layer and triggers are ignored. Starting 1.5 above and reaching 12,
            // the ray ends 10.5 below the body.
            int n = Physics.RaycastNonAlloc(start, Vector3.down, hits, 12f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 pos = endp;
            for (int i = 0; i < n; i++)
            {
                Collider c = hits[i].collider;
                if (c == null) continue;
                // 碰到单位不当地面
                // 脚底正下方常就站着角色碰撞体，把它当地面就会把环贴到胸上
                if (c.GetComponentInParent<Unit>() != null) continue;
                // 贴地线不看比角色高的面——竖墙、悬空平台顶面
                // 否则环会被垫到那张面上，离地
                if (hits[i].point.y > from.y) continue;
                // RaycastNonAlloc returns hits in no set order, so the nearest qualifying hit is
                // chosen by distance here.
                if (hits[i].distance >= best) continue;
                best = hits[i].distance;
                pos = hits[i].point;
            }
            return pos;
        }
    }
}
