/*
 * Checks the config reader from JSON text to a RecipeDefinition list without the game running.
 * Each test parses a string through Parse and compares the fields, the ingredient lists or the
 * FormatException message that result. Ingredient lists are compared as the joined text of their
 * specs, which the assertions expect to read as item xcount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSPCustomRecipes;
using Xunit;

/// <summary>The config reader in process: JsonValue and RecipeDefinition.ParseAll hold no state.</summary>
public class ConfigTests
{
    private static List<RecipeDefinition> Parse(string json) => RecipeDefinition.ParseAll(JsonValue.Parse(json));

    private static string Describe(List<IngredientSpec> specs) => string.Join(", ", specs);

    [Fact]
    public void DefaultConfigParsesIntoItsTwoRecipes()
    {
        List<RecipeDefinition> defs = Parse(DefaultConfig.Text);

        Assert.Equal(2, defs.Count);
        Assert.Equal(("高效冶炼铁块", "Smelt", 1f, false), (defs[0].Name, defs[0].TypeName, defs[0].TimeSeconds, defs[0].Handcraft));
        Assert.Equal("铁矿 x1 / 铁块 x2", Describe(defs[0].Inputs) + " / " + Describe(defs[0].Outputs));
        Assert.Equal(("铁块（快速手搓版）", "铁块", 0.5f, true), (defs[1].Name, defs[1].BaseSpec, defs[1].TimeSeconds, defs[1].Handcraft));
        Assert.Equal("铁矿 x2 / 铁块 x1", Describe(defs[1].Inputs) + " / " + Describe(defs[1].Outputs));
        Assert.All(defs, d => Assert.Equal(UnlockMode.Always, d.Unlock));
    }

    /// <summary>
    /// The accepted roots are a bare array, or an object whose recipes, items or list member holds
    /// one.
    /// </summary>
    [Theory]
    [InlineData("[{\"name\":\"a\"}]")]
    [InlineData("{\"recipes\":[{\"name\":\"a\"}]}")]
    [InlineData("{\"items\":[{\"name\":\"a\"}]}")]
    [InlineData("{\"list\":[{\"name\":\"a\"}]}")]
    public void RootIsAnArrayOrAnObjectHoldingOne(string json)
    {
        Assert.Equal("a", Assert.Single(Parse(json)).Name);
    }

    /// <summary>
    /// A near-miss key, a recipes member that is not an array, and a bare string all throw.
    /// </summary>
    [Theory]
    [InlineData("{\"recipe\":[]}")]
    [InlineData("{\"recipes\":{}}")]
    [InlineData("\"recipes\"")]
    public void AnyOtherRootIsAFormatError(string json)
    {
        Assert.Throws<FormatException>(() => Parse(json));
    }

    [Fact]
    public void EntriesThatAreNotObjectsAreSkippedButCounted()
    {
        RecipeDefinition def = Assert.Single(Parse("[1, \"x\", null, {\"name\":\"a\"}]"));

        // Index counts every entry from 1, skipped ones included, so the object in fourth place
        // reports 4.
        Assert.Equal(4, def.Index);
    }

    [Fact]
    public void ChineseKeysAreRead()
    {
        RecipeDefinition def = Assert.Single(Parse(
            "[{\"名称\":\"甲\",\"类型\":\"冶炼\",\"耗时\":2,\"手搓\":true,\"输入\":{\"铁矿\":2},\"产物\":[\"铁块\"],\"图标\":\"齿轮\",\"格子\":2101,\"解锁\":\"从不\"}]"));

        Assert.Equal(("甲", "冶炼", 2f, true, "齿轮", 2101), (def.Name, def.TypeName, def.TimeSeconds, def.Handcraft, def.IconItem, def.GridIndex));
        Assert.Equal("铁矿 x2 / 铁块 x1", Describe(def.Inputs) + " / " + Describe(def.Outputs));
        Assert.Equal(UnlockMode.Never, def.Unlock);
    }

    [Fact]
    public void IngredientFormsDropOrDefaultWhatTheyCannotUse()
    {
        // Expected trace: A with count 0, the entry without an item and null are dropped; B's 2.5
        // falls back to 1; bare "C" and 1001 become x1; D is read through its Chinese keys. Among
        // the outputs only E survives, since 0, 1.5 and the string "2" are all dropped.
        RecipeDefinition def = Assert.Single(Parse(@"[{
            ""inputs"": [ { ""item"": ""A"", ""count"": 0 }, { ""count"": 2 }, { ""item"": ""B"", ""count"": 2.5 },
                          ""C"", 1001, null, { ""物品"": ""D"", ""数量"": 3 } ],
            ""outputs"": { ""E"": 2, ""F"": 0, ""G"": 1.5, ""H"": ""2"" }
        }]"));

        Assert.Equal("B x1, C x1, 1001 x1, D x3", Describe(def.Inputs));
        Assert.Equal("E x2", Describe(def.Outputs));
    }

    /// <summary>
    /// Unlock words match ignoring case and false means never. "tech:" is stripped and the rest
    /// trimmed, and any other word names a tech. A tech key alone implies Tech, while an empty
    /// unlock gives Always and UnlockTech still holds the tech.
    /// </summary>
    [Theory]
    [InlineData("\"unlock\": \"Always\"", UnlockMode.Always, null)]
    [InlineData("\"unlock\": \"NONE\"", UnlockMode.Never, null)]
    [InlineData("\"unlock\": false", UnlockMode.Never, null)]
    [InlineData("\"unlock\": \"tech: Foo\"", UnlockMode.Tech, "Foo")]
    [InlineData("\"unlock\": \"电磁学\"", UnlockMode.Tech, "电磁学")]
    [InlineData("\"tech\": \"电磁学\"", UnlockMode.Tech, "电磁学")]
    [InlineData("\"tech\": \"电磁学\", \"unlock\": \"\"", UnlockMode.Always, "电磁学")]
    public void UnlockWords(string fields, UnlockMode mode, string tech)
    {
        RecipeDefinition def = Assert.Single(Parse("[{" + fields + "}]"));

        Assert.Equal((mode, tech), (def.Unlock, def.UnlockTech));
    }

    [Fact]
    public void CommentsAreSkippedButNotInsideStrings()
    {
        // The // inside the quoted value stays text, because the string reader consumes it before
        // any comment skipping runs.
        JsonValue value = JsonValue.Parse("// head\n{ \"a\": \"x // y\", // tail\n \"b\": [1, 0.5, true] }");

        Assert.Equal("x // y", value.Get("a").AsString(null));
        Assert.Equal(new[] { "1", "0.5", "true" }, value.Get("b").AsArray().Select(v => v.AsString(null)));
        Assert.Equal(new[] { "a", "b" }, value.ObjectValue.Select(p => p.Key));
    }

    /// <summary>
    /// Each case pins a 1-based position: the unclosed string's opening quote, a stray ']' on the
    /// second line, and the missing comma before "b".
    /// </summary>
    [Theory]
    [InlineData("{\"a\": \"x}", "第 1 行第 7 列")]
    [InlineData("[1]\n]", "第 2 行第 1 列")]
    [InlineData("{\"a\": 1 \"b\": 2}", "第 1 行第 9 列")]
    public void BadJsonIsAFormatErrorNamingThePosition(string json, string position)
    {
        FormatException e = Assert.Throws<FormatException>(() => JsonValue.Parse(json));

        Assert.Contains(position, e.Message);
    }
}
