/*
 * Builds the admin-only read view of instance settings. After the admin check, it loads the stored
 * settings, or a fresh default InstanceSettings when none exist, and turns each catalog field into
 * one entry. Each entry carries the shown value (stored, else the field default), the default
 * itself, and whether a stored value exists. Secret fields get the same fixed mask in both value
 * slots.
 */
using System.Text.Json;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Instance;
using Codon.Domain.Instance;

namespace Codon.Application.Instance;

public sealed record GetInstanceSettingsQuery : IQuery<InstanceSettingsView>;

public sealed class GetInstanceSettingsQueryHandler(
    IInstanceSettingsRepository settings,
    IPlatformAdminPolicy admin,
    InstanceSettingsCatalog catalog) : IQueryHandler<GetInstanceSettingsQuery, InstanceSettingsView>
{
    public async Task<InstanceSettingsView> HandleAsync(GetInstanceSettingsQuery query, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("view instance settings", cancellationToken);

        var current = await settings.GetAsync(cancellationToken) ?? InstanceSettings.Create();
        var mask = JsonSerializer.SerializeToElement("••••••••");

        var views = catalog.Fields.Select(field =>
        {
            var raw = field.Read(current);
            var fallback = field.Default();
            // A null read means no stored override, so the default is shown and the final flag
            // (raw is not null) is false.
            var value = raw ?? fallback;
            return new InstanceSettingView(
                field.Section,
                field.Name,
                field.Label,
                field.Type,
                field.Secret,
                field.RestartRequired,
                field.Secret ? mask : ToJson(value),
                field.Secret ? mask : ToJson(fallback),
                raw is not null);
        })
            .ToList();

        return new InstanceSettingsView(views);
    }

    /// <summary>
    /// A TimeSpan is written in the constant "c" format, so five minutes becomes "00:05:00". Other
    /// non-matching values use the serializer's defaults.
    /// </summary>
    private static JsonElement ToJson(object? value) => value switch
    {
        null => JsonSerializer.SerializeToElement<object?>(null),
        string text => JsonSerializer.SerializeToElement(text),
        bool flag => JsonSerializer.SerializeToElement(flag),
        int number => JsonSerializer.SerializeToElement(number),
        TimeSpan timeSpan => JsonSerializer.SerializeToElement(timeSpan.ToString("c")),
        _ => JsonSerializer.SerializeToElement(value)
    };
}
