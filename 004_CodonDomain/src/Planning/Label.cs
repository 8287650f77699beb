/*
 * Immutable label value: Of builds it after checking that name and color are not blank, and
 * WorkItem keeps at most one label per name, ignoring case.
 */
using Codon.Domain.Common;

namespace Codon.Domain.Planning;

public sealed class Label
{
    private Label()
    {
    }

    public string Name      { get; private init; } = null!;
    public string Color     { get; private init; } = null!;

    public static Label Of(string name, string color) => new()
    {
        Name      = Guard.NotBlank(name, nameof(name)),
        Color     = Guard.NotBlank(color, nameof(color))
    };
}
