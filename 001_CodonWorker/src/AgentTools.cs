using Codon.Worker.Contracts;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>The last step of every agent's tool list before it is handed to the agent runner.</summary>
public static class AgentTools
{
    /// <summary>
    /// One function per tool name, in the order given: a session cannot register two tools under one
    /// name, so the first registration of a name wins and a later one is dropped.
    /// </summary>
    public static IReadOnlyList<AIFunction> Assemble(IReadOnlyList<AIFunction> functions) =>
        [.. functions.DistinctBy(function => function.Name, StringComparer.Ordinal)];
}

/// <summary>The system-prompt section naming the project variables set in the agent's environment.</summary>
public static class AgentEnvironment
{
    /// <summary>
    /// Empty when no variable reaches the environment. Only names are given, never values; masked
    /// variables reach only a container (see <see cref="ProjectVariables"/>). The text starts on the
    /// line after the prompt it is appended to and ends with a newline.
    /// </summary>
    public static string Notice(AssignJob job, IExecutionBackend backend)
    {
        var visible = ProjectVariables.Visible([.. job.Variables], backend.IsContainer);
        return visible.Count == 0
            ? string.Empty
            : "\nThese project variables are set in the environment of every command you run " + backend.EnvironmentPhrase + ": " +
              string.Join(", ", visible.Select(variable => "`" + variable.Key + "`")) + ". Use them by name; never print their values.\n";
    }
}

/// <summary>The prompt section that hands an agent what a person entered on the job's review.</summary>
public static class HumanIntervention
{
    /// <summary>
    /// Empty when there are no entries. Otherwise the section starts with two newlines and ends with
    /// one, like the other prompt notices, so notices can be placed back to back.
    /// </summary>
    public static string Format(string humanEntries, string instruction) =>
        string.IsNullOrWhiteSpace(humanEntries)
            ? string.Empty
            : $"\n\nA person has added these entries to the review since the last round. {instruction}\n{humanEntries.Trim()}\n";
}
