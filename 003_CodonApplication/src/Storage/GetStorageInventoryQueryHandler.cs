/*
 * Answers the storage inventory query by first awaiting the platform-admin policy check, then
 * returning the inventory's current view as it stands.
 */
using System.Threading;
using System.Threading.Tasks;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

public sealed class GetStorageInventoryQueryHandler
    : IQueryHandler<GetStorageInventoryQuery, StorageInventoryView>
{
    private readonly IStorageInventory inventory;
    private readonly IPlatformAdminPolicy admin;

    public GetStorageInventoryQueryHandler(IStorageInventory inventory, IPlatformAdminPolicy admin)
    {
        this.inventory = inventory;
        this.admin = admin;
    }

    public async Task<StorageInventoryView> HandleAsync(
        GetStorageInventoryQuery query,
        CancellationToken cancellationToken)
    {
        // Awaited before the inventory is read, so the policy check always completes first.
        await admin.EnsureAdminAsync("view the storage inventory", cancellationToken);
        // Returns the inventory's view as it is at call time; this handler neither refreshes nor
        // filters it.
        return inventory.Current;
    }
}
