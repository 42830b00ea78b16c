/*
 * Defines the four operations TrashAccess needs on ground drops, so its counting and taking go
 * through one seam over the game.
 */
namespace RemoteStorage.Game
{
    /// <summary>地面掉落物的读取、入包与删除（TrashAccess 经由它访问游戏）。</summary>
    public interface ITrashStore
    {
        /// <summary>已分配的游标：有效下标都小于它。</summary>
        int Cursor { get; }
        TrashObject Read(int index);
        /// <summary>放进玩家背包，返回放进去的数量；装不下的由游戏掉到脚下。</summary>
        int AddToBag(int itemId, int count, int inc);
        void Remove(int index);
    }
}
