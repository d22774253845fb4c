namespace KRResources;

/// <summary>
/// Coarse-grained kind of the protocol of located resources.
/// </summary>
public enum KRLocateProtocolType
{
    /// <summary>
    /// New bundle protocol.
    /// </summary>
    NewBundleProtocol = 0,

    /// <summary>
    /// Legacy protocol.
    /// </summary>
    LegacyProtocol = 1,

    /// <summary>
    /// Unknown protocol metadata.
    /// </summary>
    UnknownMetadata = 2,
}
