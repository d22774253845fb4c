/*
 * Plain data holders for migrating legacy resources: a target that names a bundle and its resource
 * packs, a result that reports success, the legacy version and an error message, and a snapshot of
 * the legacy version and state. Every property is init-only, so it is set once when the object is
 * built.
 */
using System;
using System.Collections.Generic;
namespace MineVan.KRConfig
{
    /// <summary>
    /// Config 链路旧资源迁移输入。
    /// </summary>
    internal sealed class KRLegacyResourceMigrationTarget
    {
        public string BundleName { get; init; } = "";

        public List<string> ResourcePacks { get; init; } = new();
    }

    /// <summary>
    /// Config 链路旧资源迁移输出。
    /// </summary>
    internal sealed class KRLegacyResourceMigrationResult
    {
        public bool Success { get; init; }

        public string BundleName { get; init; } = "";

        /// <summary>
        /// Defaults to a shared empty array, so readers can enumerate it without a null check.
        /// </summary>
        public IReadOnlyList<string> ResourcePacks { get; init; } = Array.Empty<string>();

        public string LegacyVersion { get; init; } = "";

        /// <summary>
        /// 迁移失败时的错误描述。
        /// </summary>
        public string ErrorMessage { get; init; } = "";
    }

    /// <summary>
    /// 旧资源状态快照。
    /// </summary>
    internal sealed class KRLegacyResourceMigrationSnapshot
    {
        public string LegacyVersion { get; init; } = "";
        public string LegacyState { get; init; } = "";
    }
}
