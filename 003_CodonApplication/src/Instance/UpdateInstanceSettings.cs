/*
 * Admin-only command that writes instance settings. It loads the stored settings, or creates and
 * registers a new one, lets the catalog apply the request's values and saves. The cache drop and
 * change notice run only after the save completes, so a failed save triggers neither.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Instance;
using Codon.Domain.Instance;

namespace Codon.Application.Instance;

public sealed record UpdateInstanceSettingsCommand(UpdateInstanceSettingsRequest Settings) : ICommand<Unit>;

public sealed class UpdateInstanceSettingsCommandHandler(
    IInstanceSettingsRepository settings,
    IPlatformAdminPolicy admin,
    InstanceSettingsCatalog catalog,
    IInstanceSettingsAccessor accessor,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<UpdateInstanceSettingsCommand, Unit>
{
    public async Task<Unit> HandleAsync(UpdateInstanceSettingsCommand command, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("update instance settings", cancellationToken);

        var current = await settings.GetAsync(cancellationToken);
        if (current is null)
        {
            current = InstanceSettings.Create();
            // Registering the new instance before Apply lets the single SaveChangesAsync call
            // persist it.
            settings.Add(current);
        }

        catalog.Apply(current, command.Settings.Settings);

        await unitOfWork.SaveChangesAsync(cancellationToken);

        accessor.Invalidate();
        await notifier.PublishInstanceSettingsChangedAsync(cancellationToken);

        return Unit.Value;
    }
}
