/*
 * Status codes and counters reporting one remote take: what was asked, what the target accepted,
 * and the stock and capacity around it.
 */
namespace RemoteStorage.Game
{
    public enum TakeStatus
    {
        Ok,
        Invalid,
        NoSuchItem,
        PackageFull
    }

    /// <summary>RemoteTransfer.TakeInto 的结果。</summary>
    public struct TakeResult
    {
        public int Requested;
        public int Taken;            // 目标实际收下的数量
        public int AvailableBefore;
        public int AvailableAfter;
        public int CapacityBefore;
        public TakeStatus Status;
    }
}
