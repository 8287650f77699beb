using System.Collections.Generic;
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>Deletes the named orphaned host storage scopes.</summary>
public sealed record ReclaimStorageCommand(
    ReclaimStorageTarget Target,
    IReadOnlyList<string> Scopes)
    : ICommand<StorageReclaimView>;
