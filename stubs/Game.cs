// Stand-in for the game's own assemblies: its world (save data, planets, factories, storage boxes,
// the player and its bag, item prototypes). Only the members the plug-in reads or calls, filled by
// whoever loads a world (the host example). Not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static Player mainPlayer;
    public static PlanetData localPlanet;
    public static GameHistoryData history;
    public static bool isPaused;
}

public class GameHistoryData
{
}

public class GameData
{
    public PlanetFactory[] factories = new PlanetFactory[8];
    public int factoryCount;
    public TrashSystem trashSystem = new TrashSystem();
}

public class StarData
{
    public int index;
    public string displayName;
}

public class PlanetData
{
    public int id;
    public int orbitIndex;
    public string displayName;
    public StarData star;
    public PlanetFactory factory;
}

public class PlanetFactory
{
    public int index;
    public PlanetData planet;
    public FactoryStorage factoryStorage = new FactoryStorage();
    // Slot 0 of each pool is never used.
    public EntityData[] entityPool = new EntityData[8];
    public int entityCursor = 1;
}

public struct EntityData
{
    public int id;
    public int protoId;
}

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[8];
    public int storageCursor = 1;
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int inc;
        public int stackSize;
    }

    // Stack size of each item id, filled from the item prototypes.
    public static int[] itemStackCount = new int[12000];

    public int id;
    public int entityId;
    public int size;
    public GRID[] grids;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size; i++)
            if (grids[i].itemId == itemId) n += grids[i].count;
        return n;
    }

    /// <summary>Takes up to count of the item from the first grids on; inc leaves with the items in proportion.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        int taken = 0;
        inc = 0;
        for (int i = 0; i < size && taken < count; i++)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int n = Math.Min(count - taken, grids[i].count);
            int incPart = (int)((long)grids[i].inc * n / grids[i].count);
            grids[i].count -= n;
            grids[i].inc -= incPart;
            taken += n;
            inc += incPart;
            if (grids[i].count == 0)
            {
                grids[i].itemId = 0;
                grids[i].inc = 0;
                if (grids[i].filter == 0) grids[i].stackSize = 0;
            }
        }
        return taken;
    }

    /// <summary>Fills the grids holding the item first, then empty grids whose filter allows it.</summary>
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        return AddItem(itemId, count, inc, out remainInc, false);
    }

    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan)
    {
        int added = 0;
        remainInc = inc;
        for (int pass = 0; pass < 2 && added < count; pass++)
        {
            for (int i = 0; i < size && added < count; i++)
            {
                GRID g = grids[i];
                if (pass == 0 ? g.itemId != itemId : g.itemId != 0 || (g.filter != 0 && g.filter != itemId)) continue;
                int stack = g.stackSize > 0 ? g.stackSize : Math.Max(1, itemStackCount[itemId]);
                int n = Math.Min(count - added, stack - g.count);
                if (n <= 0) continue;
                int incPart = (int)((long)remainInc * n / (count - added));
                grids[i].itemId = itemId;
                grids[i].stackSize = stack;
                grids[i].count += n;
                grids[i].inc += incPart;
                remainInc -= incPart;
                added += n;
            }
        }
        return added;
    }
}

public enum EItemType
{
    Unknown,
    Resource,
    Material,
    Component,
    Product,
    Logistics,
    Production,
    Decoration,
    Turret,
    Defense,
    DarkFog,
    Matrix
}

public class ItemProto
{
    public int ID;
    public string name;
    public EItemType Type;
    public int GridIndex;
    public int StackSize;
    public bool CanBuild;
    public Sprite iconSprite;
    // The game's localized type text; null here, so the plug-in uses its own category name.
    public string typeString;
}

public class ItemProtoSet
{
    public readonly List<ItemProto> dataArray = new List<ItemProto>();

    public ItemProto Select(int id)
    {
        return dataArray.Find(p => p.ID == id);
    }
}

public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
}

public static class Localization
{
    // The game's "Simplified Chinese" language setting.
    public static bool isZHCN;
}

public class PlayerAction_Inspect
{
    public int inspectId;

    public void InspectNothing()
    {
        inspectId = 0;
        if (UIRoot.instance != null && UIRoot.instance.uiGame != null)
            UIRoot.instance.uiGame.OnPlayerInspecteeChange(EObjectType.Entity, 0);
    }
}

public class PlayerController
{
    public PlayerAction_Inspect actionInspect = new PlayerAction_Inspect();
}

public class Player
{
    public StorageComponent package = new StorageComponent(0);
    public PlayerController controller = new PlayerController();
    public int sandCount;
    public bool dead;

    /// <summary>
    /// Puts items in the bag and returns how many went in. With throwTrash, what does not fit
    /// becomes a drop at the player's feet on the local planet. Soil (1099) goes to the sand count.
    /// </summary>
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId, bool useBan)
    {
        if (itemId == 1099)
        {
            sandCount += count;
            return count;
        }
        int remainInc;
        int added = package.AddItemStacked(itemId, count, inc, out remainInc);
        if (throwTrash && added < count && GameMain.localPlanet != null && GameMain.data != null)
            GameMain.data.trashSystem.AddTrash(itemId, count - added, remainInc, 0, GameMain.localPlanet.id);
        return added;
    }
}
