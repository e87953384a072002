// The host's part, and no more: plays the game and its plug-in loader around the plug-in on a
// small data set, then prints what the plug-in added.
// Usage: dotnet run --project example -- <game folder> [late]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using DSPCustomRecipes;
using UnityEngine;
using xiaoye97;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- <game folder> [late]");
    return 1;
}
string gameFolder = Path.GetFullPath(args[0]);
bool late = args.Length > 1 && args[1] == "late";
Application.dataPath = Path.Combine(gameFolder, "Game_Data");
Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");

// The data set: raw names are Chinese, English names go into the locale file.
var english = new List<string>();
ItemProto Item(int id, string name, string englishName)
{
    english.Add(name + "\t\t\t" + englishName);
    return new ItemProto { ID = id, Name = name, iconSprite = new Sprite { name = name } };
}
RecipeProto Recipe(int id, string name, ERecipeType type, int input, int output, int ticks, int grid, bool handcraft)
{
    return new RecipeProto
    {
        ID = id, Name = name, Type = type, Items = new[] { input }, ItemCounts = new[] { 1 },
        Results = new[] { output }, ResultCounts = new[] { 1 }, TimeSpend = ticks, GridIndex = grid, Handcraft = handcraft
    };
}
TechProto Tech(int id, string name, string englishName)
{
    english.Add(name + "\t\t\t" + englishName);
    return new TechProto { ID = id, Name = name };
}
LDB.items.dataArray = new[]
{
    Item(1001, "铁矿", "Iron Ore"), Item(1002, "铜矿", "Copper Ore"), Item(1101, "铁块", "Iron Ingot"),
    Item(1102, "磁铁", "Magnet"), Item(1120, "氢", "Hydrogen"), Item(1121, "重氢", "Deuterium"), Item(1201, "齿轮", "Gear")
};
LDB.recipes.dataArray = new[]
{
    Recipe(1, "铁块", ERecipeType.Smelt, 1001, 1101, 60, 1101, true),
    Recipe(2, "磁铁", ERecipeType.Smelt, 1001, 1102, 90, 1102, false),
    Recipe(5, "齿轮", ERecipeType.Assemble, 1101, 1201, 60, 1103, true)
};
LDB.techs.dataArray = new[] { Tech(1001, "电磁学", "Electromagnetism"), Tech(1401, "自动化冶金", "Automatic Metallurgy") };
int gameRecipes = LDB.recipes.dataArray.Length;
Directory.CreateDirectory(Path.Combine(gameFolder, "Locale", "1033"));
File.WriteAllLines(Path.Combine(gameFolder, "Locale", "1033", "prototype.txt"), english, System.Text.Encoding.Unicode);
GameMain.iconSet = new IconSet();

// The loader creates the plug-in and calls its Awake; a late plug-in comes after the data load.
void LoadPlugin()
{
    var plugin = new CustomRecipesPlugin();
    typeof(CustomRecipesPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
}
if (!late)
{
    LoadPlugin();
}
LDBTool.PostAddData();
if (late)
{
    LoadPlugin();
}
VFPreload.InvokeOnLoadWorkEnded();

// A new game, then a save in which 电磁学 (1001) is researched and 铁块 (1) is unlocked.
GameMain.history = new GameHistoryData();
GameMain.history.SetForNewGame();
RecipeProto[] added = LDB.recipes.dataArray.Skip(gameRecipes).ToArray();
bool[] unlockedNewGame = added.Select(r => GameMain.history.RecipeUnlocked(r.ID)).ToArray();
var save = new MemoryStream();
var writer = new BinaryWriter(save);
writer.Write(1);
writer.Write(1001);
writer.Write(1);
writer.Write(1);
save.Position = 0;
GameMain.history.Import(new BinaryReader(save));
bool[] unlockedSave = added.Select(r => GameMain.history.RecipeUnlocked(r.ID)).ToArray();
// Then 自动化冶金 (1401) is researched in the running game.
GameMain.history.UnlockTech(1401);

string Describe(int[] ids, int[] counts)
{
    return string.Join(" + ", ids.Select((id, i) => LDB.items.Select(id).Name + " x" + counts[i]));
}
Console.WriteLine($"added recipes: {added.Length}");
for (int i = 0; i < added.Length; i++)
{
    RecipeProto r = added[i];
    bool listed = LDB.items.Select(r.Results[0]).recipes?.Contains(r) == true;
    Console.WriteLine(FormattableString.Invariant(
        $"#{r.ID} {r.Name} | type={r.Type} | time={r.TimeSpend / 60f:0.###}s ({r.TimeSpend} ticks) | {Describe(r.Items, r.ItemCounts)} -> {Describe(r.Results, r.ResultCounts)}") +
        $" | grid={r.GridIndex} | handcraft={r.Handcraft} | icon={r.iconSprite?.name} | index={r.index} | listed={listed}" +
        $" | unlocked: new game={unlockedNewGame[i]}, save={unlockedSave[i]}, research={GameMain.history.RecipeUnlocked(r.ID)} | {r.Description}");
}
return 0;
