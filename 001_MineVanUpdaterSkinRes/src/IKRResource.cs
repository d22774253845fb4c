/*
 * Contract for skin providers that build a WPF ResourceDictionary on request.
 */
using System.Windows;

namespace MineVanUpdater.SkinRes
{
    public interface IKRResource
    {
        ResourceDictionary CreateResDict();
    }
}
