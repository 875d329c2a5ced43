// Stand-in for the game's data and session types (Assembly-CSharp): protos and LDB, GameMain,
// GameHistoryData, PlanetData, Player and VFPreload. Not the game's code; only what src/ calls and
// what the example needs to set up a game.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Proto
{
    public int ID;
    public string Name;
}

public class ItemProto : Proto
{
    public Sprite iconSprite;
}

public class RecipeProto : Proto { }

public class TechProto : Proto
{
    public static int[] matrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };
    /// <summary>The matrices a research round spends, with their points at the same index.</summary>
    public int[] Items, ItemPoints;
}

public class ProtoSet<T> where T : Proto
{
    readonly Dictionary<int, T> byId = new Dictionary<int, T>();

    public void Add(T proto) { byId[proto.ID] = proto; }

    /// <summary>null for an unknown id.</summary>
    public T Select(int id) { return byId.TryGetValue(id, out T proto) ? proto : null; }
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
}

public static class GameMain
{
    public static long gameTick;
    public static GameHistoryData history;
    public static PlanetData localPlanet;
    public static Player mainPlayer;
}

public class GameHistoryData
{
    public int currentTech;

    /// <summary>Reads the saved research state.</summary>
    public void Import(BinaryReader r) { currentTech = r.ReadInt32(); }
}

public class PlanetData
{
    public PlanetFactory factory;
}

public class Player
{
    public int inhandItemId;
    public StorageComponent package = new StorageComponent(60);

    /// <summary>Puts the items into the package; returns how many went in.</summary>
    public int TryAddItemToPackage(int itemId, int count, int itemInc, bool throwTrash, int objId, bool silent)
    {
        return package.AddItem(itemId, count, itemInc);
    }
}

public static class VFPreload
{
    public static event Action onLoadWorkEnded;

    /// <summary>The end of the game's loading: every proto is in LDB.</summary>
    public static void InvokeOnLoadWorkEnded() { onLoadWorkEnded?.Invoke(); }
}
