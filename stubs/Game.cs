// Plain stand-in of the game's own classes (global namespace): only the members that the plug-in
// uses, doing the plain work that it relies on. The host (example/) fills LDB. The methods that
// the plug-in patches are NoInlining, so that a patch reaches every caller.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Proto
{
    public int ID;
    public string Name;
    public string SID;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];

    public T Select(int id) => dataArray.FirstOrDefault(proto => proto != null && proto.ID == id);
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
}

public class ItemProto : Proto
{
    public Sprite iconSprite;
    public List<RecipeProto> recipes;

    /// <summary>The recipes whose results hold this item.</summary>
    public void FindRecipes()
    {
        recipes = LDB.recipes.dataArray.Where(recipe => recipe.Results.Contains(ID)).ToList();
    }
}

public class RecipeProto : Proto
{
    public string Description;
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public bool Handcraft;
    public bool Explicit;
    public bool NonProductive;
    public string IconPath;
    public int GridIndex;
    public TechProto preTech;
    public int index;
    private Sprite _iconSprite;

    public Sprite iconSprite => _iconSprite;

    public void Preload(int _index)
    {
        index = _index;
        _iconSprite = LDB.items.Select(Results[0])?.iconSprite;
    }
}

public class TechProto : Proto
{
}

public enum ERecipeType
{
    Smelt,
    Chemical,
    Refine,
    Assemble,
    Particle,
    Fractionate,
    Research
}

public static class Localization
{
    /// <summary>A game running in Chinese: a raw name translates to itself.</summary>
    public static string Translate(string text) => text;
}

public static class GameMain
{
    public static GameHistoryData history;
    public static IconSet iconSet;
}

public class IconSet
{
    public bool loaded;

    public void Create()
    {
        loaded = true;
    }
}

public class GameHistoryData
{
    private readonly HashSet<int> _techs = new HashSet<int>();
    private readonly HashSet<int> _recipes = new HashSet<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetForNewGame()
    {
        _techs.Clear();
        _recipes.Clear();
    }

    /// <summary>Reads a save: the count and IDs of the researched techs, then of the unlocked recipes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        // Cleared here rather than through SetForNewGame, whose patch would log a new game.
        _techs.Clear();
        _recipes.Clear();
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            _techs.Add(r.ReadInt32());
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            _recipes.Add(r.ReadInt32());
        }
    }

    /// <summary>Research of a tech finishing during a running game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockTech(int id)
    {
        _techs.Add(id);
    }

    public bool TechUnlocked(int id) => _techs.Contains(id);
    public bool RecipeUnlocked(int id) => _recipes.Contains(id);
    public void UnlockRecipe(int id) => _recipes.Add(id);
}

public static class VFPreload
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InvokeOnLoadWorkEnded()
    {
    }
}
