/*
 * Which view the component update shows: none or progress.
 */
namespace MineVan.KRComponentUpdate.KRView;

enum KRViewType
{
    NONE,
    PROGRESS,
}
