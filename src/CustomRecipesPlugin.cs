/*
 * Reads recipe definitions from a JSON file in the BepInEx config folder at startup. Inside
 * LDBTool's PostAddDataAction callback, it turns each definition into a RecipeProto, picking free
 * recipe IDs, unique names and icon grid cells by scanning LDB and LDBTool's pending queues. When
 * VFPreload finishes loading, a postfix starts a coroutine that waits for LDBTool's Finshed flag
 * and injects the recipes itself if the callback never ran. The coroutine then preloads each added
 * recipe and rebuilds the item recipe caches and the icon set. The static AddedRecipes and
 * RecipeDefinitions collections carry state between these stages and the GameHistoryData patches,
 * which mark recipes unlocked according to each definition's unlock mode, while the nested Lookup
 * class resolves item, recipe and tech references given as IDs or names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace DSPCustomRecipes
{
    /// <summary>
    /// 通过 LDBTool（PostAddDataAction + Harmony 绑定数据，兼容 v3.0.0+）
    /// 向游戏添加自定义的配方。
    ///
    /// 工作方式：
    ///  1. 启动时从 BepInEx/config/dsp.customrecipes/recipes.json 读取配方定义（只解析，不碰游戏数据）；
    ///  2. 在 LDBTool.PostAddDataAction 回调里创建 RecipeProto 并交给 LDBTool 做批量注入
    ///     （此时物品与科技原型已经就绪，配方可以正确引用物品 ID 与科技）；
    ///  3. 通过补丁挂接 VFPreload.InvokeOnLoadWorkEnded，在加载完成后为新配方调用 Preload
    ///     （创建图标/锁定信息等运行期数据）；
    ///  4. 按需重建物品的 recipes 缓存并重建图标集，让"物品来源/配方选择"界面看到新配方；
    ///  5. 监听存档读取 / 新游戏 / 研究科技补丁，将自定义配方设为"已解锁"。
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(LDBToolGuid, BepInDependency.DependencyFlags.HardDependency)]
    public partial class CustomRecipesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony instance ID and the name of the config subfolder, so
        /// changing it changes where recipes.json is read from.
        /// </summary>
        public const string ModGuid = "dsp.customrecipes";
        public const string ModName = "DSP Custom Recipes";
        public const string ModVersion = "1.0.0";
        /// <summary>
        /// The plugin is declared with a hard dependency on this GUID because it calls LDBTool
        /// members directly, both by type and through reflection.
        /// </summary>
        public const string LDBToolGuid = "me.xiaoye97.plugin.Dyson.LDBTool";

        /// <summary>
        /// Assigned in Awake. It is static so that the static helpers and the nested Harmony patch
        /// classes can log without an instance.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Needed because OnLoadWorkEndedPostfix is static, while StartCoroutine must be called on
        /// a MonoBehaviour instance.
        /// </summary>
        internal static CustomRecipesPlugin Instance;

        private Harmony _harmony;
        /// <summary>
        /// Recipes queued for injection, in definition order. FinishSetupRoutine treats an empty
        /// list while Definitions is non-empty as the sign that the LDBTool callback never ran.
        /// </summary>
        private static readonly List<RecipeProto> AddedRecipes = new List<RecipeProto>();
        /// <summary>
        /// Maps each built proto back to its definition, keyed by object reference, so ApplyRecipes
        /// can read IconItem and UnlockAll can read the unlock mode.
        /// </summary>
        private static readonly Dictionary<RecipeProto, RecipeDefinition> RecipeDefinitions = new Dictionary<RecipeProto, RecipeDefinition>();
        /// <summary>
        /// Filled once in Awake. Its count decides whether the LDBTool callback is subscribed and
        /// whether the fallback injection runs.
        /// </summary>
        private static readonly List<RecipeDefinition> Definitions = new List<RecipeDefinition>();
        /// <summary>
        /// Set once setup completes, including the case where there was nothing to add, so a later
        /// load-finished event does not redo the work.
        /// </summary>
        internal static bool SetupFinished = false;
        /// <summary>
        /// Counts the recipes whose Preload succeeded, which is reported against AddedRecipes.Count
        /// in the completion log.
        /// </summary>
        internal static int AppliedCount = 0;
        /// <summary>
        /// Keeps the grid-overflow warning to one log entry per session, however many recipes spill
        /// past page 2.
        /// </summary>
        private static bool _warnedGridOverflow = false;

        // 通过反射检查 LDBTool 的 Finshed 标志，判断何时可以重建物品缓存。
        private static FieldInfo _ldbToolFinishedField;
        /// <summary>
        /// The reflection handles below are looked up on first use and cached. If a lookup fails,
        /// the handle stays null and the lookup is attempted again on the next call.
        /// </summary>
        private static MethodInfo _findRecipesMethod;
        private static MethodInfo _unlockRecipeMethod;

        private void Awake()
        {
            // Instance and Log must be set before LoadDefinitions runs, because it logs through
            // Log.
            Instance = this;
            Log = Logger;

            // Definitions are read first because the subscription decision below depends on their
            // count.
            LoadDefinitions();

            // 定义读取成功后才挂接注入回调
            if (Definitions.Count > 0)
            {
                // With no definitions there is no subscription. FinishSetupRoutine then finds both
                // lists empty and simply marks setup finished.
                LDBTool.PostAddDataAction += OnPostAddData;
            }

            _harmony = new Harmony(ModGuid);
            try
            {
                // Applies the nested [HarmonyPatch] classes on GameHistoryData. A failure here is
                // only logged, so the VFPreload hook below is still attempted.
                _harmony.PatchAll(typeof(CustomRecipesPlugin).Assembly);
            }
            catch (Exception e)
            {
                Log.LogError($"Harmony 补丁失败：{e}");
            }

            // 挂接 VFPreload 的加载完成回调：
            // 此时游戏数据（配方图标等）已创建完毕，可以安全地完成自定义配方的初始化
            PatchVFPreload();
        }

        private void PatchVFPreload()
        {
            try
            {
                // VFPreload is resolved by name at runtime, so when the type is missing Awake logs
                // an error and returns instead of throwing.
                Type preloadType = AccessTools.TypeByName("VFPreload");
                if (preloadType == null)
                {
                    Log.LogError("找不到 VFPreload 类型，无法挂接加载完成回调，自定义配方可能不会生效。");
                    return;
                }
                MethodInfo target = AccessTools.Method(preloadType, "InvokeOnLoadWorkEnded");
                // The binding flags must include NonPublic and Static because the postfix is a
                // private static method.
                MethodInfo postfix = typeof(CustomRecipesPlugin).GetMethod(
                    nameof(OnLoadWorkEndedPostfix),
                    BindingFlags.Static | BindingFlags.NonPublic);
                // Any exception raised while applying this patch, such as one caused by an
                // unresolved target method, is caught and logged below.
                _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception e)
            {
                Log.LogError($"挂接 VFPreload 失败：{e}");
            }
        }

        /// <summary>VFPreload 加载完成后：启动协程，确认 LDBTool 完成注入后建立配方缓存。</summary>
        private static void OnLoadWorkEndedPostfix()
        {
            // Guards against the load event arriving while no plugin instance exists.
            if (Instance != null)
            {
                // A coroutine is used because setup has to wait across frames for LDBTool's
                // Finshed flag.
                Instance.StartCoroutine(Instance.FinishSetupRoutine());
            }
        }

        #region 配置文件与定义解析

        /// <summary>
        /// For example, this resolves to the dsp.customrecipes folder inside BepInEx/config.
        /// </summary>
        internal static string ConfigDirectory => Path.Combine(Paths.ConfigPath, ModGuid);
        internal static string ConfigFilePath => Path.Combine(ConfigDirectory, "recipes.json");

        private void LoadDefinitions()
        {
            try
            {
                // On first run the folder and a default recipes.json are created, so the file is
                // always parsed even when the user has not written one.
                if (!Directory.Exists(ConfigDirectory))
                {
                    Directory.CreateDirectory(ConfigDirectory);
                }
                if (!File.Exists(ConfigFilePath))
                {
                    // Written as UTF-8 without a byte-order mark. ReadAllText with Encoding.UTF8
                    // below accepts the file with or without one.
                    File.WriteAllText(ConfigFilePath, DefaultConfig.Text, new UTF8Encoding(false));
                    Log.LogInfo($"已生成默认配置文件：{ConfigFilePath}");
                }
                string text = File.ReadAllText(ConfigFilePath, Encoding.UTF8);
                JsonValue root = JsonValue.Parse(text);
                // If reading or parsing throws before AddRange, Definitions stays empty and no
                // recipes are added this session.
                Definitions.AddRange(RecipeDefinition.ParseAll(root));
                Log.LogInfo($"读取到 {Definitions.Count} 条自定义配方定义：{ConfigFilePath}");
            }
            catch (Exception e)
            {
                Log.LogError($"读取配置文件失败，本次不会添加任何配方：{e}");
            }
        }

        #endregion

        #region LDBTool 数据注入

        private static void OnPostAddData()
        {
            // 在 LDBTool 的数据注入回调里注册配置文件中的全部配方。
            RegisterAllRecipes(null);
        }

        /// <summary>
        /// 收集当前 LDB 中已经被使用的图标格子，避免与游戏原版（以及其它模组）
        /// 已经注册的配方图标位置冲突。
        /// </summary>
        private static HashSet<int> CollectUsedGridIndexes()
        {
            // A GridIndex of zero or less means no cell is assigned, so only positive values are
            // counted as occupied.
            HashSet<int> used = new HashSet<int>();
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (recipe != null && recipe.GridIndex > 0)
                {
                    used.Add(recipe.GridIndex);
                }
            }
            // 也把其他模组已经加入 LDBTool 队列、但尚未合并到 LDB 中的配方算进去
            foreach (RecipeProto recipe in EnumeratePendingProtos<RecipeProto>())
            {
                if (recipe != null && recipe.GridIndex > 0)
                {
                    used.Add(recipe.GridIndex);
                }
            }
            return used;
        }

        /// <summary>
        /// 枚举 LDBTool 当前缓冲队列（PostToAdd / PreToAdd）里的原型，
        /// 用于把其他模组已经排队、尚未合并到 LDB 的原型纳入冲突检查。
        /// </summary>
        private static IEnumerable<T> EnumeratePendingProtos<T>() where T : Proto
        {
            // Reads LDBTool's static PostToAdd and PreToAdd fields by reflection and treats each
            // as a sequence of batches, each batch being a sequence of protos. Any value of
            // another shape is skipped. Only the field lookups are wrapped in try blocks, because
            // C# forbids yield return inside a try block that has a catch clause.
            foreach (string fieldName in new[] { "PostToAdd", "PreToAdd" })
            {
                FieldInfo field = null;
                try { field = AccessTools.Field(typeof(LDBTool), fieldName); }
                catch { /* 没有这个字段时忽略 */ }
                // A missing field or a failed read yields nothing, so conflict checks fall back to
                // LDB contents alone.
                if (field == null)
                {
                    continue;
                }

                object value = null;
                try { value = field.GetValue(null); }
                catch { /* 读取失败时忽略 */ }

                if (!(value is IEnumerable queue))
                {
                    continue;
                }
                foreach (object batch in queue)
                {
                    if (!(batch is IEnumerable protos))
                    {
                        continue;
                    }
                    foreach (object item in protos)
                    {
                        // The type test drops nulls and protos of other kinds, so items or techs
                        // queued in the same batch are not counted as recipes.
                        if (item is T proto)
                        {
                            yield return proto;
                        }
                    }
                }
            }
        }

        /// <summary>收集当前 LDB 中已经被使用的配方 ID，避免与原版或其他模组冲突。</summary>
        private static HashSet<int> CollectUsedRecipeIds()
        {
            HashSet<int> used = new HashSet<int>();
            // LDBTool 尚未合并的队列也一并纳入，
            // 否则会与其他模组已经排队的配方 ID 撞到一起
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (recipe != null)
                {
                    used.Add(recipe.ID);
                }
            }
            // No null check is needed here because EnumeratePendingProtos only yields non-null
            // values that passed its type test.
            foreach (RecipeProto recipe in EnumeratePendingProtos<RecipeProto>())
            {
                used.Add(recipe.ID);
            }
            return used;
        }

        /// <summary>为全部配置文件里的配方创建原型，并交给 LDBTool 注入。</summary>
        private static void RegisterAllRecipes(HashSet<int> ids)
        {
            try
            {
                // With no definitions there is nothing to build, and AddedRecipes stays empty.
                if (Definitions.Count == 0)
                {
                    return;
                }

                if (ids == null)
                {
                    ids = CollectUsedRecipeIds();
                }
                HashSet<int> usedGrids = CollectUsedGridIndexes();

                // New IDs start one above the highest used ID. For example, used IDs {1, 2, 5}
                // give 6, and an empty set gives 1.
                int nextId = (ids.Count > 0 ? ids.Max() : 0) + 1;
                // Names are compared case-insensitively, so "Gear" and "gear" count as a clash.
                // Only names already in LDB are gathered here; names of recipes built in this
                // batch are added by BuildRecipe.
                HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (RecipeProto recipe in LDB.recipes.dataArray)
                {
                    if (recipe != null && !string.IsNullOrEmpty(recipe.Name))
                    {
                        usedNames.Add(recipe.Name);
                    }
                }

                // The sets and nextId are shared across iterations so recipes in the same batch do
                // not collide. Each definition has its own try block, so one bad entry does not
                // stop the others.
                foreach (RecipeDefinition def in Definitions)
                {
                    try
                    {
                        RecipeProto recipe = BuildRecipe(def, ids, usedGrids, usedNames, ref nextId);
                        if (recipe == null)
                        {
                            continue;
                        }
                        // The recipe is queued with LDBTool. ApplyRecipes later verifies that it
                        // actually reached LDB.recipes.dataArray.
                        LDBTool.PostAddProto(recipe);
                        AddedRecipes.Add(recipe);
                        RecipeDefinitions[recipe] = def;
                        // TimeSpend is stored in ticks at 60 per second, so a value of 120 is
                        // logged as 2s.
                        Log.LogInfo(string.Format(
                            "已排队注入自定义配方 [{0}] ID={1} 类型={2} 耗时={3:0.##}s 输入={4} 产出={5}",
                            recipe.Name, recipe.ID, recipe.Type, recipe.TimeSpend / 60f,
                            DescribeItems(recipe.Items, recipe.ItemCounts),
                            DescribeItems(recipe.Results, recipe.ResultCounts)));
                    }
                    catch (Exception e)
                    {
                        Log.LogError(string.Format("创建第 {0} 条自定义配方失败：{1}", def.Index, e));
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError($"注入自定义配方时发生异常：{e}");
            }
        }

        /// <summary>按定义创建一条配方原型（尚未 Preload，仅做数据准备）。</summary>
        private static RecipeProto BuildRecipe(RecipeDefinition def, HashSet<int> ids, HashSet<int> usedGrids,
            HashSet<string> usedNames, ref int nextId)
        {
            // ---- 基础配方（可选）
            RecipeProto baseRecipe = null;
            // The base recipe is optional. If it cannot be found, a warning is logged and building
            // continues without it, so inputs and outputs must then come entirely from the
            // definition.
            if (!string.IsNullOrEmpty(def.BaseSpec))
            {
                baseRecipe = Lookup.FindRecipe(def.BaseSpec);
                if (baseRecipe == null)
                {
                    Log.LogWarning($"配方 [{def.Name}] 的 base=\"{def.BaseSpec}\" 找不到，将只使用自定义内容。");
                }
            }

            // ---- 类型
            ERecipeType type = ERecipeType.Assemble;
            // The type is chosen in this order: the parsed name if it is valid; otherwise the base
            // recipe's type or Assemble. With no type name at all, the base recipe's type is used,
            // or Assemble when there is no base.
            if (!string.IsNullOrEmpty(def.TypeName))
            {
                if (!TryParseRecipeType(def.TypeName, out type))
                {
                    type = baseRecipe != null ? baseRecipe.Type : ERecipeType.Assemble;
                    Log.LogWarning($"配方 [{def.Name}] 的类型 \"{def.TypeName}\" 无法识别，使用 {type}。");
                }
            }
            else if (baseRecipe != null)
            {
                type = baseRecipe.Type;
            }

            // ---- 输入输出
            List<int> itemIds = new List<int>();
            List<int> itemCounts = new List<int>();
            List<int> resultIds = new List<int>();
            List<int> resultCounts = new List<int>();

            // Inputs are inherited only when the definition lists none and a base recipe exists.
            // Otherwise they are resolved, and any unresolvable entry rejects the whole recipe.
            if (def.Inputs.Count == 0 && baseRecipe != null)
            {
                itemIds.AddRange(baseRecipe.Items);
                itemCounts.AddRange(baseRecipe.ItemCounts);
            }
            else if (!ResolveIngredients(def, def.Inputs, itemIds, itemCounts, "输入"))
            {
                return null;
            }

            if (def.Outputs.Count == 0 && baseRecipe != null)
            {
                resultIds.AddRange(baseRecipe.Results);
                resultCounts.AddRange(baseRecipe.ResultCounts);
            }
            else if (!ResolveIngredients(def, def.Outputs, resultIds, resultCounts, "产出"))
            {
                return null;
            }

            // This catches a definition with no entries and no base recipe: ResolveIngredients
            // returns true for an empty list and leaves the output lists empty.
            if (itemIds.Count == 0 || resultIds.Count == 0)
            {
                Log.LogError(string.Format("配方 [{0}] 缺少输入或产出，已跳过。", def.Name));
                return null;
            }

            // 分馏配方要求输入和产出都只能有 1 种物品
            if (type == ERecipeType.Fractionate && (itemIds.Count != 1 || resultIds.Count != 1))
            {
                Log.LogError(string.Format("配方 [{0}] 是分馏配方，输入与产出都只能有 1 种物品，已跳过。", def.Name));
                return null;
            }

            // ---- 耗时与其他属性
            float seconds = def.TimeSeconds ?? (baseRecipe != null ? baseRecipe.TimeSpend / 60f : 1f);
            int timeSpend = Mathf.Max(1, Mathf.RoundToInt(seconds * 60f));

            string name = def.Name;
            if (string.IsNullOrEmpty(name))
            {
                name = baseRecipe != null ? baseRecipe.Name + " (自定义)" : "自定义配方 " + def.Index;
            }
            string uniqueName = name;
            // For example, if "Gear" is taken the name becomes "Gear #2", and if that is also
            // taken, "Gear #3". The chosen name is recorded so later definitions see it.
            for (int suffix = 2; usedNames.Contains(uniqueName); suffix++)
            {
                uniqueName = name + " #" + suffix;
            }
            usedNames.Add(uniqueName);

            string description = def.Description;
            if (string.IsNullOrEmpty(description))
            {
                // The default description is built from the resolved item lists, so it reflects
                // any inputs or outputs inherited from the base recipe.
                description = string.Format("自定义配方：{0} → {1}",
                    DescribeItems(itemIds, itemCounts), DescribeItems(resultIds, resultCounts));
            }

            // ---- 解锁科技
            TechProto preTech = null;
            // If the tech cannot be found, preTech stays null. UnlockAll only gates on a non-null
            // preTech, so such a recipe is unlocked directly.
            if (def.Unlock == UnlockMode.Tech)
            {
                preTech = Lookup.FindTech(def.UnlockTech);
                if (preTech == null)
                {
                    Log.LogWarning($"配方 [{uniqueName}] 指定的解锁科技 \"{def.UnlockTech}\" 找不到，改为直接解锁。");
                }
            }

            // ---- 图标格子
            int gridIndex;
            // A manual grid index is used as given without checking whether it is already
            // occupied. It is recorded so that automatic allocation avoids it.
            if (def.GridIndex.HasValue && def.GridIndex.Value > 0)
            {
                gridIndex = def.GridIndex.Value;
                // 1101 is the first cell AllocateGridIndex tries: page 1, row 1, column 1.
                if (gridIndex < 1101)
                {
                    Log.LogWarning($"配方 [{uniqueName}] 的 gridIndex={gridIndex} 小于 1101，配方可能不会显示在界面中。");
                }
                usedGrids.Add(gridIndex);
            }
            else
            {
                // 未手动指定时自动分配一个空闲格子
                gridIndex = AllocateGridIndex(usedGrids);
            }

            // ---- 配方 ID
            int id = nextId;
            // For example, with nextId 6 and IDs 6 and 7 already taken, the recipe gets 8 and
            // nextId becomes 9.
            while (ids.Contains(id))
            {
                id++;
            }
            nextId = id + 1;
            ids.Add(id);

            // ---- 组装原型
            RecipeProto recipe = new RecipeProto();
            recipe.ID = id;
            recipe.Name = uniqueName;
            recipe.Description = description;
            recipe.Type = type;
            recipe.TimeSpend = timeSpend;
            recipe.Items = itemIds.ToArray();
            recipe.ItemCounts = itemCounts.ToArray();
            recipe.Results = resultIds.ToArray();
            recipe.ResultCounts = resultCounts.ToArray();
            // Handcraft comes from the definition when given, otherwise from the base recipe, and
            // is false when there is no base recipe.
            recipe.Handcraft = def.Handcraft ?? (baseRecipe != null && baseRecipe.Handcraft);
            recipe.Explicit = def.Explicit ?? true;
            recipe.NonProductive = false;
            // The icon path is left empty. A custom icon from IconItem is applied after Preload in
            // ApplyRecipes.
            recipe.IconPath = string.Empty;
            recipe.GridIndex = gridIndex;
            recipe.preTech = preTech;
            return recipe;
        }

        /// <summary>解析配方中的输入/产出条目（物品名称 + 数量）。</summary>
        private static bool ResolveIngredients(RecipeDefinition def, List<IngredientSpec> specs,
            List<int> itemIds, List<int> counts, string label)
        {
            // IDs and counts are appended in parallel and in definition order. A repeated item
            // becomes a separate entry rather than being merged. An empty spec list returns true
            // with nothing added.
            foreach (IngredientSpec spec in specs)
            {
                ItemProto item = Lookup.FindItem(spec.Item);
                if (item == null)
                {
                    Log.LogError(string.Format("配方 [{0}] 的{1}物品 \"{2}\" 找不到，已跳过该配方。", def.Name, label, spec.Item));
                    return false;
                }
                // The count is checked only after the item resolves, so an unknown item with a bad
                // count is reported as "not found".
                if (spec.Count <= 0)
                {
                    Log.LogError(string.Format("配方 [{0}] 的{1}物品 \"{2}\" 数量必须大于 0，已跳过该配方。", def.Name, label, spec.Item));
                    return false;
                }
                itemIds.Add(item.ID);
                counts.Add(spec.Count);
            }
            return true;
        }

        /// <summary>
        /// 为配方分配一个尚未占用的图标格子。
        /// 优先使用配方选择器第 1~2 页的空位（页 1、2，行 1~8，列 1~12）；
        /// 前两页都满了才退到第 3 页以后，并写一条警告日志。
        /// </summary>
        private static int AllocateGridIndex(HashSet<int> used)
        {
            // Cells are encoded as page*1000 + row*100 + column, so page 1, row 2, column 3 is
            // 1203. Columns are scanned within rows and rows within pages, and the first free cell
            // is claimed. Pages 1 and 2 together hold 192 cells.
            for (int page = 1; page <= 2; page++)
            {
                for (int row = 1; row <= 8; row++)
                {
                    for (int column = 1; column <= 12; column++)
                    {
                        int candidate = page * 1000 + row * 100 + column;
                        if (!used.Contains(candidate))
                        {
                            used.Add(candidate);
                            return candidate;
                        }
                    }
                }
            }
            // 前两页都满了，退到第 3~9 页
            for (int page = 3; page <= 9; page++)
            {
                for (int row = 1; row <= 8; row++)
                {
                    for (int column = 1; column <= 12; column++)
                    {
                        int candidate = page * 1000 + row * 100 + column;
                        if (!used.Contains(candidate))
                        {
                            used.Add(candidate);
                            if (!_warnedGridOverflow)
                            {
                                _warnedGridOverflow = true;
                                Log.LogWarning("配方图标格子前两页已占满，新配方被放到第 3 页以后，可能不会显示在配方选择器中，建议手动指定 gridIndex。");
                            }
                            return candidate;
                        }
                    }
                }
            }
            // 极端情况：第 3~9 页也都满了，从一个超大的格子开始往后找
            int overflow = 91001;
            while (used.Contains(overflow))
            {
                overflow++;
            }
            used.Add(overflow);
            return overflow;
        }

        /// <summary>生成一条便于阅读的物品列表（输入/产出），用于日志与默认说明文字。</summary>
        private static string DescribeItems(IList<int> ids, IList<int> counts)
        {
            // Null or empty input gives "无". An ID with no item is shown as "#" plus the ID. A
            // count of 1 is omitted, as is any count missing because counts is shorter than ids.
            // For example, two items with counts 2 and 1 render as "A x2 + B".
            if (ids == null || counts == null || ids.Count == 0)
            {
                return "无";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(" + ");
                }
                ItemProto item = LDB.items.Select(ids[i]);
                string name = item != null ? Localization.Translate(item.Name) : "#" + ids[i];
                sb.Append(name);
                if (i < counts.Count && counts[i] != 1)
                {
                    sb.Append(" x").Append(counts[i]);
                }
            }
            return sb.ToString();
        }

        #endregion

        #region 游戏数据初始化

        private static bool LDBToolFinished
        {
            get
            {
                try
                {
                    if (_ldbToolFinishedField == null)
                    {
                        // Reads LDBTool's static "Finshed" flag by reflection. A missing field or
                        // a failed cast yields false, which makes FinishSetupRoutine wait for the
                        // full timeout.
                        _ldbToolFinishedField = AccessTools.Field(typeof(LDBTool), "Finshed");
                    }
                    return _ldbToolFinishedField != null && (bool)_ldbToolFinishedField.GetValue(null);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 等待 LDBTool 把我们的配方合并进 LDB，然后为新添加的配方创建运行期数据
        /// （执行时机对应 VFPreload.InvokeOnLoadWorkEnded 的加载完成事件）。
        /// </summary>
        private IEnumerator FinishSetupRoutine()
        {
            // The load-finished event can fire more than once, and this guard makes every run
            // after a successful one exit immediately.
            if (SetupFinished)
            {
                yield break;
            }

            // 等待 LDBTool.Finshed 标志，这里最多等 20 秒
            float waited = 0f;
            while (!LDBToolFinished && waited < 20f)
            {
                // Unscaled time is used so that the game's time scale does not stretch or shrink
                // the 20-second limit.
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            // One more frame is yielded after the wait ends, whether it ended through the flag or
            // the timeout.
            yield return null;

            if (!LDBToolFinished)
            {
                Log.LogWarning("LDBTool 未在预期时间内完成注入，仍尝试继续。");
            }

            // This path also runs when every definition failed to build during the callback; the
            // fallback then tries to build them again.
            if (AddedRecipes.Count == 0 && Definitions.Count > 0)
            {
                // LDBTool 没有调用我们的回调，走补救路径
                Log.LogWarning("自定义配方没有在 LDB 加载阶段注册，尝试补救注入。");
                TryFallbackRegister();
            }

            if (AddedRecipes.Count == 0)
            {
                Log.LogWarning("没有需要添加的自定义配方。");
                SetupFinished = true;
                yield break;
            }

            // Order matters here: Preload must create per-recipe data before the item caches and
            // icon set are rebuilt from it. If anything throws, SetupFinished stays false, so the
            // next load-finished event retries without falling back again.
            try
            {
                AppliedCount = ApplyRecipes();
                RebuildItemRecipeCaches();
                RecreateIcons();
                SetupFinished = true;
                Log.LogInfo(string.Format("自定义配方初始化完成：{0}/{1}。", AppliedCount, AddedRecipes.Count));

                // 游戏可能已经载入存档（例如"继续游戏"），此时 GameHistoryData 补丁来不及生效，
                // 在这里补做一次解锁
                if (GameMain.history != null)
                {
                    // UnlockAll applies each definition's unlock mode to the history that is
                    // already loaded.
                    UnlockAll(GameMain.history, "初始化");
                }
            }
            catch (Exception e)
            {
                Log.LogError($"初始化自定义配方失败：{e}");
            }
        }

        /// <summary>
        /// 补救路径：LDBTool 没有注册我们的配方时，直接把我们的配方
        /// 注入 LDB 的配方集合，并为它们分配 ID。
        /// </summary>
        private static void TryFallbackRegister()
        {
            try
            {
                // 现在可以安全地枚举 LDB（LDBTool 的缓冲队列也可以一起纳入冲突检查）
                RegisterAllRecipes(CollectUsedRecipeIds());
                if (AddedRecipes.Count == 0)
                {
                    return;
                }
                MethodInfo addProtos = typeof(LDBTool).GetMethod("AddProtosToSet",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (addProtos == null)
                {
                    Log.LogError("补救注入失败：找不到 LDBTool.AddProtosToSet。");
                    return;
                }
                List<Proto> protos = new List<Proto>();
                foreach (RecipeProto recipe in AddedRecipes)
                {
                    protos.Add(recipe);
                }
                // AddProtosToSet is invoked as a generic method over RecipeProto with the recipe
                // set and the proto list. If the method is not generic, MakeGenericMethod throws
                // and the catch below logs it.
                MethodInfo generic = addProtos.MakeGenericMethod(typeof(RecipeProto));
                generic.Invoke(null, new object[] { LDB.recipes, protos });
                Log.LogWarning($"已使用补救方式注入 {protos.Count} 条自定义配方。");
            }
            catch (Exception e)
            {
                Log.LogError($"补救注入失败：{e}");
            }
        }

        /// <summary>让 RecipeProto.Preload 创建运行期数据（图标等）。</summary>
        private static int ApplyRecipes()
        {
            int done = 0;
            // The data array is read once. A recipe is processed only if it appears in it by
            // reference.
            RecipeProto[] all = LDB.recipes.dataArray;
            foreach (RecipeProto recipe in AddedRecipes)
            {
                try
                {
                    // Preload 需要配方在 LDB.recipes.dataArray 中的索引，先定位当前索引
                    int index = Array.IndexOf(all, recipe);
                    if (index < 0)
                    {
                        Log.LogError($"配方 [{recipe.Name}] 没有出现在 LDB 中，可能与其它模组冲突，已跳过。");
                        continue;
                    }

                    // Only recipes that pass Preload are counted in the value returned to
                    // AppliedCount.
                    recipe.Preload(index);
                    done++;

                    // 自定义图标在 Preload 之后设置，避免被 Preload 覆盖。
                    if (RecipeDefinitions.TryGetValue(recipe, out RecipeDefinition def) && !string.IsNullOrEmpty(def.IconItem))
                    {
                        ItemProto icon = Lookup.FindItem(def.IconItem);
                        if (icon != null && icon.iconSprite != null)
                        {
                            // The private _iconSprite field is overwritten by reflection. If the
                            // field does not exist, the null-conditional call skips the assignment
                            // silently.
                            AccessTools.Field(typeof(RecipeProto), "_iconSprite")?.SetValue(recipe, icon.iconSprite);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError($"初始化配方 [{recipe.Name}] 失败：{e}");
                }
            }
            return done;
        }

        /// <summary>重建物品的 recipes 缓存，让物品来源与配方选择界面包含新配方。</summary>
        private static void RebuildItemRecipeCaches()
        {
            if (_findRecipesMethod == null)
            {
                // FindRecipes is looked up by name on ItemProto and invoked once per item, below.
                _findRecipesMethod = AccessTools.Method(typeof(ItemProto), "FindRecipes");
            }
            if (_findRecipesMethod == null)
            {
                Log.LogWarning("找不到 ItemProto.FindRecipes，物品配方列表可能不会包含自定义配方。");
                return;
            }
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null)
                {
                    continue;
                }
                try
                {
                    // The cache is cleared before FindRecipes runs. A failure on one item is
                    // logged and the loop continues with the next.
                    item.recipes = null;
                    _findRecipesMethod.Invoke(item, null);
                }
                catch (Exception e)
                {
                    Log.LogWarning($"重建物品配方缓存失败（{item.Name ?? "?"}）：{e.Message}");
                }
            }
        }

        /// <summary>重建 UI 图标集（IconSet.Create 会重新创建所有图标）。</summary>
        private static void RecreateIcons()
        {
            try
            {
                // The icon set is rebuilt only when GameMain.iconSet exists, and a failure only
                // means recipe icons may not appear.
                if (GameMain.iconSet != null)
                {
                    GameMain.iconSet.loaded = false;
                    GameMain.iconSet.Create();
                }
            }
            catch (Exception e)
            {
                Log.LogWarning($"重建图标集失败（配方图标可能不显示）：{e.Message}");
            }
        }

        /// <summary>存档读取 / 新游戏 / 研究科技时把自定义配方设为"已解锁"。</summary>
        private static void UnlockAll(GameHistoryData history, string source)
        {
            // Rules per recipe: Never is skipped; Tech is skipped while its resolved preTech is
            // not yet researched. Every other case, including a missing definition or an
            // unresolved tech, is unlocked. Only newly unlocked recipes are counted, so repeated
            // calls log nothing.
            if (history == null || AddedRecipes.Count == 0)
            {
                return;
            }
            int count = 0;
            foreach (RecipeProto recipe in AddedRecipes)
            {
                try
                {
                    // When no definition is found, def stays null and the recipe is treated as
                    // directly unlocked.
                    RecipeDefinitions.TryGetValue(recipe, out RecipeDefinition def);

                    if (def != null && def.Unlock == UnlockMode.Never)
                    {
                        continue;
                    }
                    if (def != null && def.Unlock == UnlockMode.Tech && recipe.preTech != null
                        && !history.TechUnlocked(recipe.preTech.ID))
                    {
                        continue;
                    }
                    if (!history.RecipeUnlocked(recipe.ID))
                    {
                        InvokeUnlockRecipe(history, recipe.ID);
                        count++;
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning($"解锁配方 [{recipe.Name}] 失败：{e.Message}");
                }
            }
            if (count > 0)
            {
                Log.LogInfo($"（{source}）已解锁 {count} 条自定义配方。");
            }
        }

        private static void InvokeUnlockRecipe(GameHistoryData history, int recipeId)
        {
            if (_unlockRecipeMethod == null)
            {
                // The overload taking a single int is selected explicitly.
                _unlockRecipeMethod = AccessTools.Method(typeof(GameHistoryData), "UnlockRecipe", new Type[] { typeof(int) });
            }
            if (_unlockRecipeMethod == null)
            {
                Log.LogWarning("找不到 GameHistoryData.UnlockRecipe，自定义配方可能不会自动解锁。");
                return;
            }
            _unlockRecipeMethod.Invoke(history, new object[] { recipeId });
        }

        #endregion

        #region Harmony 补丁

        /// <summary>读取存档后解锁自定义配方（GameHistoryData.Import）。</summary>
        [HarmonyPatch(typeof(GameHistoryData), "Import")]
        private static class HistoryImportPatch
        {
            private static void Postfix(GameHistoryData __instance)
            {
                // Runs after a save's history has been read, so saved unlock state is already in
                // place when the check runs.
                UnlockAll(__instance, "读取存档");
            }
        }

        /// <summary>新游戏开始时解锁自定义配方（GameHistoryData.SetForNewGame）。</summary>
        [HarmonyPatch(typeof(GameHistoryData), "SetForNewGame")]
        private static class HistoryNewGamePatch
        {
            private static void Postfix(GameHistoryData __instance)
            {
                // Runs after the new-game history has been initialised, so the recipes are
                // unlocked on a fresh start.
                UnlockAll(__instance, "新游戏");
            }
        }

        /// <summary>研究完成科技时解锁以它为前置的自定义配方（GameHistoryData.UnlockTech）。</summary>
        [HarmonyPatch(typeof(GameHistoryData), "UnlockTech")]
        private static class HistoryUnlockTechPatch
        {
            /// <summary>
            /// Runs after the tech is marked researched, so its tech-gated recipes pass the check.
            /// </summary>
            private static void Postfix(GameHistoryData __instance)
            {
                // Every researched tech rescans all added recipes. Recipes gated on other,
                // unresearched techs are skipped by the check in UnlockAll.
                UnlockAll(__instance, "研究科技");
            }
        }

        #endregion

        #region 游戏对象查找

        /// <summary>
        /// 按名称/ID 在物品、配方、科技中查找对象。
        /// 支持：数字 ID、中文名称、英文名称、精确匹配 + 包含匹配。
        /// </summary>
        private static class Lookup
        {
            /// <summary>
            /// The maps are case-insensitive and built once on first use, so protos added to LDB
            /// afterwards can be found only by ID or by the substring scan, which reads dataArray
            /// directly.
            /// </summary>
            private static readonly Dictionary<string, ItemProto> Items = new Dictionary<string, ItemProto>(StringComparer.OrdinalIgnoreCase);
            private static readonly Dictionary<string, RecipeProto> Recipes = new Dictionary<string, RecipeProto>(StringComparer.OrdinalIgnoreCase);
            private static readonly Dictionary<string, TechProto> Techs = new Dictionary<string, TechProto>(StringComparer.OrdinalIgnoreCase);
            private static bool _itemsBuilt;
            private static bool _recipesBuilt;
            private static bool _techsBuilt;
            private static Dictionary<string, string> _englishAliases;
            private static bool _englishAliasesLoaded;

            public static ItemProto FindItem(string spec)
            {
                return Find(spec, EnsureItems, Items, LDB.items.dataArray, id => LDB.items.Select(id));
            }

            public static RecipeProto FindRecipe(string spec)
            {
                return Find(spec, EnsureRecipes, Recipes, LDB.recipes.dataArray, id => LDB.recipes.Select(id));
            }

            public static TechProto FindTech(string spec)
            {
                return Find(spec, EnsureTechs, Techs, LDB.techs.dataArray, id => LDB.techs.Select(id));
            }

            private static T Find<T>(string spec, Action ensure, Dictionary<string, T> map, T[] dataArray, Func<int, T> selectById) where T : Proto
            {
                // Resolution order: a numeric ID through Select; an exact key in the map; an
                // English alias mapped to the original name, then looked up exactly; finally a
                // substring match on the raw or translated name, returning the first hit in array
                // order.
                if (string.IsNullOrEmpty(spec))
                {
                    return null;
                }
                spec = spec.Trim();
                if (int.TryParse(spec, out int numericId))
                {
                    T byId = selectById(numericId);
                    // If no proto has that ID, a numeric spec is then tried as a name, so "12" can
                    // still match by text.
                    if (byId != null)
                    {
                        return byId;
                    }
                }
                ensure();
                if (map.TryGetValue(spec, out T exact))
                {
                    return exact;
                }
                string english = ResolveEnglishAlias(spec);
                if (!string.IsNullOrEmpty(english) && map.TryGetValue(english, out T exactEnglish))
                {
                    return exactEnglish;
                }
                // When an alias was found, the substring scan searches for the mapped original
                // name rather than the English text.
                string needle = string.IsNullOrEmpty(english) ? spec : english;
                // A one-character needle never reaches the substring scan and returns null.
                if (needle.Length < 2)
                {
                    return null;
                }
                foreach (T proto in dataArray)
                {
                    if (proto == null || string.IsNullOrEmpty(proto.Name))
                    {
                        continue;
                    }
                    if (proto.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return proto;
                    }
                    string rawName = Localization.Translate(proto.Name);
                    if (!string.IsNullOrEmpty(rawName) && rawName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return proto;
                    }
                }
                return null;
            }

            private static void EnsureItems()
            {
                if (_itemsBuilt)
                {
                    return;
                }
                // The flag is set before the loop, so the map is built only once per session.
                _itemsBuilt = true;
                foreach (ItemProto item in LDB.items.dataArray)
                {
                    if (item == null || string.IsNullOrEmpty(item.Name))
                    {
                        continue;
                    }
                    TryAdd(Items, item.Name, item);
                    string translated = Localization.Translate(item.Name);
                    if (!string.IsNullOrEmpty(translated))
                    {
                        TryAdd(Items, translated, item);
                    }
                    if (!string.IsNullOrEmpty(item.SID))
                    {
                        // Only items are also keyed by SID; recipes and techs use their raw and
                        // translated names only.
                        TryAdd(Items, item.SID, item);
                    }
                }
            }

            private static void EnsureRecipes()
            {
                if (_recipesBuilt)
                {
                    return;
                }
                _recipesBuilt = true;
                foreach (RecipeProto recipe in LDB.recipes.dataArray)
                {
                    if (recipe == null || string.IsNullOrEmpty(recipe.Name))
                    {
                        continue;
                    }
                    TryAdd(Recipes, recipe.Name, recipe);
                    string translated = Localization.Translate(recipe.Name);
                    if (!string.IsNullOrEmpty(translated))
                    {
                        TryAdd(Recipes, translated, recipe);
                    }
                }
            }

            private static void EnsureTechs()
            {
                if (_techsBuilt)
                {
                    return;
                }
                _techsBuilt = true;
                foreach (TechProto tech in LDB.techs.dataArray)
                {
                    if (tech == null || string.IsNullOrEmpty(tech.Name))
                    {
                        continue;
                    }
                    TryAdd(Techs, tech.Name, tech);
                    string translated = Localization.Translate(tech.Name);
                    if (!string.IsNullOrEmpty(translated))
                    {
                        TryAdd(Techs, translated, tech);
                    }
                }
            }

            /// <summary>
            /// 英文名称解析：
            /// 使用游戏自带的英文本地化文件（Locale/1033/prototype.txt），
            /// 把第 4 列的英文名称反查为第 1 列的原始名称，
            /// 从而允许写英文名称；原始名称与 ID 完全不变。
            /// </summary>
            private static string ResolveEnglishAlias(string spec)
            {
                EnsureEnglishAliases();
                if (_englishAliases != null && _englishAliases.TryGetValue(spec, out string mapped))
                {
                    return mapped;
                }
                return null;
            }

            private static void EnsureEnglishAliases()
            {
                if (_englishAliasesLoaded)
                {
                    return;
                }
                // The flag is set before the try block, so a failed load is not retried and the
                // alias map stays null for the session.
                _englishAliasesLoaded = true;
                try
                {
                    // The game root is taken as the parent folder of Application.dataPath.
                    string gameRoot = Path.GetDirectoryName(Application.dataPath);
                    if (string.IsNullOrEmpty(gameRoot))
                    {
                        return;
                    }
                    string englishFile = Path.Combine(gameRoot, "Locale", "1033", "prototype.txt");
                    if (!File.Exists(englishFile))
                    {
                        return;
                    }
                    Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Encoding.Unicode reads the file as UTF-16 little-endian. Lines starting with
                    // '[' or '/' are skipped.
                    foreach (string line in File.ReadAllLines(englishFile, Encoding.Unicode))
                    {
                        if (string.IsNullOrEmpty(line) || line[0] == '[' || line[0] == '/')
                        {
                            continue;
                        }
                        string[] parts = line.Split('\t');
                        // Lines need at least four tab-separated columns. For example,
                        // "A\tx\ty\tB" maps "B" to "A".
                        if (parts.Length < 4)
                        {
                            continue;
                        }
                        string original = parts[0].Trim();
                        string english = parts[3].Trim();
                        if (original.Length == 0 || english.Length == 0)
                        {
                            continue;
                        }
                        // The first line wins for each English name, and later lines with the same
                        // English text are ignored.
                        if (!map.ContainsKey(english))
                        {
                            map[english] = original;
                        }
                    }
                    _englishAliases = map;
                    Log.LogInfo($"已载入英文名称对照表，共 {map.Count} 条。");
                }
                catch (Exception e)
                {
                    Log.LogWarning($"载入英文名称对照表失败（不影响中文名与物品 ID）：{e.Message}");
                }
            }

            private static void TryAdd<T>(Dictionary<string, T> map, string key, T value)
            {
                // First writer wins. If two protos share a key, such as the same translated name,
                // the one earlier in dataArray is returned.
                if (!string.IsNullOrEmpty(key) && !map.ContainsKey(key))
                {
                    map[key] = value;
                }
            }
        }

        #endregion
    }
}
