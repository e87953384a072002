/*
 * Lists the value kinds a parsed JSON node can hold.
 */
using System;

namespace DSPCustomRecipes
{
    /// <summary>
    /// JSON 值的类型。
    /// </summary>
    public enum JsonKind
    {
        Null,
        Bool,
        Number,
        String,
        Array,
        Object
    }
}
