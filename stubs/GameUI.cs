// Stand-in for the game's input state and its UI: the game window with its storage window, which
// the host example drives each frame. Only the members the plug-in reads, calls or patches; each
// patched method is NoInlining so that the real Harmony patches take effect. Not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EObjectType
{
    Entity
}

public static class VFInput
{
    public static bool escape;
    public static bool delayedEscape;
    public static bool onGUI;
    public static bool onGUIOperate;
    public static bool inputing;
    public static bool inFullscreenGUI;

    /// <summary>The game computes this frame's input states.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateGameStates()
    {
        escape = Input.GetKeyDown(KeyCode.Escape);
        delayedEscape = escape;
        onGUI = false;
        onGUIOperate = false;
    }
}

public class UIRoot
{
    public static UIRoot instance;
    public UIGame uiGame;
}

public class UIGame : MonoBehaviour
{
    public UIStorageWindow storageWindow;
    public bool inventoryOpen;
    public EObjectType inspectType;
    public int inspectId;
    // The game's pick-up notices (item id, count), shown as they come.
    public readonly List<KeyValuePair<int, int>> pickupNotices = new List<KeyValuePair<int, int>>();

    /// <summary>The game calls this when the player inspects something.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        inspectType = objType;
        inspectId = objId;
    }

    public void ShutAllFunctionWindow()
    {
        inventoryOpen = false;
        if (storageWindow.active) storageWindow._Close();
    }

    public void OpenPlayerInventory()
    {
        inventoryOpen = true;
    }

    public void OpenStorageWindow()
    {
        storageWindow._Open();
    }

    public void ShowPickupNotice(int itemId, int count)
    {
        pickupNotices.Add(new KeyValuePair<int, int>(itemId, count));
    }

    /// <summary>Each frame: Escape closes the open function window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        if (VFInput.escape && storageWindow.active) ShutAllFunctionWindow();
    }
}

public class UIStorageWindow : MonoBehaviour
{
    public PlanetFactory factory;
    public FactoryStorage factoryStorage;
    public Player player;
    public GameHistoryData history;
    public bool active;
    public bool inited = true;
    private int _storageId;

    public int storageId
    {
        get { return _storageId; }
        set { _storageId = value; }
    }

    public void _Open()
    {
        active = true;
        _OnOpen();
    }

    public void _Close()
    {
        active = false;
        _OnClose();
    }

    /// <summary>The game's own binding: the box the player inspects, in the local factory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
        player = GameMain.mainPlayer;
        history = GameMain.history;
        factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
        factoryStorage = factory != null ? factory.factoryStorage : null;
        storageId = 0;
        int entityId = player != null ? player.controller.actionInspect.inspectId : 0;
        if (factoryStorage == null || entityId <= 0) return;
        for (int i = 1; i < factoryStorage.storageCursor; i++)
            if (factoryStorage.storagePool[i] != null && factoryStorage.storagePool[i].entityId == entityId)
                storageId = i;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnClose()
    {
        factory = null;
        factoryStorage = null;
        storageId = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
    }
}
