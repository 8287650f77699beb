using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>Asks for the current storage inventory.</summary>
public sealed record GetStorageInventoryQuery : IQuery<StorageInventoryView>;
