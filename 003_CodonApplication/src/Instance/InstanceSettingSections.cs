namespace Codon.Application.Instance;

/// <summary>The section names instance settings are grouped and audited under — the values every
/// layer persists as the <c>Section</c> field on rows and
/// <see cref="Codon.Domain.Instance.InstanceSettingAudit"/> entries. The API's settings screen
/// carries these as its own presentation labels; cross-layer code that needs one reads this, so
/// the persisted spelling has a single source.</summary>
public static class InstanceSettingSections
{
    /// <summary>Connection and authentication — provider URLs and keys, the drivers' own settings,
    /// model and provider discovery. Routing and delivery settings live in their own sections.</summary>
    public const string Ai = "Ai";

    /// <summary>Which model each role runs with, and each model's reasoning (effort) level — role
    /// defaults and per-model configuration.</summary>
    public const string ModelRouting = "Model routing";

    /// <summary>Delivery mechanics: commit authorship, push defaults, and the delivery worker's
    /// polling cadence and review quota thrash limit.</summary>
    public const string Delivery = "Delivery";

    /// <summary>Instance-level switches and their defaults: auto-QA for new projects, debug menu
    /// visibility.</summary>
    public const string Features = "Features";

    /// <summary>Details reports and screenshots: capture cap, retention, how long held reports stay
    /// visible on the delivery board, and the Trampoline filing path.</summary>
    public const string Telemetry = "Telemetry";

    /// <summary>Where the activity archive lives and how the daily storage sweep keeps it inside its
    /// configured size cap.</summary>
    public const string Storage = "Storage";

    /// <summary>Which Repository platform hosts code, the instance service account, and the ambient
    /// credential's own identity in Settings.</summary>
    public const string Repository = "Repository";
}
