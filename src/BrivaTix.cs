/*
 * Builds two visual effects for a particular unit: a glowing orb model with a trail, and a
 * spinning red-and-black magic circle behind the unit. OrbModel reads an embedded OBJ mesh and PNG
 * texture once and caches a hidden, inactive template object that other code can clone.
 * SeldarixWheel installs one persistent host object. Every half second it scans for units whose
 * blueprint name equals SeldarixPlugin.UnitName, sets their health once, and attaches a wheel of
 * line-renderer rings. Each frame it then spins every ring and pulses the wheel's scale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;
using UnityEngine.Networking;

namespace BrivaTix
{
    // ====================================================================
    // 怨念光球
    // 模型和贴图在 Assets/orb.obj、Assets/orb_albedo.png，嵌进 DLL。
    // ====================================================================
    public static class OrbModel
    {
        // 模型外接球半径 = 目标大小 / 2。OBJ 是中心为原点的单位球，直接按半径缩放即可。
        public const float TargetSize = 0.6f;

        /// <summary>
        /// Cached template; stays null when the OBJ resource is missing or the build throws.
        /// </summary>
        private static GameObject prefab;
        /// <summary>
        /// Set before each build attempt, so the early return below needs both the flag and a live
        /// prefab.
        /// </summary>
        private static bool tried;

        public static GameObject Prefab()
        {
            // 判一下引用是否还活着，死了就重建
            if (tried && prefab != null) return prefab;
            // Reached when an earlier attempt left prefab null or Unity destroyed the object. The
            // flag is cleared and then set again at once, so the build below runs again on every
            // such call.
            if (tried) { tried = false; prefab = null; }   // 不是 bug，重试一次
            tried = true;

            try
            {
                // Build returns null when the resource is absent or has no vertices or faces, and
                // then no template object is created.
                var mesh = Build();
                if (mesh == null) return null;

                var p = new GameObject("SeldarixOrbPrefab");
                // HideAndDontSave keeps the template out of the hierarchy and from being saved or
                // unloaded with the scene.
                p.hideFlags = HideFlags.HideAndDontSave;
                p.AddComponent<MeshFilter>().sharedMesh = mesh;

                var mr = p.AddComponent<MeshRenderer>();
                mr.sharedMaterial = Material();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                // ---- 拖尾 ----
                var tr = p.AddComponent<TrailRenderer>();
                // The trail lives 0.28 s and shrinks from 0.22 wide to a point. A new trail vertex
                // is added only after the orb moves 0.12 units.
                tr.time = 0.28f;
                tr.minVertexDistance = 0.12f;
                tr.startWidth = 0.22f;
                tr.endWidth = 0f;
                // Without autodestruct the object is not destroyed when its trail empties, so the
                // template and any copies of it outlive a stationary moment.
                tr.autodestruct = false;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;

                var trailShader = Shader.Find("Sprites/Default");
                if (trailShader != null)
                {
                    var tmat = new Material(trailShader);
                    tmat.name = "OrbTrail";
                    tmat.color = new Color(0.60f, 0.40f, 1f, 0.85f);   // 尾迹紫
                    tr.material = tmat;
                }

                // The trail starts pale yellow at the orb, fades into purple, and goes from 0.9
                // alpha to fully transparent at its tail.
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.95f, 0.6f), 0f),
                            new GradientColorKey(new Color(0.5f, 0.2f, 1f), 1f) },
                    new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = grad;

                // The template is left inactive so it draws nothing itself.
                p.SetActive(false);
                prefab = p;
                return prefab;
            }
            catch (Exception e)
            {
                SeldarixPlugin.Log.LogWarning("光球模型建不出来：" + e.Message);
                return null;
            }
        }

        private static Material orbMat;

        /// <summary>
        /// Lazily builds one shared material and caches it even when the texture fails to load, so
        /// later calls never retry the texture.
        /// </summary>
        private static Material Material()
        {
            if (orbMat != null) return orbMat;

            var sh = Shader.Find("Standard");
            // Unlit/Texture is the fallback when the Standard shader is not included in the build.
            if (sh == null) sh = Shader.Find("Unlit/Texture");

            orbMat = new Material(sh);
            orbMat.name = "SeldarixOrb";
            try
            {
                // The embedded resource name is the default namespace plus folder and file name
                // joined by dots.
                var png = SeldarixResources.Read("BrivaTix.Assets.orb_albedo.png");
                if (png != null)
                {
                    // The 2x2 size is only a placeholder: LoadImage replaces the texture's size
                    // and pixels with the decoded PNG.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(tex, png))
                    {
                        orbMat.mainTexture = tex;
                        // HasProperty guards these because the Unlit/Texture fallback has no gloss
                        // or metallic settings.
                        if (orbMat.HasProperty("_Glossiness")) orbMat.SetFloat("_Glossiness", 0.6f);
                        if (orbMat.HasProperty("_Metallic")) orbMat.SetFloat("_Metallic", 0.2f);
                    }
                }
            }
            catch { }
            return orbMat;
        }

        /// <summary>
        /// Parses only the v, vt and f records of a Wavefront OBJ. It recentres the vertices and
        /// scales them so the largest extent equals TargetSize.
        /// </summary>
        private static Mesh Build()
        {
            string text;
            // The using blocks dispose the reader and the stream even when parsing returns early.
            using (var s = typeof(OrbModel).Assembly.GetManifestResourceStream("BrivaTix.Assets.orb.obj"))
            {
                if (s == null) return null;
                using (var reader = new StreamReader(s, Encoding.UTF8)) { text = reader.ReadToEnd(); }
            }

            var src = new List<Vector3>();   // 原始顶点
            var uv = new List<Vector2>();
            var tri = new List<int>();

            // Windows line endings are normalised first, so Trim and the prefix checks see clean
            // lines.
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;

                if (line.StartsWith("v "))
                {
                    var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Z is negated to move the model into Unity's coordinate handedness. That
                    // mirror is why each face's winding is flipped below.
                    src.Add(new Vector3(F(p[1]), F(p[2]), -F(p[3])));
                }
                else if (line.StartsWith("vt "))
                {
                    var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    uv.Add(new Vector2(F(p[1]), F(p[2])));
                }
                else if (line.StartsWith("f "))
                {
                    // f 3/3 5/5 7/7 ——一个多边形，可能是四边形或者带三角：
                    // 球是凸多边形，从第一个顶点往后扇形三角化就够了
                    var p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // A face needs the "f" token plus at least three vertex references. Shorter
                    // lines are skipped.
                    if (p.Length < 4) continue;
                    var poly = new int[p.Length - 1];
                    for (int i = 1; i < p.Length; i++)
                    {
                        // Only the position index before the first slash is kept. "3/3" gives 3,
                        // and subtracting 1 turns OBJ's 1-based index into 0-based.
                        var slash = p[i].IndexOf('/');
                        poly[i - 1] = int.Parse(slash < 0 ? p[i] : p[i].Substring(0, slash), System.Globalization.CultureInfo.InvariantCulture) - 1;
                    }
                    // 绕向：Z 轴取反后绕向也要反过来
                    for (int i = 1; i + 1 < poly.Length; i++)
                    {
                        // Fan order is (0, i+1, i) instead of (0, i, i+1). A quad a,b,c,d becomes
                        // triangles a,c,b and a,d,c.
                        tri.Add(poly[0]);
                        tri.Add(poly[i + 1]);
                        tri.Add(poly[i]);
                    }
                }
            }

            // A file with no vertices or no faces yields no mesh, and Prefab then returns null.
            if (src.Count == 0 || tri.Count == 0) return null;

            // ---- 居中 + 缩放到目标大小 ----
            var min = src[0]; var max = src[0];
            for (int i = 1; i < src.Count; i++)
            {
                min = Vector3.Min(min, src[i]);
                max = Vector3.Max(max, src[i]);
            }
            var center = (min + max) * 0.5f;
            // 按最大宽度缩放：哪天模型换了尺寸，只要还是球就不用改代码
            float r = Mathf.Max(max.x - min.x, Mathf.Max(max.y - min.y, max.z - min.z));
            // A unit-radius sphere spans 2 on each axis, so scale = 0.6 / 2 = 0.3 and the result
            // is 0.6 across. The 1e-4 check avoids dividing by a near-zero extent when all points
            // coincide.
            float scale = r > 1e-4f ? TargetSize / r : 1f;
            for (int i = 0; i < src.Count; i++)
            {
                src[i] = (src[i] - center) * scale;
            }

            var mesh = new Mesh();
            mesh.name = "SeldarixOrbMesh";
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices.
            if (src.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(src);
            // UVs are attached by position index. That only lines up when the vt count equals the
            // v count; otherwise the mesh gets no UVs.
            if (uv.Count == src.Count) mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0);
            // Normals are computed from the flipped triangles, so they point outward on the
            // mirrored mesh.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            SeldarixPlugin.Log.LogInfo("光球模型：" + src.Count + " 顶点 / " + (tri.Count / 3) + " 三角");
            return mesh;
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same on machines whose locale uses a comma
        /// as the decimal separator.
        /// </summary>
        private static float F(string s)
        {
            return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // ====================================================================
    // 怨念背后魔法圈（深红、全黑）
    // 只有蓝图名为「怨念V2」的单位才会生成，挂在身后，恒定大小脉动旋转。
    // ====================================================================
    public class SeldarixWheel : MonoBehaviour
    {
        /// <summary>
        /// Offsets are in the attach transform's local units. HeightOffset is multiplied by the
        /// measured body height, not used as a fixed distance.
        /// </summary>
        private const float DistanceBehind = 1f;
        private const float HeightOffset = 0.3f;  // 胸口附近
        private const float Radius = 1.3f;       // 魔法圈大小
        private const float OverallScale = 1.0f; // 整体大小

        /// <summary>
        /// Rotation speeds in degrees per second around the wheel's own facing axis. A negative
        /// sign spins the layer the opposite way.
        /// </summary>
        private const float OuterSpeed = 90f;
        private const float MidSpeed = -150f;
        private const float InnerSpeed = 240f;

        private const float RuneOuterSpeed = -50f;
        private const float RuneInnerSpeed = 180f;
        private const float BladeSpeed = 60f;

        /// <summary>
        /// The scale follows sin(Pulse): with speed 4 the period is about 1.57 s, and with amount
        /// 0.12 the scale swings between 0.88 and 1.12.
        /// </summary>
        private const float PulseSpeed = 4f;
        private const float PulseAmount = 0.12f;

        private const float Rescan = 0.5f;

        /// <summary>
        /// Guards Install so only one host component runs the scan and animation loop.
        /// </summary>
        private static SeldarixWheel instance;
        private static Material lineMat;

        // 怨唸 = 纯红黑调
        private static readonly Color OuterRed = new Color(1f, 0.08f, 0.08f, 1f);      // 亮红
        private static readonly Color OuterRedDeep = new Color(0.55f, 0f, 0f, 1f);      // 深红
        private static readonly Color CenterBlack = new Color(0.02f, 0.02f, 0.02f, 1f);      // 全黑
        private static readonly Color CenterBlackSoft = new Color(0.12f, 0.02f, 0.02f, 1f);   // 微红黑

        private static readonly Color GlowBlack = new Color(0.05f, 0f, 0f, 0.55f);    // 全黑光晕

        /// <summary>
        /// Must be called once to start the effect. Repeat calls return early while the host still
        /// exists.
        /// </summary>
        public static void Install()
        {
            if (instance != null) return;
            var host = new GameObject("SeldarixWheel");
            host.hideFlags = HideFlags.HideAndDontSave;
            // The host survives scene loads, so the scan keeps running from battle to battle.
            DontDestroyOnLoad(host);
            instance = host.AddComponent<SeldarixWheel>();
        }

        /// <summary>
        /// Wheels animated each frame; entries whose root was destroyed along with their unit are
        /// dropped in Update.
        /// </summary>
        private readonly List<Wheel> wheels = new List<Wheel>();
        /// <summary>
        /// Instance IDs of units whose health has been set. An ID stays in the set, so each unit's
        /// health is written only once.
        /// </summary>
        private readonly HashSet<int> locked = new HashSet<int>();
        private float timer;
        private int count;
        private static Texture2D glowTex;
        private static Material glowMat;

        /// <summary>
        /// One magic circle: its root transform, owning unit, spinning layers and current pulse
        /// phase.
        /// </summary>
        private class Wheel
        {
            public Transform Root;
            public Unit Unit;
            public readonly List<Ring> Rings = new List<Ring>();
            public float Pulse;
        }

        /// <summary>
        /// A transform spun by Update at Speed degrees per second.
        /// </summary>
        private class Ring
        {
            public Transform Node;
            public float Speed;
        }

        /// <summary>
        /// The scan runs on a countdown rather than every frame; animation of the known wheels runs
        /// every frame.
        /// </summary>
        private void Update()
        {
            timer -= Time.deltaTime;
            if (timer <= 0f)
            {
                timer = Rescan;
                Scan();
            }

            // The loop walks backwards so RemoveAt does not skip the entry that shifts into the
            // removed slot.
            for (int i = wheels.Count - 1; i >= 0; i--)
            {
                var w = wheels[i];
                if (w.Root == null)
                {
                    wheels.RemoveAt(i);
                    continue;
                }

                // 圆环旋转（不跟随朝向）
                for (int r = 0; r < w.Rings.Count; r++)
                {
                    var ring = w.Rings[r];
                    if (ring.Node == null) continue;
                    // Each layer spins about its local Z axis, which is the wheel's facing
                    // direction, so it turns within the circle's plane.
                    ring.Node.Rotate(Vector3.forward, ring.Speed * Time.deltaTime, Space.Self);
                }

                // 整体脉动缩放（恒定大小）
                w.Pulse += Time.deltaTime * PulseSpeed;
                // Each wheel keeps its own phase, but all start at 0. Wheels built in the same
                // scan pulse in step.
                w.Root.localScale = Vector3.one * (1f + Mathf.Sin(w.Pulse) * PulseAmount) * OverallScale;
            }
        }

        /// <summary>
        /// Called every Rescan seconds. Units that appear mid-battle get their health set and a
        /// wheel within half a second.
        /// </summary>
        private void Scan()
        {
            // 只让蓝图名为"怨念V2"的单位带魔法圈，按名字认这一种。
            foreach (var u in UnityEngine.Object.FindObjectsOfType<Unit>())
            {
                // The blueprint name is compared exactly and case-sensitively with
                // SeldarixPlugin.UnitName.
                if (u == null || u.unitBlueprint == null) continue;
                if (u.unitBlueprint.Name != SeldarixPlugin.UnitName) continue;

                ForceHealth(u);

                // The wheel is parented to the main rig when present, so it follows the moving
                // body instead of the unit root.
                var attach = (u.data != null && u.data.mainRig != null) ? u.data.mainRig.transform : u.transform;
                // Find searches direct children only. It finds the "SeldarixWheel" object that Build
                // parents to attach, so each unit gets one wheel.
                if (attach.Find("SeldarixWheel") != null) continue;

                wheels.Add(Build(u, attach));
                // count is incremented inside Build, so the log shows the running total including
                // this wheel.
                SeldarixPlugin.Log.LogInfo("魔法阵挂到 " + attach.name + "（第 " + count + " 个）");
            }
        }

        // ---- 锁定生命值 ----
        private void ForceHealth(Unit u)
        {
            if (u.data == null) return;
            // HashSet.Add returns false for an ID already present, which stops later scans from
            // refilling health a unit has lost in combat.
            if (!locked.Add(u.GetInstanceID())) return;
            u.data.maxHealth = SeldarixPlugin.UnitHealth;
            u.data.health = SeldarixPlugin.UnitHealth;
        }

        /// <summary>
        /// Creates the wheel root behind the unit and adds every layer in order. Each helper
        /// registers its node with the wheel so Update can spin it.
        /// </summary>
        private Wheel Build(Unit u, Transform attach)
        {
            // 用怨唸自己胸口的朝向（torso）当"前方"，换算到 attach 的局部空间，只留水平分量。
            var torso = (u.data != null && u.data.torso != null) ? u.data.torso.forward : attach.forward;
            // The torso's world forward is turned into attach-local space, because the wheel's
            // position and rotation are set locally.
            var localDir = attach.InverseTransformDirection(torso);
            localDir.y = 0f;
            // If the torso points almost straight up or down, flattening leaves a near-zero
            // vector, so local forward is used instead.
            if (localDir.sqrMagnitude < 0.0001f) localDir = Vector3.forward;
            localDir.Normalize();

            // 1.8 is used only when no body renderers are found; measured heights below 1 are
            // raised to 1.
            float height = MeasureHeight(attach, 1.8f);  // 用实际测量结果
            var go = new GameObject("SeldarixWheel");
            // DontSave without the hide flags keeps the wheel visible in the hierarchy but out of
            // saved data.
            go.hideFlags = HideFlags.DontSave;
            go.transform.SetParent(attach, false);

            // With height 2, the root sits 1 unit opposite the facing direction and 0.6 units up.
            var behind = -localDir * DistanceBehind;
            behind.y = HeightOffset * height;
            go.transform.localPosition = behind;
            // LookRotation points the wheel's local Z along the unit's facing, so the rings, drawn
            // in local XY, lie flat across the unit's back.
            go.transform.localRotation = Quaternion.LookRotation(localDir, Vector3.up);

            var w = new Wheel { Root = go.transform, Unit = u };
            // With Radius 1.3, the layers below sit at 1.248 to 1.495 for the outer ones, 1.066
            // for the dashes, and 0.546 for the diamonds.
            float r = Radius;

            // ---- 外圈：亮红圆环（多层叠加） ----
            CreateRing(w, go.transform, r, OuterRed, 0.12f, 96, OuterSpeed, "RingOuter");

            // 外圈深红圆环（稍细一点，和亮红双层）
            CreateRing(w, go.transform, r * 0.96f, OuterRedDeep, 0.05f, 96, OuterSpeed, "RingOuterDeep");

            // 外圈最细缝
            CreateRing(w, go.transform, r * 1.04f, OuterRed, 0.02f, 96, OuterSpeed, "RingOuterThin");

            // ---- 外圈齿轮状尖刺（24个，简约黑红） ----
            CreateGearTeeth(w, go.transform, r * 1.08f, OuterRed, 24, OuterSpeed, 0.12f);

            // ---- 中间虚线深红环 ----
            CreateDashedRing(w, go.transform, r * 0.82f, OuterRedDeep, 32, 0.15f, MidSpeed);

            // ---- 外圈符文（24个，一笔直线，短一截） ----
            CreateRunes(w, go.transform, r * 0.92f, OuterRed, 24, 0.15f, RuneOuterSpeed, 0.07f);

            // ---- 4片十字刀刃 ----
            CreateBlades(w, go.transform, r * 1.15f, OuterRed, OuterRedDeep, BladeSpeed);

            // ---- 内圈：全黑+微深圆环 ----
            CreateRing(w, go.transform, r * 0.62f, CenterBlack, 0.10f, 64, InnerSpeed, "RingInner");
            CreateRing(w, go.transform, r * 0.58f, CenterBlackSoft, 0.04f, 64, InnerSpeed, "RingInnerSoft");

            // ---- 靠近里圈的菱形符号（8个，全黑） ----
            CreateDiamonds(w, go.transform, r * 0.42f, CenterBlack, 8, RuneInnerSpeed, 0.14f);

            // ---- 全黑光晕 ----
            CreateGlow(w, go.transform, r * 0.98f, GlowBlack);

            // count is never decremented, so it counts wheels built, not wheels alive.
            count++;
            return w;
        }

        // 从实际渲染物体的 bounds 测量怨唸的身高（脚面 → 头顶）
        // 排除粒子、拖尾、线段等装饰物，只算本体网格的 Y 轴范围
        private float MeasureHeight(Transform attach, float fallback)
        {
            // Inactive children are included. The wheel itself uses LineRenderers, which the
            // filter below skips, so it does not inflate the height on a rebuild.
            var renderers = attach.GetComponentsInChildren<Renderer>(true);
            float maxY = float.MinValue;
            float minY = float.MaxValue;
            bool found = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null) continue;
                // 排除装饰性渲染器：粒子系统、拖尾渲染器、线段渲染器
                if (renderer is ParticleSystemRenderer) continue;
                if (renderer is TrailRenderer) continue;
                if (renderer is LineRenderer) continue;
                found = true;
                if (renderer.bounds.max.y > maxY) maxY = renderer.bounds.max.y;
                if (renderer.bounds.min.y < minY) minY = renderer.bounds.min.y;
            }
            if (!found) return fallback;
            // Bounds are world-space, so the result is the world height of the body's renderers,
            // floored at 1.
            return Mathf.Max(maxY - minY, 1f);
        }

        // ---- 线段渲染器公共工具 ----
        private static Material LineMat()
        {
            // One material is shared by every line of every wheel and created on first use.
            if (lineMat != null) return lineMat;
            // 依次尝试几个着色器
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Transparent");
            if (sh == null) sh = Shader.Find("Particles/Standard Unlit");
            // Returning null here leaves every line created afterwards without a material.
            if (sh == null) { SeldarixPlugin.Log.LogError("找不到精灵着色器，魔法阵画不出来"); return null; }
            lineMat = new Material(sh);
            lineMat.hideFlags = HideFlags.DontSave;
            return lineMat;
        }

        /// <summary>
        /// Creates a child line object. Callers set colours, widths and points.
        /// </summary>
        private static LineRenderer NewLine(Transform parent, string name)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            var line = gameObject.AddComponent<LineRenderer>();
            line.sharedMaterial = LineMat();
            // Local-space points move with the parent node, so rotating the node spins the drawn
            // shape.
            line.useWorldSpace = false;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private static void AddRing(Wheel w, Transform node, float speed)
        {
            w.Rings.Add(new Ring { Node = node, Speed = speed });
        }

        // ---- 创建圆环 ----
        private static void CreateRing(Wheel w, Transform parent, float r, Color color, float widthFactor, int segments, float speed, string name)
        {
            var line = NewLine(parent, name);
            // The end colour has 40% of the alpha, so a looped ring fades along its circumference
            // from its first point.
            line.startColor = color; line.endColor = new Color(color.r, color.g, color.b, color.a * 0.4f);
            float width = widthFactor * r;
            line.startWidth = width; line.endWidth = width;
            line.loop = true; line.positionCount = segments;

            for (int i = 0; i < segments; i++)
            {
                // 96 segments place a point every 3.75 degrees; 64 segments place one every 5.625
                // degrees.
                float angle = (i / (float)segments) * Mathf.PI * 2f;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, 0f));
            }

            AddRing(w, line.transform, speed);
        }

        // ---- 创建齿轮状尖刺 ----
        private static void CreateGearTeeth(Wheel w, Transform parent, float r, Color color, int count, float speed, float toothLength)
        {
            // All teeth share one group node, so the whole set spins as one layer.
            var group = new GameObject("GearTeeth");
            group.transform.SetParent(parent, false);

            for (int i = 0; i < count; i++)
            {
                float angle = (i / (float)count) * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var tangent = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f);
                var line = NewLine(group.transform, "Tooth_" + i);
                line.startColor = color; line.endColor = new Color(color.r, color.g, color.b, color.a * 0.5f);
                line.startWidth = 0.04f * r; line.endWidth = 0.02f * r;
                line.loop = false; line.positionCount = 3;
                // Each tooth is an open three-point line: from the tip at r + toothLength down to
                // the rim on either side, 0.03·r along the circle. This draws two sides of a thin
                // triangle.
                line.SetPosition(0, dir * (r + toothLength));
                line.SetPosition(1, dir * r + tangent * (r * 0.03f));
                line.SetPosition(2, dir * r - tangent * (r * 0.03f));
            }

            AddRing(w, group.transform, speed);
        }

        // ---- 创建虚线深红环 ----
        private static void CreateDashedRing(Wheel w, Transform parent, float r, Color color, int dashCount, float dashLength, float speed)
        {
            // The dashes share one parent so they rotate together at MidSpeed.
            var group = new GameObject("DashedRing");
            group.transform.SetParent(parent, false);

            for (int i = 0; i < dashCount; i++)
            {
                float a1 = (i / (float)dashCount) * Mathf.PI * 2f;
                // dashLength is a fraction of r, as runeLength is, so 0.15 gives a chord spanning
                // 0.15 rad (about 8.6°). 32 dashes start every 11.25°, which leaves a gap.
                float a2 = a1 + dashLength;
                var line = NewLine(group.transform, "Dash_" + i);
                line.startColor = color; line.endColor = new Color(color.r, color.g, color.b, color.a * 0.4f);
                line.startWidth = 0.07f * r; line.endWidth = 0.07f * r;
                line.positionCount = 2;
                // Each dash is a straight chord between the two angles, not an arc.
                line.SetPosition(0, new Vector3(Mathf.Cos(a1) * r, Mathf.Sin(a1) * r, 0f));
                line.SetPosition(1, new Vector3(Mathf.Cos(a2) * r, Mathf.Sin(a2) * r, 0f));
            }

            AddRing(w, group.transform, speed);
        }

        // ---- 创建符文（一笔直线，不带两边小短竖） ----
        private static void CreateRunes(Wheel w, Transform parent, float r, Color color, int count, float runeLength, float speed, float widthFactor)
        {
            // All rune lines hang under one group that rotates at RuneOuterSpeed.
            var group = new GameObject("Runes");
            group.transform.SetParent(parent, false);

            for (int i = 0; i < count; i++)
            {
                float angle = (i / (float)count) * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);

                // 主轴：沿径向的一小段直竖
                var main = NewLine(group.transform, "Rune_" + i);
                main.startColor = color; main.endColor = color;
                main.startWidth = widthFactor * r; main.endWidth = widthFactor * r;
                main.positionCount = 2;
                // The stroke is centred on radius r and runs radially. With r = 1.196 and
                // runeLength 0.15 it spans 0.179 units.
                main.SetPosition(0, dir * (r - runeLength * r * 0.5f));
                main.SetPosition(1, dir * (r + runeLength * r * 0.5f));
                // The small local Z offset moves the runes slightly off the ring plane.
                main.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            }

            AddRing(w, group.transform, speed);
        }

        // ---- 创建靠近里圈的菱形符号 ----
        private static void CreateDiamonds(Wheel w, Transform parent, float r, Color color, int count, float speed, float sizeFactor)
        {
            // The diamonds share one group node spun at RuneInnerSpeed.
            var group = new GameObject("Diamonds");
            group.transform.SetParent(parent, false);

            for (int i = 0; i < count; i++)
            {
                float angle = (i / (float)count) * Mathf.PI * 2f;
                var center = new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, 0f);
                var radial = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f);
                var tangent = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);

                float size = sizeFactor * r;

                var line = NewLine(group.transform, "Diamond_" + i);
                line.startColor = color; line.endColor = new Color(color.r, color.g, color.b, color.a * 0.6f);
                line.startWidth = 0.06f * r; line.endWidth = 0.06f * r;
                line.loop = true; line.positionCount = 4;
                // The vector named tangent points outward from the wheel centre, so the long
                // diagonal (2·size) runs radially and the short one (size) runs along the circle.
                // With r = 0.546, size ≈ 0.076.
                line.SetPosition(0, center + tangent * size);
                line.SetPosition(1, center + radial * (size * 0.5f));
                line.SetPosition(2, center - tangent * size);
                line.SetPosition(3, center - radial * (size * 0.5f));
            }

            AddRing(w, group.transform, speed);
        }

        // ---- 创建4片十字刀刃（每片：外层粗线 + 内层细线） ----
        private static void CreateBlades(Wheel w, Transform parent, float length, Color outerColor, Color innerColor, float speed)
        {
            // The four blades share one group spun at BladeSpeed.
            var group = new GameObject("Blades");
            group.transform.SetParent(parent, false);

            // Angles 0, 90, 180 and 270 degrees. Each line runs from -dir to +dir, so opposite
            // blades cover the same diameter from opposite ends and their tapers point in opposite
            // directions.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI / 2f;
                var dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);

                // 外层粗线
                var outer = NewLine(group.transform, "Blade_" + i);
                outer.startColor = outerColor; outer.endColor = new Color(outerColor.r, outerColor.g, outerColor.b, 0f);
                // The start width is 0.03·length and tapers to zero: with length 1.495 it starts
                // about 0.045 wide.
                outer.startWidth = 0.2f * length * 0.15f; outer.endWidth = 0f;
                outer.positionCount = 2;
                outer.SetPosition(0, -dir * length);
                outer.SetPosition(1, dir * length);

                // 内层细线
                var inner = NewLine(outer.transform, "Inner");
                inner.startColor = innerColor; inner.endColor = new Color(innerColor.r, innerColor.g, innerColor.b, 0f);
                inner.startWidth = 0.035f * length * 0.15f; inner.endWidth = 0f;
                inner.positionCount = 2;
                inner.SetPosition(0, -dir * length * 0.95f);
                inner.SetPosition(1, dir * length * 0.95f);
            }

            AddRing(w, group.transform, speed);
        }

        // ---- 全黑光晕 ----
        private static void CreateGlow(Wheel w, Transform parent, float r, Color color)
        {
            // The glow sits 0.03 along local Z, slightly off the plane of the rings.
            var go = new GameObject("Glow");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, 0.03f);

            // A quad primitive is 1x1, so scaling it by 2r makes it cover the circle's full
            // diameter.
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "GlowQuad";
            quad.transform.SetParent(go.transform, false);
            quad.transform.localScale = Vector3.one * r * 2f;

            var col = quad.GetComponent<Collider>();
            // The primitive's collider is removed so the decoration cannot collide with physics
            // objects.
            if (col != null) Destroy(col);

            var mr = quad.GetComponent<MeshRenderer>();
            if (mr == null) return;

            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) return;

            // 所有光晕共用一份材质，不再每个魔法阵新建一份
            if (glowMat == null)
            {
                // The material is created once, so the colour passed on the first call is used by
                // every later glow.
                glowMat = new Material(sh);
                glowMat.hideFlags = HideFlags.DontSave;
                glowMat.color = color;
                glowMat.mainTexture = GlowTexture();
            }
            mr.sharedMaterial = glowMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // sortingOrder 5 puts the glow later in the draw order than renderers left at the
            // default 0.
            mr.sortingOrder = 5;
        }

        // ---- 光晕贴图（128x128 圆心满亮，向外淡出） ----
        private static Texture2D GlowTexture()
        {
            if (glowTex != null) return glowTex;
            // Built once and cached; clamp wrapping keeps edge pixels from sampling the opposite
            // side.
            glowTex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            glowTex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                // Pixel centres are mapped to -1…1, so the texel centres sit ±1/128 around the
                // true middle.
                float ny = (y + 0.5f) * 2 / 128f - 1f;
                for (int x = 0; x < 128; x++)
                {
                    float nx = (x + 0.5f) * 2 / 128f - 1f;
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                    // Alpha falls with the square of the remaining distance: at half radius d =
                    // 0.5, alpha = 0.25, about 63 of 255. The corners beyond radius 1 are fully
                    // transparent.
                    float a = d * d;   // 二次衰减：中心硬、边缘发散
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            glowTex.SetPixels32(px);
            // Mipmaps are not updated, and the texture stays readable because makeNoLongerReadable
            // is false.
            glowTex.Apply(false, false);
            return glowTex;
        }
    }
}
