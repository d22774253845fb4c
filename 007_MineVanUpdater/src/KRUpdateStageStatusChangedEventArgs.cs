/*
 * Carries the stage, its new status and the result for a stage status-change event.
 */
using MineVanUpdater.KRCommon;
using System;

namespace MineVanUpdater;
internal class KRUpdateStageStatusChangedEventArgs: EventArgs
{
    public KRUpdateStage Stage { get; init; }
    public KRUpdateStageStatus Status { get; init; }
    public KRResult Result { get; init; }
}
