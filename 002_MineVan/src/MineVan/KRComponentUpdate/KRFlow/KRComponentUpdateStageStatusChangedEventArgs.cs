/*
 * Event payload reporting a new status for an update stage, along with the KRResult that goes with
 * that change.
 */
using MineVan.KRComponentUpdate.KRCommon;
using System;

namespace MineVan.KRComponentUpdate.KRFlow
{
    public class KRComponentUpdateStageStatusChangedEventArgs : EventArgs
    {
        public KRComponentUpdateStage Stage { get; init; }
        public KRComponentUpdateStageStatus Status { get; init; }
        public KRResult Result { get; init; }
    }
}
