/*
 * Requests resuming the development run identified by RunId; the result is Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record ResumeDevelopmentRunCommand(DevelopmentRunId RunId) : ICommand<Unit>;
