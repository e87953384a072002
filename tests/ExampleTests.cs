/*
 * Runs the built example as a child process against a throwaway game folder and asserts on its
 * console output and on the config file it leaves. NewGameFolder makes the folder and can write
 * recipes.json. RunExample starts the example on that folder and fails on a non-zero exit. Line
 * and Table pick parts of the printed table. Three tests share Loaded's single run on Recipes; the
 * default-config, bad-config and late-plugin tests each start their own run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DSPCustomRecipes;
using Xunit;

/// <summary>
/// The jobs through the built example (the host's part), one child process per game start: the
/// plug-in keeps its state in statics and Harmony patches are process-wide.
/// </summary>
public class ExampleTests
{
    /// <summary>
    /// Each entry aims at one case: English and numeric item names, a base recipe with an unknown
    /// type and a clashing name, an unknown item, a two-input Fractionate, a tech unlock with a
    /// grid, a partial tech name, and Chinese keys naming an unknown tech. Five entries survive, as
    /// IDs 6 to 10.
    /// </summary>
    private const string Recipes = @"// 手写的配置
[
  { ""name"": ""英文名"", ""inputs"": [""Iron Ore""], ""outputs"": [{ ""item"": ""1002"", ""count"": 3 }], ""time"": 0.001 },
  { ""name"": ""铁块"", ""base"": ""磁铁"", ""type"": ""Foo"", ""outputs"": { ""磁铁"": 2 }, ""unlock"": ""never"", ""icon"": ""齿轮"" },
  { ""name"": ""坏配方"", ""inputs"": [""不存在的物品""], ""outputs"": [""铁块""] },
  { ""name"": ""分馏"", ""type"": ""Fractionate"", ""inputs"": [""氢"", ""铁矿""], ""outputs"": [""重氢""] },
  { ""name"": ""科技"", ""type"": ""SMELT"", ""inputs"": [""铁矿""], ""outputs"": [""磁铁""], ""unlock"": ""tech:电磁学"", ""gridIndex"": 2101 },
  { ""name"": ""部分科技"", ""inputs"": [""铁矿""], ""outputs"": [""齿轮""], ""tech"": ""自动化"" },
  { ""名称"": ""未知科技"", ""类型"": ""化工"", ""输入"": { ""铁矿"": 1 }, ""产出"": [""齿轮""], ""解锁"": ""tech:不存在"" }
]";

    /// <summary>
    /// Lazy runs the example once, on first use, for the tests that only read its output.
    /// </summary>
    private static readonly Lazy<string> Loaded = new Lazy<string>(() => RunExample(NewGameFolder(Recipes)));

    private static string NewGameFolder(string recipes)
    {
        string folder = Path.Combine(Path.GetTempPath(), "dsp-customrecipes-" + Guid.NewGuid().ToString("N"));
        string config = Path.Combine(folder, "BepInEx", "config", CustomRecipesPlugin.ModGuid);
        Directory.CreateDirectory(config);
        // With null no file is written, and the test expects the plug-in to write the default
        // config itself.
        if (recipes != null)
        {
            File.WriteAllText(Path.Combine(config, "recipes.json"), recipes);
        }
        return folder;
    }

    private static string RunExample(string folder, bool late = false)
    {
        // UTF-8 decoding keeps the Chinese log lines intact.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(folder);
        if (late)
        {
            start.ArgumentList.Add("late");
        }
        using Process process = Process.Start(start);
        // Output is read to the end before waiting, so a full pipe cannot stall the child; it also
        // serves as the failure message.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }

    /// <summary>The example's table line for one added recipe.</summary>
    private static string Line(string output, int id) => output.Split('\n').Single(l => l.StartsWith("#" + id + " "));

    /// <summary>
    /// Cuts off the log lines before the table, since they differ between an early and a late
    /// plug-in.
    /// </summary>
    private static string Table(string output) => output.Substring(output.IndexOf("added recipes:"));

    [Fact]
    public void StartWritesTheDefaultConfigAndAddsItsRecipes()
    {
        string folder = NewGameFolder(null);

        string output = RunExample(folder);

        byte[] written = File.ReadAllBytes(Path.Combine(folder, "BepInEx", "config", CustomRecipesPlugin.ModGuid, "recipes.json"));
        // The default config must be written byte for byte as UTF-8 without a byte-order mark.
        Assert.Equal(new UTF8Encoding(false).GetBytes(DefaultConfig.Text), written);
        Assert.Contains("已排队注入自定义配方 [高效冶炼铁块] ID=6", output);
        Assert.Contains("已排队注入自定义配方 [铁块（快速手搓版）] ID=7", output);
        Assert.Contains("自定义配方初始化完成：2/2。", output);
        Assert.Contains("（新游戏）已解锁 2 条自定义配方。", output);
        Assert.Contains("铁矿 x2 -> 铁块 x1 | grid=1105 | handcraft=True", Line(output, 7));
    }

    [Fact]
    public void ABadConfigIsLoggedAndAddsNothing()
    {
        string output = RunExample(NewGameFolder("{ \"recipes\": [ { \"name\": \"x\", } ] }"));

        Assert.Contains("[Error: DSP Custom Recipes] 读取配置文件失败，本次不会添加任何配方：System.FormatException", output);
        Assert.Contains("added recipes: 0", output);
    }

    [Fact]
    public void RecipesAreRegisteredAtTheDataLoad()
    {
        string output = Loaded.Value;

        // A time of 0.001 s is expected as 1 tick, which prints as 1/60 s, 0.017s. Added IDs start
        // at 6, after the game's highest recipe, 5.
        Assert.Contains("#6 英文名 | type=Assemble | time=0.017s (1 ticks) | 铁矿 x1 -> 铜矿 x3 | grid=1104", output);
        Assert.EndsWith("| 自定义配方：铁矿 → 铜矿 x3", Line(output, 6).TrimEnd());
        Assert.Contains("配方 [铁块] 的类型 \"Foo\" 无法识别，使用 Smelt。", output);
        // The clashing name becomes 铁块 #2, and since no time is given, the 90 ticks of base 磁铁
        // carry over.
        Assert.Contains("#7 铁块 #2 | type=Smelt | time=1.5s (90 ticks) | 铁矿 x1 -> 磁铁 x2 | grid=1105", output);
        Assert.Contains("配方 [坏配方] 的输入物品 \"不存在的物品\" 找不到，已跳过该配方。", output);
        Assert.Contains("配方 [分馏] 是分馏配方，输入与产出都只能有 1 种物品，已跳过。", output);
        Assert.Contains("#8 科技 | type=Smelt | time=1s (60 ticks) | 铁矿 x1 -> 磁铁 x1 | grid=2101", output);
        Assert.Contains("#9 部分科技 | type=Assemble | time=1s (60 ticks) | 铁矿 x1 -> 齿轮 x1 | grid=1106", output);
        Assert.Contains("#10 未知科技 | type=Chemical | time=1s (60 ticks) | 铁矿 x1 -> 齿轮 x1 | grid=1107", output);
        Assert.Contains("added recipes: 5", output);
    }

    [Fact]
    public void SetupAfterLoadingPreloadsIconsAndItemLists()
    {
        string output = Loaded.Value;

        Assert.Contains("自定义配方初始化完成：5/5。", output);
        // index counts on from the three game recipes, so the first added recipe gets 3.
        Assert.Contains("icon=铜矿 | index=3 | listed=True", Line(output, 6));
        Assert.Contains("icon=齿轮 | index=4 | listed=True", Line(output, 7));
        Assert.Contains("icon=磁铁 | index=5 | listed=True", Line(output, 8));
    }

    [Fact]
    public void UnlocksFollowTheUnlockRule()
    {
        string output = Loaded.Value;

        // Expected: #6 is always unlocked and #7 never. #8 unlocks through 电磁学, researched in the
        // save. #9 unlocks only once 1401 is researched, since its tech "自动化" is part of that
        // tech's name. #10 falls back to always because its tech does not exist.
        Assert.Contains("unlocked: new game=True, save=True", Line(output, 6));
        Assert.Contains("unlocked: new game=False, save=False, research=False", Line(output, 7));
        Assert.Contains("unlocked: new game=False, save=True", Line(output, 8));
        Assert.Contains("unlocked: new game=False, save=False, research=True", Line(output, 9));
        Assert.Contains("指定的解锁科技 \"不存在\" 找不到，改为直接解锁。", output);
        Assert.Contains("unlocked: new game=True, save=True", Line(output, 10));
    }

    [Fact]
    public void ALatePluginRegistersThroughTheFallback()
    {
        string output = RunExample(NewGameFolder(Recipes), late: true);

        Assert.Contains("已使用补救方式注入 5 条自定义配方。", output);
        // A late plug-in must end with the same table as an early one.
        Assert.Equal(Table(Loaded.Value), Table(output));
    }
}
