/*
 * Turns a parsed JSON configuration into a list of recipe definitions, and holds the sample
 * configuration text. ParseAll finds the recipe array, which is either the root itself or an array
 * under one of several keys. It hands each object entry to ParseOne, which reads every field
 * through GetFirst so that English, Chinese and alternate spellings of a key are all accepted.
 * Ingredient lists go through ParseIngredients. The unlock setting goes through ApplyUnlock after
 * the other fields, because it may replace the tech read earlier. Optional fields stay null when
 * their key is absent.
 */
using System;
using System.Collections.Generic;
using BepInEx;

namespace DSPCustomRecipes
{
    #region ------------------------------------------------------------------ 配置数据结构

    /// <summary>一种物品（以及数量）。</summary>
    public sealed class IngredientSpec
    {
        /// <summary>物品 ID</summary>
        public string Item;
        /// <summary>数量（必须 >= 1）</summary>
        public int Count = 1;

        /// <summary>
        /// Leaves Item null and Count at 1.
        /// </summary>
        public IngredientSpec() { }
        public IngredientSpec(string item, int count) { Item = item; Count = count; }

        /// <summary>
        /// Gives the item and amount, so an Item of "Iron Ore" with Count 2 prints "Iron Ore x2"; a
        /// null Item prints just " x2".
        /// </summary>
        public override string ToString()
        {
            return Item + " x" + Count;
        }
    }

    /// <summary>一条自定义配方的定义。</summary>
    public sealed class RecipeDefinition
    {
        /// <summary>在配置数组中的序号（从 1 开始），用于报错提示</summary>
        public int Index;
        /// <summary>自定义名字（可选）</summary>
        public string Name;
        /// <summary>描述（可选）</summary>
        public string Description;
        /// <summary>模板配方 ID / 别名（可选，用于“以某个现有配方为模板再改”）</summary>
        public string BaseSpec;
        /// <summary>配方类型名（可选）</summary>
        public string TypeName;
        /// <summary>生产耗时（可选）</summary>
        public float? TimeSeconds;
        /// <summary>是否显示在复制台 / 手搓菜单（可选）</summary>
        public bool? Handcraft;
        /// <summary>解锁方式</summary>
        public UnlockMode Unlock = UnlockMode.Always;
        /// <summary>解锁科技（名称或 ID，可选）</summary>
        public string UnlockTech;
        /// <summary>图标使用的物品（可选）</summary>
        public string IconItem;
        /// <summary>手动指定的图标格子（可选）</summary>
        public int? GridIndex;
        /// <summary>explicit 选项（可选）</summary>
        public bool? Explicit;
        /// <summary>输入原料</summary>
        public List<IngredientSpec> Inputs = new List<IngredientSpec>();
        /// <summary>输出物品</summary>
        public List<IngredientSpec> Outputs = new List<IngredientSpec>();

        // ----------------------------------------------------------------- 解析

        public static List<RecipeDefinition> ParseAll(JsonValue root)
        {
            var result = new List<RecipeDefinition>();
            // A missing or null document yields an empty list rather than an error.
            if (root == null || root.IsNull)
            {
                return result;
            }

            // 根节点允许是数组，也允许是 { "recipes": [...] } 这样的对象
            JsonValue array = root;
            if (root.Kind == JsonKind.Object)
            {
                // Keys are tried in order, so "recipes" wins over "items" and "items" over "list";
                // an object with none of them leaves array null and falls through to the
                // exception.
                array = root.Get("recipes") ?? root.Get("items") ?? root.Get("list");
            }
            List<JsonValue> list = array == null ? null : array.AsArray();
            if (list == null)
            {
                throw new FormatException("配置文件根节点必须是数组，或者包含 \"recipes\" 数组的对象。");
            }

            for (int i = 0; i < list.Count; i++)
            {
                JsonValue entry = list[i];
                // Non-object entries are skipped, but i still advances, so Index keeps the entry's
                // position in the whole array: in [42, {...}] the object gets Index 2.
                if (entry == null || entry.Kind != JsonKind.Object)
                {
                    continue;
                }
                result.Add(ParseOne(entry, i));
            }
            return result;
        }

        private static RecipeDefinition ParseOne(JsonValue entry, int index)
        {
            // Index is 1-based for error messages, so the first array element is 1.
            var def = new RecipeDefinition { Index = index + 1 };

            // Each lookup takes the first listed key that is found, so "name" takes precedence
            // over "名称" when both appear.
            def.Name = ReadFirstString(entry, "name", "名称", "displayName");
            def.Description = ReadFirstString(entry, "description", "desc", "描述");
            def.BaseSpec = ReadFirstString(entry, "base", "from", "copyFrom", "基础配方");
            def.TypeName = ReadFirstString(entry, "type", "recipeType", "类型");
            def.IconItem = ReadFirstString(entry, "icon", "iconItem", "图标");
            def.UnlockTech = ReadFirstString(entry, "tech", "unlockTech", "解锁科技");

            JsonValue timeValue = GetFirst(entry, "time", "timeSpend", "seconds", "时间", "耗时");
            if (timeValue != null)
            {
                // A time that does not read as a number leaves TimeSeconds null; a number is
                // narrowed from double to float.
                double? t = timeValue.AsNumber();
                if (t != null)
                {
                    def.TimeSeconds = (float)t.Value;
                }
            }
            JsonValue gridValue = GetFirst(entry, "gridIndex", "grid", "格子");
            if (gridValue != null)
            {
                // Once the key is found, GridIndex takes whatever AsInt yields, including null.
                def.GridIndex = gridValue.AsInt();
            }
            JsonValue handValue = GetFirst(entry, "handcraft", "manual", "手搓");
            if (handValue != null)
            {
                def.Handcraft = handValue.AsBool();
            }
            JsonValue explicitValue = GetFirst(entry, "explicit");
            if (explicitValue != null)
            {
                def.Explicit = explicitValue.AsBool();
            }

            // Absent ingredient keys give empty lists rather than null, since ParseIngredients
            // returns a list on every path.
            def.Inputs = ParseIngredients(GetFirst(entry, "inputs", "input", "in", "输入", "原料"));
            def.Outputs = ParseIngredients(GetFirst(entry, "outputs", "output", "out", "results", "产出", "输出", "产物"));

            // An explicit unlock value decides the mode, and a tech name alone switches the mode
            // to Tech only when there is no such value. So {"tech":"X"} gives Tech, while
            // {"unlock":"always","tech":"X"} stays Always with UnlockTech still X.
            JsonValue unlockValue = GetFirst(entry, "unlock", "解锁");
            if (unlockValue != null)
            {
                // If the unlock value reads as null or empty, ApplyUnlock returns at once and the
                // mode stays Always, even when a tech was given, because the else branch is
                // skipped.
                ApplyUnlock(def, unlockValue.AsString(null));
            }
            else if (!string.IsNullOrEmpty(def.UnlockTech))
            {
                def.Unlock = UnlockMode.Tech;
            }
            return def;
        }

        private static void ApplyUnlock(RecipeDefinition def, string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }
            // English keywords are matched after lowercasing and Chinese ones on the trimmed text.
            // The checks run in order: Always words, then Never words, then the "tech:" prefix.
            string text = raw.Trim();
            string lower = text.ToLowerInvariant();
            if (lower == "always" || lower == "true" || lower == "auto" || text == "总是" || text == "默认")
            {
                def.Unlock = UnlockMode.Always;
                return;
            }
            if (lower == "never" || lower == "none" || lower == "false" || text == "从不" || text == "无")
            {
                def.Unlock = UnlockMode.Never;
                return;
            }
            if (lower.StartsWith("tech:"))
            {
                def.Unlock = UnlockMode.Tech;
                // The prefix is cut from the trimmed original, which keeps the tech name's case:
                // "Tech: Smelting" gives UnlockTech "Smelting".
                def.UnlockTech = text.Substring(5).Trim();
                return;
            }
            // 其余情况视作科技名称/ID
            def.Unlock = UnlockMode.Tech;
            // Overwrites any tech read earlier from the tech keys.
            def.UnlockTech = text;
        }

        private static List<IngredientSpec> ParseIngredients(JsonValue value)
        {
            var result = new List<IngredientSpec>();
            // Null input gives an empty list, not null.
            if (value == null || value.IsNull)
            {
                return result;
            }

            // 形式1：数组 [{ "item": "铁矿", "count": 2 }, ...]  或  ["铁矿", "铜矿"]
            List<JsonValue> list = value.AsArray();
            if (list != null)
            {
                foreach (JsonValue element in list)
                {
                    if (element == null || element.IsNull)
                    {
                        continue;
                    }
                    // A bare string or number stands for one unit, and its text is used directly
                    // as the item name.
                    if (element.Kind == JsonKind.String || element.Kind == JsonKind.Number)
                    {
                        // 直接写物品名/ID 视作 1 个
                        result.Add(new IngredientSpec(element.AsString(null), 1));
                        continue;
                    }
                    // Elements of other kinds, such as booleans or nested arrays, are ignored.
                    if (element.Kind == JsonKind.Object)
                    {
                        string name = ReadFirstString(element, "item", "id", "name", "物品", "物品ID");
                        // Count defaults to 1 when the count key is absent or AsInt yields null;
                        // an entry with no name or with a count of zero or less is dropped.
                        int count = 1;
                        JsonValue countValue = GetFirst(element, "count", "amount", "num", "数量");
                        if (countValue != null)
                        {
                            int? c = countValue.AsInt();
                            if (c != null)
                            {
                                count = c.Value;
                            }
                        }
                        if (!string.IsNullOrEmpty(name) && count > 0)
                        {
                            result.Add(new IngredientSpec(name, count));
                        }
                    }
                }
                // Returning here keeps an array from also being read as an object.
                return result;
            }

            // 形式2：对象 { "铁矿": 2, "铜矿": 1 }
            if (value.Kind == JsonKind.Object)
            {
                // Each key is an item name and its value the amount, so { "铁矿": 2 } yields one
                // entry with Count 2; a pair whose value is not a positive integer is dropped.
                foreach (KeyValuePair<string, JsonValue> pair in value.ObjectValue)
                {
                    int? c = pair.Value.AsInt();
                    if (c != null && c.Value > 0)
                    {
                        result.Add(new IngredientSpec(pair.Key, c.Value));
                    }
                }
            }
            // A value that gives no array and is not an object ends here with an empty list.
            return result;
        }

        /// <summary>
        /// Returns the value of the first key whose lookup is non-null, so the argument order sets
        /// priority; returns null when every lookup returns null.
        /// </summary>
        private static JsonValue GetFirst(JsonValue obj, params string[] keys)
        {
            foreach (string key in keys)
            {
                JsonValue v = obj.Get(key);
                if (v != null)
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts the GetFirst hit to text with a null fallback, so a missing key gives null.
        /// </summary>
        private static string ReadFirstString(JsonValue obj, params string[] keys)
        {
            JsonValue v = GetFirst(obj, keys);
            return v == null ? null : v.AsString(null);
        }
    }

    /// <summary>解锁方式。</summary>
    public enum UnlockMode
    {
        /// <summary>直接解锁</summary>
        Always,
        /// <summary>依赖某个科技</summary>
        Tech,
        /// <summary>不自动解锁</summary>
        Never
    }

    #endregion ------------------------------------------------------------------

    #region ------------------------------------------------------------------ 默认配置文件内容

    /// <summary>
    /// 示例配置（文件内允许用 // 写注释）。
    /// </summary>
    public static class DefaultConfig
    {
        /// <summary>
        /// This sample uses // comments inside JSON, so the text it is parsed with must accept
        /// them. It writes only the primary English keys, though ParseOne also takes their aliases.
        /// Its gridIndex rule is page*1000+row*100+column, so 2101 is page 2, row 1, column 1.
        /// </summary>
        public const string Text =
            "{\n" +
            "  // ===== 自定义配方配置 =====\n" +
            "  // 修改后需要重启游戏才会生效。\n" +
            "  // 物品可以填中文名（如 \"铁矿\"）、英文名（如 \"Iron Ore\"，会自动对照）或物品 ID（如 1001）。\n" +
            "  // 一条配方里：\n" +
            "  //   name        显示名称（可选）\n" +
            "  //   description 说明文字（可选）\n" +
            "  //   base        以某个现有配方为模板（配方 ID 或名称），下面写了的字段会覆盖模板内容\n" +
            "  //   type        配方类型：Smelt(冶炼) / Chemical(化工) / Refine(精炼) / Assemble(制造)\n" +
            "  //               / Particle(粒子) / Fractionate(分馏) / Research(研究)\n" +
            "  //   time        单次生产耗时（秒）\n" +
            "  //   inputs      输入物品\n" +
            "  //   outputs     产出物品\n" +
            "  //   handcraft   是否显示在复制台（手搓）里，默认 false\n" +
            "  //   unlock      always(默认，直接解锁) / none(不自动解锁) / tech:<科技名称或ID>\n" +
            "  //   icon        自定义图标所用物品（可选，默认使用产出物品的图标）\n" +
            "  //   gridIndex   手动指定图标格子（可选，填 页*1000+行*100+列，例如 2101）\n" +
            "\n" +
            "  \"recipes\": [\n" +
            "    {\n" +
            "      // 示例 1：完全新增——电弧熔炉用 1 个铁矿直接熔出 2 个铁块\n" +
            "      \"name\": \"高效冶炼铁块\",\n" +
            "      \"description\": \"铁矿 x1 -> 铁块 x2\",\n" +
            "      \"type\": \"Smelt\",\n" +
            "      \"time\": 1,\n" +
            "      \"inputs\":  [ { \"item\": \"铁矿\", \"count\": 1 } ],\n" +
            "      \"outputs\": [ { \"item\": \"铁块\", \"count\": 2 } ],\n" +
            "      \"handcraft\": false\n" +
            "    },\n" +
            "    {\n" +
            "      // 示例 2：以现有配方 \"铁块\" 为模板，只改耗时并允许手搓\n" +
            "      \"name\": \"铁块（快速手搓版）\",\n" +
            "      \"description\": \"以原版铁块配方为模板，耗时缩短到 0.5 秒\",\n" +
            "      \"base\": \"铁块\",\n" +
            "      \"time\": 0.5,\n" +
            "      \"inputs\":  [ { \"item\": \"铁矿\", \"count\": 2 } ],\n" +
            "      \"outputs\": [ { \"item\": \"铁块\", \"count\": 1 } ],\n" +
            "      \"handcraft\": true\n" +
            "    }\n" +
            "  ]\n" +
            "}\n";
    }

    #endregion ------------------------------------------------------------------
}
