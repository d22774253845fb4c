/*
 * Reports one stage transition from the update worker. Result is not set for PROCESSING
 * notifications.
 */
using System;
using MineVan.KRComponentUpdate.KRCommon;

namespace MineVan.KRComponentUpdate
{
    internal class KRUpdateStageStatusChangedEventArgs : EventArgs
    {
        public KRUpdateStage Stage { get; init; }

        public KRUpdateStageStatus Status { get; init; }

        public KRResult Result { get; init; }
    }
}
