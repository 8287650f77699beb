/*
 * Defines the commands for creating, editing and rolling back a project's doc page. Creation
 * answers with a Guid. Update and rollback answer with Unit and carry the page id and an expected
 * version.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Docs;
using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

public sealed record CreateDocPageCommand(
    ProjectId ProjectId,
    string Title,
    string Slug,
    string Body,
    DocPageEditorView Editor) : ICommand<Guid>;

public sealed record UpdateDocPageCommand(
    ProjectId ProjectId,
    DocPageId DocPageId,
    string Title,
    string Body,
    int ExpectedVersion,
    DocPageEditorView Editor) : ICommand<Unit>;

/// <summary>
/// Names the history entry to restore by its id.
/// </summary>
public sealed record RollbackDocPageCommand(
    ProjectId ProjectId,
    DocPageId DocPageId,
    DocPageHistoryEntryId EntryId,
    int ExpectedVersion,
    DocPageEditorView Editor) : ICommand<Unit>;
