using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>Deletes one tool report.</summary>
public sealed record DeleteToolReportCommand(ToolReportId Id) : ICommand<Unit>;
