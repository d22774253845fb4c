/*
 * Returns a fresh KRResource typed as IKRResource on every call.
 */
using MineVan.SkinRes.Resources.Platform;
using System.Windows;

namespace MineVan.SkinRes;

/// <summary>
/// 工厂类
/// </summary>
public static class KRResourceFactory
{
    public static IKRResource Create() => new KRResource();
}
