/*
 * Carries a total and current count for progress event handlers.
 */
using System;

namespace MineVan.KRComponentUpdate.KREventArgs
{
    internal class KRProgressChangedEventArgs : EventArgs
    {
        public long Total { get; init; }
        public long Current { get; init; }
    }
}
