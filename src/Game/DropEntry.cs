/*
 * Plain record carrying an item id, a summed count and a sort position.
 */
namespace RemoteStorage.Game
{
    /// <summary>掉落物标签页的一格：同一物品的地面掉落物合并后的数量。</summary>
    public sealed class DropEntry
    {
        public int ItemId;
        public long Count;
        public int Order;            // ItemDb.GridOrder
    }
}
