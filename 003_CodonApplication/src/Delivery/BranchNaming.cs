/*
 * Derives git branch names from titles: integration branches sit under "codon/", and job branches
 * append "--" plus a work item slug to the integration branch.
 */
using System.Text;

namespace Codon.Application.Delivery;

public static class BranchNaming
{
    public static string IntegrationBranch(string milestoneTitle) =>
        $"codon/{Slugify(milestoneTitle)}";

    public static string JobBranch(string integrationBranch, string workItemTitle) =>
        $"{integrationBranch}--{Slugify(workItemTitle)}";

    /// <summary>
    /// Lowercases the value, keeps ASCII letters and digits, and collapses each run of other
    /// characters into one '.' or '-', chosen by the run's first character. Leading runs are
    /// dropped because previousSeparator starts true. For example, "Fix: Login.Page!" gives
    /// "fix-login.page", and an empty result becomes "work".
    /// </summary>
    public static string Slugify(string value)
    {
        var builder = new StringBuilder(value.Length);
        var previousSeparator = true;

        foreach (var character in value.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(character);
                previousSeparator = false;
                continue;
            }

            if (previousSeparator)
            {
                continue;
            }

            builder.Append(character == '.' ? '.' : '-');
            previousSeparator = true;
        }

        var slug = builder.ToString().Trim('-', '.');
        return slug.Length == 0 ? "work" : slug;
    }
}
