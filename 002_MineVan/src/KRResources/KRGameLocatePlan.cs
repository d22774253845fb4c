namespace KRResources;

/// <summary>
/// What KRGameLocateCompatibilityService.Analyze found in a picked folder and what Commit must do.
/// </summary>
public class KRGameLocatePlan
{
    /// <summary>
    /// FromPlan copies this into Success, so a plan that is not allowed becomes a failed result
    /// carrying ErrorType and ErrorMessage.
    /// </summary>
    public bool Allowed { get; set; }
    public KRLocateProtocolType ProtocolType { get; set; }
    public string CurrentBundle { get; set; } = "";
    public string? SourceBundle { get; set; }
    /// <summary>
    /// FromPlan reports this as DetectedBundle whenever SourceBundle is null or empty.
    /// </summary>
    public string MigrationBundle { get; set; } = "";
    public IReadOnlyList<string> ReusablePacks { get; set; } = Array.Empty<string>();
    public bool RequiresLegacyMigration { get; set; }
    public bool RequiresBundleProjection { get; set; }
    public bool ExpectedRepairAfterLocate { get; set; }
    public KRLocateErrorType ErrorType { get; set; } = KRLocateErrorType.None;
    public string ErrorMessage { get; set; } = "";
}

public class KRGameLocateResult
{
    public bool Success { get; set; }
    public KRLocateProtocolType ProtocolType { get; set; }
    public KRLocateErrorType ErrorType { get; set; } = KRLocateErrorType.None;
    public string ErrorMessage { get; set; } = "";
    public string CurrentBundle { get; set; } = "";
    public string? DetectedBundle { get; set; }
    public IReadOnlyList<string> ReusablePacks { get; set; } = Array.Empty<string>();

    public static KRGameLocateResult FromPlan(KRGameLocatePlan plan)
    {
        // The result is given the plan's ReusablePacks reference, so both share one list.
        return new KRGameLocateResult
        {
            Success = plan.Allowed,
            ProtocolType = plan.ProtocolType,
            ErrorType = plan.ErrorType,
            ErrorMessage = plan.ErrorMessage,
            CurrentBundle = plan.CurrentBundle,
            DetectedBundle = string.IsNullOrEmpty(plan.SourceBundle) ? plan.MigrationBundle : plan.SourceBundle,
            ReusablePacks = plan.ReusablePacks,
        };
    }
}
