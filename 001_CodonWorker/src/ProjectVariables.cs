using Codon.Worker.Contracts;

namespace Codon.Worker;

/// <summary>
/// The subset of project variables a run is allowed to see.
/// </summary>
/// <remarks>
/// Masked variables are excluded for runs that are not container-scoped.
/// </remarks>
internal static class ProjectVariables
{
    public static IReadOnlyList<Variable> Visible(IReadOnlyList<Variable> variables, bool isContainer)
    {
        // Container-scoped runs see every variable, masked ones included. Other runs get a new
        // list without the masked ones.
        if (isContainer)
        {
            return variables;
        }

        return [.. variables.Where(variable => !variable.Masked)];
    }
}
