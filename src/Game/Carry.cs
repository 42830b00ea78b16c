/*
 * Tracks one carry that spans several storage containers sharing the same item and Inc value,
 * together with per-grid reservations against it. Clear resets every field and empties the
 * reservation list, so one instance can be reused from carry to carry.
 */
using System.Collections.Generic;

namespace RemoteStorage.Game
{
    /// <summary>一个槽位的预留：哪一格、预留数量。</summary>
    public sealed class CarryReservation
    {
        public int GridIndex;
        public int Count;
    }

    /// <summary>
    /// 跨仓库拿取状态：同源（同物品 + Inc 相同）的多个容器上的拿取与各格预留。
    /// </summary>
    public sealed class CarryState
    {
        public bool Active;
        public int ItemId;
        public int Count;            // 整叠剩余数量
        public int Inc;
        public string SourceKey;     // "同源"分组键
        public StorageComponent Source;
        public StorageInfo SourceBox;
        public readonly List<CarryReservation> Reservations = new List<CarryReservation>();

        public void Clear()
        {
            Active = false;
            ItemId = 0;
            Count = 0;
            Inc = 0;
            SourceKey = null;
            Source = null;
            SourceBox = null;
            Reservations.Clear();
        }

        public int ReservedAt(int gridIndex)
        {
            // Sums every reservation whose GridIndex matches. Several entries for one grid add
            // together, and a grid with no entry gives 0.
            int n = 0;
            for (int i = 0; i < Reservations.Count; i++)
                if (Reservations[i].GridIndex == gridIndex) n += Reservations[i].Count;
            return n;
        }
    }
}
