namespace Codon.Contracts.Search;

/// <summary>One search hit that matched the query.</summary>
public sealed record SearchHit(
    Guid Id,
    string ProjectId,
    string ProjectName,
    string Title,
    string Snippet,
    string Status,
    string MatchedField);

/// <summary>A group of hits for one result kind.</summary>
public sealed record SearchGroup(
    string Kind,
    string Label,
    IReadOnlyList<SearchHit> Items);

/// <summary>Grouped quick-search results for a query, split by kind.</summary>
public sealed record SearchResults(
    string Query,
    IReadOnlyList<SearchGroup> Groups);
