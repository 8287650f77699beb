/*
 * Immutable records describing screenshots, project variables and settings updates, plus events
 * for changed settings and flagged runs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Codon.Contracts.Delivery;

public sealed record ScreenshotView(
    Guid Id,
    Guid JobId,
    string SourceTitle,
    string JobKind,
    string Target,
    DateTimeOffset CreatedAt);

/// <summary>
/// Record equality compares the byte array by reference, not by content.
/// </summary>
public sealed record ScreenshotContent(byte[] Data, string ContentType);

public sealed record ProjectVariableView(string Key, bool Masked, string Value);

public sealed record SetProjectVariableRequest(string Value, bool Masked);

/// <summary>
/// Each setting stays a raw JsonElement, so values of any JSON kind pass through undecoded.
/// </summary>
public sealed record UpdateProjectSettingsRequest(IReadOnlyDictionary<string, JsonElement> Settings);

public sealed record SettingsChangedEvent(string ProjectId, ProjectSettingsView Settings);

public sealed record RunFlaggedEvent(Guid RunId, string Reason);
