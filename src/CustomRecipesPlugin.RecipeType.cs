/*
 * Maps the recipe-type names a config may use, English or Chinese, onto ERecipeType. Keys compare
 * ordinally and ignore case, so "smelt" and "SMELT" both give Smelt, while Chinese names match as
 * written.
 */
using System;
using System.Collections.Generic;

namespace DSPCustomRecipes
{
    public partial class CustomRecipesPlugin
    {
        /// <summary>配置文件中可用的配方类型名（英文不区分大小写，或中文名）。</summary>
        private static readonly Dictionary<string, ERecipeType> RecipeTypeNames = new Dictionary<string, ERecipeType>(StringComparer.OrdinalIgnoreCase)
        {
            { "Smelt", ERecipeType.Smelt }, { "冶炼", ERecipeType.Smelt },
            { "Chemical", ERecipeType.Chemical }, { "化工", ERecipeType.Chemical },
            { "Refine", ERecipeType.Refine }, { "精炼", ERecipeType.Refine },
            { "Assemble", ERecipeType.Assemble }, { "制造", ERecipeType.Assemble },
            { "Particle", ERecipeType.Particle }, { "粒子", ERecipeType.Particle },
            { "Fractionate", ERecipeType.Fractionate }, { "分馏", ERecipeType.Fractionate },
            { "Research", ERecipeType.Research }, { "研究", ERecipeType.Research }
        };

        /// <summary>把配置中的配方类型名转换为 ERecipeType；无法识别时返回 false。</summary>
        private static bool TryParseRecipeType(string text, out ERecipeType type)
        {
            // Only surrounding white space is trimmed, so " 冶炼 " still matches. On a miss, type
            // holds default(ERecipeType). A null text throws here.
            return RecipeTypeNames.TryGetValue(text.Trim(), out type);
        }
    }
}
