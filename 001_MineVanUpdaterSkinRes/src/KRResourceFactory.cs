/*
 * Maps a skin name to one of three resource providers, ignoring letter case, and rejects names
 * outside the supported set before choosing one.
 */
using System;
using MineVanUpdater.SkinRes.Resources.Aki;
using MineVanUpdater.SkinRes.Resources.Haru;
using MineVanUpdater.SkinRes.Resources.Platform;

namespace MineVanUpdater.SkinRes;

public static class KRResourceFactory
{
    static readonly System.Collections.Generic.HashSet<string> s_supportedSkins =
        new(StringComparer.OrdinalIgnoreCase) { "Aki", "Haru", "Platform" };

    public static IKRResource Create(string skinName)
    {
        // Null, empty or unknown names throw, and the message lists the supported names.
        if (string.IsNullOrEmpty(skinName) || !s_supportedSkins.Contains(skinName))
            throw new ArgumentException($"Unsupported or missing skin: '{skinName}'. Supported: {string.Join(", ", s_supportedSkins)}");

        if (skinName.Equals("Haru", System.StringComparison.OrdinalIgnoreCase))
        {
            return new Resources.Haru.KRResource();
        }
        if (skinName.Equals("Platform", System.StringComparison.OrdinalIgnoreCase))
        {
            return new Resources.Platform.KRResource();
        }

        // Only "Aki" reaches here, since every other name was rejected or returned above.
        return new Resources.Aki.KRResource();
    }

    /// <summary>
    /// Runs the same test as Create but returns false instead of throwing.
    /// </summary>
    public static bool IsSupportedSkin(string skinName) =>
        !string.IsNullOrEmpty(skinName) && s_supportedSkins.Contains(skinName);
}
