/*
 * Declares a query for worker views, with a flag for including revoked ones.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed record ListWorkersQuery(bool IncludeRevoked = false) : IQuery<IReadOnlyList<WorkerView>>;
