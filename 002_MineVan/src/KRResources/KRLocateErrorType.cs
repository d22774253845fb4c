namespace KRResources;

/// <summary>
/// Error types of *Locate* operations.
/// </summary>
public enum KRLocateErrorType
{
    /// <summary>
    /// None means success; every other value names a failure cause.
    /// </summary>
    None = 0,
    InvalidPath = 1,
    GameConfigUnavailable = 2,
    BundleIncompatible = 3,
    LegacyMigrationFailed = 4,
    ProjectionWriteFailed = 5,
    GameExeInvalid = 6,
    ResourceModuleUnavailable = 7,
    Unexpected = 8,
}
