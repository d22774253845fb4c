namespace MineVanUpdater.KREventArgs
{
    /// <summary>
    /// Event arguments for task progress update
    /// </summary>
    internal class KRProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Total value
        /// </summary>
        public long Total { get; init; }

        /// <summary>
        /// Current value
        /// </summary>
        public long Current { get; init; }
    }
}
