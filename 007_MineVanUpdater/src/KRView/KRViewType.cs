/*
 * View modes with implicit values: NONE is 0 and PROGRESS is 1.
 */
namespace MineVanUpdater.KRView;

enum KRViewType
{
    NONE = 0,     // 不展示，内部无弹窗
    PROGRESS,     // 任务进度界面
}
