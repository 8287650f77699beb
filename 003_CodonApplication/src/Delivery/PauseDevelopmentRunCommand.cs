/*
 * Requests pausing the development run identified by RunId; the result is Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record PauseDevelopmentRunCommand(DevelopmentRunId RunId) : ICommand<Unit>;
