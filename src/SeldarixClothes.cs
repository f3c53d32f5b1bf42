/*
 * Loads a table of clothing names and hashes, and one unit's list of worn pieces, from files on
 * disk or from resources embedded in the assembly, then rebuilds a UnitBlueprint's props from that
 * list. GetClothTable fills a list and two lookup dictionaries through AddCloth. GetDarkUnitProps
 * reads the unit JSON through GetUnitJson, and ParseUnitFile pairs each id with its data entry by
 * index. ApplyDarkUnitClothes resolves each id to a GameObject from three sources in order and
 * writes the aligned arrays back to the blueprint. Parsed results stay cached in static fields
 * after the first call, and the JSON is read by hand-written string scanning rather than a parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace BrivaTix
{
    /// <summary>
    /// 黑暗的服装。
    ///
    /// 数据从两份文件来：
    ///   - clothes.txt（BrivaTix.Assets 里）：每行 "服装名|hash"，hash 跟 .unit 里的 m_ID 同一个值。
    ///     .unit 里只存数字 id，要靠它把名字接起来。
    ///   - .unit 文件：m_props 列表 + m_propData 数组。
    /// </summary>
    public static class SeldarixClothes
    {
        /// <summary>
        /// Embedded resource names, used only when the matching file on disk does not exist.
        /// </summary>
        public const string ResClothes  = "BrivaTix.Assets.clothes.txt";
        public const string ResUnit     = "BrivaTix.Assets.dark.unit";
        /// <summary>
        /// Used only to build the last-resort path in GetUnitFilePath, as a folder and file name
        /// prefixed with "-".
        /// </summary>
        public const string KnownUnitFolder = "21585306391";
        /// <summary>
        /// Searched for as text in .unit file headers when no file header contains the display
        /// name.
        /// </summary>
        public const int    DarkUnitLocalId = 1585306391;
        public const string UnitDisplayName = "黑暗";

        /// <summary>服装名 → hash。hash 也是 .unit 里的 m_ID。</summary>
        private static List<ClothEntry> clothTable;
        /// <summary>
        /// Stays null until the first GetDarkUnitProps call; an empty result is cached as well.
        /// </summary>
        private static List<PropEntry>  darkUnitProps;
        /// <summary>
        /// Filled alongside clothTable by AddCloth. On a duplicate hash or name the later entry
        /// wins here, but both entries stay in the list.
        /// </summary>
        static readonly Dictionary<int, ClothEntry> clothByHash = new Dictionary<int, ClothEntry>();
        static readonly Dictionary<string, ClothEntry> clothByName = new Dictionary<string, ClothEntry>();

        /// <summary>
        /// One worn piece: ModId and Id come from m_props, and the other fields come from the
        /// m_propData entry at the same index.
        /// </summary>
        public struct PropEntry
        {
            public int ModId;
            public int Id;
            public Vector3 PositionOffset;
            public Vector3 Scale;
            /// <summary>
            /// Cast to UnitRig.EquipType when applied.
            /// </summary>
            public int Equip;
            /// <summary>
            /// Colors and IsTeamColor are null when the array is missing or has no usable entries.
            /// </summary>
            public int[] Colors;
            public bool[] IsTeamColor;

            public DatabaseID ToDatabaseID()
            {
                return new DatabaseID(ModId, Id);
            }
        }

        public struct ClothEntry
        {
            public string Name;
            public int Hash;
        }

        // ────────────────────────────────────────────────────────────────
        // 数据
        // ────────────────────────────────────────────────────────────────

        /// <summary>dark.unit 里 m_unitBase 的 Landfall.TABS.DatabaseID。</summary>
        static int unitBaseModId = -1, unitBaseId;
        /// <summary>
        /// Set before parsing, so a failed parse is not retried. The fields then keep -1 and 0, or
        /// whatever was read.
        /// </summary>
        static bool unitBaseParsed;
        public static bool TryGetUnitBaseId(out DatabaseID id)
        {
            if (!unitBaseParsed)
            {
                unitBaseParsed = true;
                string json = GetUnitJson();
                if (!string.IsNullOrEmpty(json))
                {
                    // Takes the first "m_unitBase" and reads m_modID and m_ID only inside its own
                    // braces, so ids belonging to props elsewhere in the file are not picked up.
                    int k = json.IndexOf("\"m_unitBase\"", StringComparison.Ordinal);
                    if (k >= 0)
                    {
                        int brace = json.IndexOf('{', k);
                        int end = MatchingBrace(json, brace);
                        if (brace > 0 && end > brace)
                        {
                            string sub = json.Substring(brace, end - brace + 1);
                            // The casts truncate toward zero, unlike ReadIntAfter, which rounds.
                            unitBaseModId = (int)ReadFloatAfter(sub, sub.IndexOf("\"m_modID\"", StringComparison.Ordinal));
                            unitBaseId = (int)ReadFloatAfter(sub, sub.IndexOf("\"m_ID\"", StringComparison.Ordinal));
                        }
                    }
                }
            }
            id = new DatabaseID(unitBaseModId, unitBaseId);
            // Success is judged by the id alone: a nonzero m_ID counts even if the mod id was not
            // found.
            return unitBaseId != 0;
        }

        public static List<ClothEntry> GetClothTable()
        {
            // The table is non-null after the first call even when it is empty, so missing sources
            // are not read again.
            if (clothTable != null) return clothTable;
            clothTable = new List<ClothEntry>();

            string path = SeldarixResources.ClothesPath();
            // The file on disk takes precedence over the embedded copy. It is always parsed in the
            // one-line "name|hash" format.
            if (File.Exists(path)) ParseClothesFile(File.ReadAllText(path), false);
            else
            {
                string text = ReadManifestText(ResClothes);
                if (text != null) ParseClothesFile(text, false);
            }

            SeldarixPlugin.Log.LogInfo("服装表 " + clothTable.Count + " 条");
            return clothTable;
        }

        /// <summary>
        /// originalFormat：三行一组（数字序号 / 名字 / hash）；否则每行 "名字|hash"。
        /// </summary>
        static void ParseClothesFile(string text, bool originalFormat)
        {
            // Normalises line endings so that "\r\n", "\r" and "\n" all split the same way.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;

                if (originalFormat)
                {
                    // Three-line groups: the lines "7", "Hat", "123" give AddCloth("Hat", 123). A
                    // digit line followed by fewer than two lines is ignored, as is any other
                    // stray line.
                    if (IsAllDigits(line) && i + 2 < lines.Length)
                    {
                        string name = lines[i + 1].Trim();
                        int hash;
                        if (name.Length > 0 && int.TryParse(lines[i + 2].Trim(), out hash))
                            AddCloth(name, hash);
                        // Skips the whole group even when the name is empty or the hash does not
                        // parse.
                        i += 2;
                    }
                }
                else
                {
                    // Splits at the first '|' and requires text before it. "Hood|-42" gives Hood →
                    // -42, while "A|B|1" fails to parse "B|1" and is dropped.
                    int bar = line.IndexOf('|');
                    if (bar > 0)
                    {
                        string name = line.Substring(0, bar).Trim();
                        int hash;
                        if (name.Length > 0 && int.TryParse(line.Substring(bar + 1).Trim(), out hash))
                            AddCloth(name, hash);
                    }
                }
            }
        }

        static void AddCloth(string name, int hash)
        {
            ClothEntry c = new ClothEntry { Name = name, Hash = hash };
            clothTable.Add(c);
            clothByHash[hash] = c;
            clothByName[name] = c;
        }

        /// <summary>
        /// m_props 列表：id + 各件的位置/缩放/装备槽/colors/flags。
        /// .unit 里只有 id；名字靠 clothes.txt 反查。
        /// </summary>
        public static List<PropEntry> GetDarkUnitProps()
        {
            // Parsing happens once, and later calls return the same list.
            if (darkUnitProps != null) return darkUnitProps;
            darkUnitProps = new List<PropEntry>();

            string json = GetUnitJson();
            if (string.IsNullOrEmpty(json))
            {
                SeldarixPlugin.Log.LogWarning("拿不到服装配置（内嵌 dark.unit 也缺）");
                return darkUnitProps;
            }
            ParseUnitFile(json);
            SeldarixPlugin.Log.LogInfo("黑暗的服装配置 " + darkUnitProps.Count + " 件");
            return darkUnitProps;
        }

        /// <summary>
        /// The unit JSON is read fresh on each call. A read failure on the disk copy is swallowed,
        /// and the embedded copy is used instead.
        /// </summary>
        public static string GetUnitJson()
        {
            string path = SeldarixResources.UnitPath();
            if (File.Exists(path)) { try { return File.ReadAllText(path); } catch { } }
            return ReadManifestText(ResUnit);
        }

        /// <summary>m_props 的 id 和 m_propData 按下标一一配对，多出来的丢掉。</summary>
        static void ParseUnitFile(string json)
        {
            // Collects [modId, id] pairs from the m_props array in order.
            List<int[]> ids = new List<int[]>();
            int k = json.IndexOf("\"m_props\"", StringComparison.Ordinal);
            if (k >= 0)
            {
                int open = json.IndexOf('[', k);
                int close = MatchingBracket(json, open);
                if (open > 0 && close > open)
                {
                    string sub = json.Substring(open, close - open + 1);
                    int pos = 0;
                    while (true)
                    {
                        // Each m_modID is paired with the next m_ID after it.
                        // {"m_modID":0,"m_ID":55} gives [0, 55]. Searching only inside the array
                        // keeps the unit's other m_ID values out.
                        int modKey = sub.IndexOf("\"m_modID\"", pos, StringComparison.Ordinal);
                        if (modKey < 0) break;
                        int idKey = sub.IndexOf("\"m_ID\"", modKey, StringComparison.Ordinal);
                        if (idKey < 0) break;
                        ids.Add(new int[] { ReadIntAfter(sub, modKey), ReadIntAfter(sub, idKey) });
                        // Adding 6, the length of "m_ID" including its quotes, moves the search
                        // past this key so it is not matched again.
                        pos = idKey + 6;
                    }
                }
            }

            List<PropEntry> datas = new List<PropEntry>();
            k = json.IndexOf("\"m_propData\"", StringComparison.Ordinal);
            if (k >= 0)
            {
                int open = json.IndexOf('[', k);
                int close = MatchingBracket(json, open);
                if (open > 0 && close > open)
                {
                    string sub = json.Substring(open, close - open + 1);
                    int pos = 0;
                    while (true)
                    {
                        // Each top-level {...} in m_propData is one item. MatchingBrace steps over
                        // the nested vector objects, so pos jumps past the whole item.
                        int brace = sub.IndexOf('{', pos);
                        if (brace < 0) break;
                        int end = MatchingBrace(sub, brace);
                        if (end < 0) break;
                        string item = sub.Substring(brace, end - brace + 1);

                        PropEntry p = default(PropEntry);
                        p.PositionOffset = ReadVector3(item, "\"m_positionOffset\"");
                        p.Scale = ReadVector3(item, "\"m_scale\"");
                        // A missing or all-zero scale becomes (1,1,1), so the piece is not scaled
                        // to nothing.
                        if (p.Scale == Vector3.zero) p.Scale = Vector3.one;
                        // A missing m_equip key gives index -1, which ReadFloatAfter turns into 0.
                        p.Equip = ReadIntAfter(item, item.IndexOf("\"m_equip\"", StringComparison.Ordinal));
                        p.Colors = ReadIntArray(item, "\"m_colors\"");
                        p.IsTeamColor = ReadBoolArray(item, "\"m_isTeamColor\"");
                        datas.Add(p);
                        pos = end + 1;
                    }
                }
            }

            // Pairs by index up to the shorter list. With 5 ids and 4 data entries, 4 props
            // result.
            int count = Math.Min(ids.Count, datas.Count);
            for (int i = 0; i < count; i++)
            {
                PropEntry p = datas[i];
                p.ModId = ids[i][0];
                p.Id = ids[i][1];
                darkUnitProps.Add(p);
            }
        }

        /// <summary>
        /// 扫 CustomUnits 找黑暗的 .unit：先按显示名，再按 local id。
        /// </summary>
        static string cachedUnitPath;
        /// <summary>
        /// Prefers a match on the display name over a match on the local id, and takes the first
        /// file in GetFiles order. The result is cached, including the fallback path.
        /// </summary>
        public static string GetUnitFilePath()
        {
            if (cachedUnitPath != null) return cachedUnitPath;

            string dir = Path.Combine(SeldarixPlugin.GameDir,
                "TotallyAccurateBattleSimulator_Data", "CustomContent", "CustomUnits");
            if (Directory.Exists(dir))
            {
                // 读文件头找 "黑暗"，不靠文件名
                string[] files = Directory.GetFiles(dir, "*.unit", SearchOption.AllDirectories);
                foreach (string f in files)
                    if (HeadContains(f, UnitDisplayName)) { cachedUnitPath = f; return f; }
                foreach (string f in files)
                    if (HeadContains(f, DarkUnitLocalId.ToString()))
                    { cachedUnitPath = f; return f; }
            }

            // The fallback path is returned without checking that it exists, even when the folder
            // is missing.
            cachedUnitPath = Path.Combine(dir, "-" + KnownUnitFolder, "-" + KnownUnitFolder + ".unit");
            SeldarixPlugin.Log.LogWarning("没扫到黑暗的 .unit，退回 " + cachedUnitPath);
            return cachedUnitPath;
        }

        static bool HeadContains(string path, string needle)
        {
            // 只看开头 8 KB；FileShare.ReadWrite：游戏运行中文件可能被占用
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Reads at most 8192 bytes. Read may return fewer, so n is reassigned before
                // decoding.
                int n = (int)Math.Min(8192, fs.Length);
                byte[] buf = new byte[n];
                n = fs.Read(buf, 0, n);
                return System.Text.Encoding.UTF8.GetString(buf, 0, n)
                    .IndexOf(needle, StringComparison.Ordinal) >= 0;
            }
        }

        // ────────────────────────────────────────────────────────────────
        // 浏览 / 调试
        // ────────────────────────────────────────────────────────────────

        public static bool TryGetByHash(int hash, out ClothEntry entry)
        {
            // Loading the table first is required, because the dictionaries are filled only by
            // GetClothTable.
            GetClothTable();
            return clothByHash.TryGetValue(hash, out entry);
        }

        public static bool TryGetByName(string name, out ClothEntry entry)
        {
            GetClothTable();
            return clothByName.TryGetValue(name, out entry);
        }

        // ────────────────────────────────────────────────────────────────
        // 套衣服
        // ────────────────────────────────────────────────────────────────

        /// <summary>
        /// 套黑暗的衣服。m_props 和 m_propData 必须一一对应、连续；找不到的件整件跳过。
        /// </summary>
        public static int ApplyDarkUnitClothes(UnitBlueprint bp, UnitBlueprint nativeBp)
        {
            // A null blueprint is left alone and 0 is returned.
            if (bp == null) return 0;
            List<PropEntry> props = GetDarkUnitProps();
            // With no configured pieces, only m_props is replaced (with an empty array).
            // m_propData is not touched.
            if (props.Count == 0) { bp.m_props = new GameObject[0]; return 0; }

            // The three lookup sources are fetched once, before the loop.
            ContentDatabase db = ContentDatabase.Instance();
            Dictionary<DatabaseID, GameObject> propDb = GetPropDatabase(db);
            GameObject[] nativeProps = GetNativeProps(nativeBp);

            List<GameObject> propObjects = new List<GameObject>();
            List<PropItemData> datas = new List<PropItemData>();
            List<DatabaseID> ids = new List<DatabaseID>();
            List<string> missing = new List<string>();
            for (int i = 0; i < props.Count; i++)
            {
                PropEntry p = props[i];
                DatabaseID id = p.ToDatabaseID();
                ids.Add(id);
                // i is the position in the config list, not in propObjects, so the native-blueprint
                // fallback compares the same slot even after earlier pieces were skipped.
                GameObject go = ResolveGameObject(db, propDb, id, nativeProps, i);
                // A missing piece adds neither an object nor its data, so m_props and m_propData
                // keep the same length and order.
                if (go == null) { missing.Add(DescribeCloth(p)); continue; }

                propObjects.Add(go);

                PropItemData d = new PropItemData();
                d.m_positionOffset = p.PositionOffset;
                d.m_scale = (p.Scale == Vector3.zero) ? Vector3.one : p.Scale;
                d.m_equip = (UnitRig.EquipType)p.Equip;
                // When an array is null, PropItemData keeps its own default value.
                if (p.Colors != null) d.m_colors = p.Colors;
                if (p.IsTeamColor != null) d.m_isTeamColor = p.IsTeamColor;
                datas.Add(d);
            }

            bp.m_props = propObjects.ToArray();
            bp.m_propData = datas.ToArray();
            // m_propDatabaseIds is set by reflection with every configured id, including skipped
            // pieces, so its length is props.Count.
            SeldarixReflect.Set(bp, "m_propDatabaseIds", ids.ToArray());

            SeldarixPlugin.Log.LogInfo("服装 " + propObjects.Count + "/" + props.Count + " 件");
            if (missing.Count > 0)
                SeldarixPlugin.Log.LogWarning("缺 " + missing.Count + " 件: " + string.Join(", ", missing.ToArray()));
            // Returns the number of pieces resolved. With 12 configured and 2 missing, the log
            // shows 10/12, warns with the 2 names, and 10 is returned.
            return propObjects.Count;
        }

        static GameObject ResolveGameObject(ContentDatabase db,
            Dictionary<DatabaseID, GameObject> propDb, DatabaseID id, GameObject[] nativeFallback, int index)
        {
            // Lookup order: ContentDatabase by id, then the native blueprint's prop at the same
            // index, then the character prop dictionary.
            if (db != null)
            {
                GameObject go = db.GetGameObject(id);
                if (go != null) return go;
            }

            // 其次取原生蓝图同一位置上的 prop
            if (nativeFallback != null && index >= 0 && index < nativeFallback.Length && nativeFallback[index] != null)
                return nativeFallback[index];

            // 最后查 LandfallContentDatabase.m_characterProps（Dictionary<DatabaseID,GameObject>）
            GameObject go2;
            // Entries that map to null are treated as absent.
            if (propDb != null && propDb.TryGetValue(id, out go2) && go2 != null) return go2;

            return null;
        }

        /// <summary>
        /// Any exception while reading m_props becomes null, so there is no native fallback.
        /// </summary>
        static GameObject[] GetNativeProps(UnitBlueprint nativeBp)
        {
            if (nativeBp == null) return null;
            try { return nativeBp.m_props; }
            catch { return null; }
        }

        /// <summary>
        /// Returns null when either database is null, or when the field value is not a
        /// Dictionary&lt;DatabaseID, GameObject&gt;.
        /// </summary>
        static Dictionary<DatabaseID, GameObject> GetPropDatabase(ContentDatabase db)
        {
            if (db == null || db.LandfallContentDatabase == null) return null;
            return SLMA.s.GetField<LandfallContentDatabase>(db.LandfallContentDatabase, "m_characterProps")
                as Dictionary<DatabaseID, GameObject>;
        }

        static string DescribeCloth(PropEntry p)
        {
            ClothEntry c;
            // Shows the piece's name from the clothes table when its Id is a known hash; otherwise
            // shows the numeric id.
            if (TryGetByHash(p.Id, out c) && !string.IsNullOrEmpty(c.Name)) return c.Name;
            return p.Id.ToString();
        }

        // ────────────────────────────────────────────────────────────────
        // 简易 JSON 读取
        // ────────────────────────────────────────────────────────────────

        static bool IsAllDigits(string s)
        {
            // The empty string is not treated as a number.
            if (s.Length == 0) return false;
            for (int i = 0; i < s.Length; i++)
                if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        static bool IsDigitAt(string text, int i)
        {
            // The bounds check stops digit scanning cleanly at the end of the text.
            return i < text.Length && text[i] >= '0' && text[i] <= '9';
        }

        static int ReadIntAfter(string text, int keyIndex)
        {
            // Math.Round rounds halves to even: 2.6 → 3 and 2.5 → 2.
            return (int)Math.Round(ReadFloatAfter(text, keyIndex));
        }

        /// <summary>读 keyIndex 之后第一个冒号后面的数字；读不到返回 0。</summary>
        static double ReadFloatAfter(string text, int keyIndex)
        {
            // Returns 0 for a missing key, a missing colon or an unparsable token, so callers
            // cannot tell 0 from absent.
            if (keyIndex < 0) return 0f;
            int colon = text.IndexOf(':', keyIndex);
            if (colon < 0) return 0f;

            int i = colon + 1;
            while (i < text.Length && (text[i] == ' ' || text[i] == '\t' || text[i] == '\n' || text[i] == '\r')) i++;
            int start = i;
            // Scans only a JSON number shape. In "m_ID": -1.5e2, the token is "-1.5e2", which
            // gives -150.
            if (i < text.Length && (text[i] == '-' || text[i] == '+')) i++;
            while (IsDigitAt(text, i)) i++;
            if (i < text.Length && text[i] == '.')
            {
                i++;
                while (IsDigitAt(text, i)) i++;
            }
            if (i < text.Length && (text[i] == 'e' || text[i] == 'E'))
            {
                i++;
                if (i < text.Length && (text[i] == '-' || text[i] == '+')) i++;
                while (IsDigitAt(text, i)) i++;
            }

            double v;
            // Invariant culture keeps '.' as the decimal point whatever the system locale.
            if (!double.TryParse(text.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return 0f;
            return v;
        }

        static Vector3 ReadVector3(string text, string key)
        {
            // Missing components read as 0. A missing key or object gives the zero vector, which
            // the callers treat as "use default scale".
            int k = text.IndexOf(key, StringComparison.Ordinal);
            if (k < 0) return Vector3.zero;
            int brace = text.IndexOf('{', k);
            if (brace < 0) return Vector3.zero;
            int end = MatchingBrace(text, brace);
            if (end < 0) return Vector3.zero;
            string sub = text.Substring(brace, end - brace + 1);
            return new Vector3(
                (float)ReadFloatAfter(sub, sub.IndexOf("\"x\"", StringComparison.Ordinal)),
                (float)ReadFloatAfter(sub, sub.IndexOf("\"y\"", StringComparison.Ordinal)),
                (float)ReadFloatAfter(sub, sub.IndexOf("\"z\"", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Splits the array text on commas and rounds float entries. "[1, 2.0, 3]" gives {1, 2, 3}.
        /// Non-numeric entries are dropped, and an empty result is null.
        /// </summary>
        static int[] ReadIntArray(string text, string key)
        {
            string inner = ReadArrayInner(text, key);
            if (inner == null) return null;
            List<int> list = new List<int>();
            foreach (string part in inner.Split(','))
            {
                string s = part.Trim();
                if (s.Length == 0) continue;
                int n;
                float f;
                if (int.TryParse(s, out n)) list.Add(n);
                else if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                    list.Add((int)Math.Round(f));
            }
            return list.Count > 0 ? list.ToArray() : null;
        }

        static bool[] ReadBoolArray(string text, string key)
        {
            string inner = ReadArrayInner(text, key);
            if (inner == null) return null;
            List<bool> list = new List<bool>();
            foreach (string part in inner.Split(','))
            {
                string s = part.Trim();
                if (s.Length == 0) continue;
                // Anything but "true" (any case) counts as false: "[true, 0, False]" gives {true,
                // false, false}.
                list.Add(string.Equals(s, "true", StringComparison.OrdinalIgnoreCase));
            }
            return list.Count > 0 ? list.ToArray() : null;
        }

        static string ReadArrayInner(string text, string key)
        {
            int k = text.IndexOf(key, StringComparison.Ordinal);
            if (k < 0) return null;
            int open = text.IndexOf('[', k);
            if (open < 0) return null;
            int close = MatchingBracket(text, open);
            if (close < 0) return null;
            // Returns the text between the brackets, without the brackets themselves.
            return text.Substring(open + 1, close - open - 1);
        }

        static int MatchingBracket(string s, int start)
        {
            return MatchPair(s, start, '[', ']');
        }

        static int MatchingBrace(string s, int start)
        {
            return MatchPair(s, start, '{', '}');
        }

        /// <summary>找 start 处开括号对应的闭括号，跳过字符串里的括号。</summary>
        static int MatchPair(string s, int start, char open, char close)
        {
            // Returns -1 unless start points at the opening character.
            if (start < 0 || start >= s.Length || s[start] != open) return -1;
            int depth = 0;
            bool inString = false;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (inString)
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string.
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == open) depth++;
                else if (c == close)
                {
                    depth--;
                    // Depth returns to 0 at the matching close. For "{a:{b}}" from 0, the result
                    // is 6.
                    if (depth == 0) return i;
                }
            }
            // Unbalanced input gives -1.
            return -1;
        }

        static string ReadManifestText(string resourcePath)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePath))
            {
                // A missing resource gives null, which callers treat as "no data". The text is
                // decoded as UTF-8.
                if (stream == null) return null;
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
    }
}
