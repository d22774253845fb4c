/*
 * Event payload carrying a total and a current count for update progress.
 */
using System;

namespace MineVan.KRComponentUpdate.KRFlow
{
    public class KRComponentUpdateProgressChangedEventArgs : EventArgs
    {
        public long Total { get; init; }
        public long Current { get; init; }
    }
}
