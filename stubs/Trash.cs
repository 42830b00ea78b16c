// Stand-in for the game's drops on the ground: a pool of drops, each on a planet, that a game tick
// ages. Only the members the plug-in reads, calls or patches (AddTrashFromGroundEnemy is NoInlining
// so the real Harmony patch takes effect), plus AddTrash and GameTick for the host. Not the game.
using System;
using System.Runtime.CompilerServices;

public struct TrashObject
{
    public int item;
    public int count;
    public int inc;
    // Game ticks left before the drop disappears; 0 never runs out.
    public int life;
    public int planetId;
}

public class TrashContainer
{
    public TrashObject[] trashObjPool = new TrashObject[16];
    public int trashCursor;
    public int trashCount;
}

public class TrashSystem
{
    public TrashContainer container = new TrashContainer();

    public int trashCount
    {
        get { return container.trashCount; }
    }

    /// <summary>Adds a drop in the first free slot and returns its index.</summary>
    public int AddTrash(int itemId, int count, int inc, int life, int planetId)
    {
        TrashContainer c = container;
        int i = 0;
        while (i < c.trashCursor && c.trashObjPool[i].item > 0) i++;
        if (i == c.trashCursor)
        {
            if (i == c.trashObjPool.Length) Array.Resize(ref c.trashObjPool, i * 2);
            c.trashCursor++;
        }
        c.trashObjPool[i] = new TrashObject { item = itemId, count = count, inc = inc, life = life, planetId = planetId };
        c.trashCount++;
        return i;
    }

    public void RemoveTrash(int index)
    {
        if (index < 0 || index >= container.trashCursor || container.trashObjPool[index].item <= 0) return;
        container.trashObjPool[index] = default(TrashObject);
        container.trashCount--;
    }

    /// <summary>What an enemy leaves on the ground where it falls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTrashFromGroundEnemy(int itemId, int count, int inc, int life, PlanetFactory factory)
    {
        AddTrash(itemId, count, inc, life, factory.planet.id);
    }

    /// <summary>One game tick: drops with life left age, and disappear when it runs out.</summary>
    public void GameTick()
    {
        for (int i = 0; i < container.trashCursor; i++)
        {
            if (container.trashObjPool[i].item <= 0 || container.trashObjPool[i].life <= 0) continue;
            if (--container.trashObjPool[i].life == 0) RemoveTrash(i);
        }
    }
}
