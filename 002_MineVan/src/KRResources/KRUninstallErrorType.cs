namespace KRResources;

/// <summary>
/// Error types of uninstall operations.
/// </summary>
public enum KRUninstallErrorType
{
    /// <summary>
    /// Uninstall succeeded.
    /// </summary>
    Success = 0,

    /// <summary>
    /// A task is running for the game.
    /// </summary>
    TaskRunning = 1,

    /// <summary>
    /// The game is running.
    /// </summary>
    GameRunning = 2,

    /// <summary>
    /// The game config is missing.
    /// </summary>
    ConfigMissing = 3,

    /// <summary>
    /// Some files failed to be removed.
    /// </summary>
    PartialFail = 4,

    /// <summary>
    /// An unexpected exception occurred.
    /// </summary>
    Exception = 5,
}
