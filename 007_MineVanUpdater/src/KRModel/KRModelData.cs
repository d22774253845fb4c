/*
 * Empty base for data passed to KRViewModel.Update, then downcast.
 */
namespace MineVanUpdater.KRModel
{
    internal class KRModelData
    {
    }
}
