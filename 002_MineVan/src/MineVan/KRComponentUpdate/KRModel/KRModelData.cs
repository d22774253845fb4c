/*
 * Empty base type that view models' Update methods receive and downcast.
 */
namespace MineVan.KRComponentUpdate.KRModel
{
    class KRModelData
    {
        public KRModelData()
        {
        }
    }
}
