/*
 * Declares a contract whose implementers build and return a WPF ResourceDictionary.
 */
using System.Windows;

namespace MineVan.SkinRes;

public interface IKRResource
{
    ResourceDictionary CreateResDict();
}
