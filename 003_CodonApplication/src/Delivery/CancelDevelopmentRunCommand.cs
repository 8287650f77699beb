/*
 * Requests cancelling a development run by its id; the result is only Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record CancelDevelopmentRunCommand(DevelopmentRunId RunId) : ICommand<Unit>;
