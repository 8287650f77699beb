using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Tests.Domain;

public class DocPageTests
{
    private static readonly DocPageEditor Alice = DocPageEditor.Human("alice");

    /// <summary>
    /// Punctuation and runs of '-' or '_' fold into one dash, ends are trimmed, and non-ASCII
    /// letters are kept but lowercased.
    /// </summary>
    [Theory]
    [InlineData("  Hello, World!  ", "hello-world")]
    [InlineData("Ünïcode--Page__2", "ünïcode-page-2")]
    public void Slugs_are_lowered_and_folded_to_single_dashes(string slug, string expected) =>
        Assert.Equal(expected, DocPage.NormalizeSlug(slug));

    [Theory]
    [InlineData("!!!")]
    [InlineData("   ")]
    [InlineData("a123456789a123456789a123456789a123456789a123456789a123456789a123456789a1234567890")]
    public void Slugs_without_letters_blank_or_over_80_are_refused(string slug) =>
        Assert.Throws<DomainException>(() => DocPage.NormalizeSlug(slug));

    [Fact]
    public void Edits_and_restores_append_history_keep_the_slug_and_refuse_a_foreign_entry()
    {
        // The title is trimmed, and the slug is normalized from the second argument.
        var page = DocPage.Create(new ProjectId("p1"), " Intro ", "Intro Page", "v1", Alice);
        Assert.Equal((1, "Intro"), (page.Version, page.Title));
        var first = Assert.Single(page.History);

        // A null body is stored as empty. Changing the title never changes the slug.
        page.Update("Intro 2", null!, DocPageEditor.AgentJob("job-1"));
        Assert.Equal(("intro-page", ""), (page.Slug, page.Body));

        // Rollback adds version 3 as a copy of version 1. History is appended to, never rewritten.
        page.RollbackTo(first.Id, DocPageEditor.Assistant("conv-1"));
        Assert.Equal((3, "Intro", "v1"), (page.Version, page.Title, page.Body));
        Assert.Equal(DocPageEditorKind.Assistant, page.EditedBy.Kind);
        Assert.Equal([1, 2, 3], page.History.Select(h => h.Version));
        Assert.Collection(page.DomainEvents,
            e => Assert.IsType<DocPageCreated>(e),
            e => Assert.IsType<DocPageEdited>(e),
            e => Assert.IsType<DocPageEdited>(e));

        var other = DocPage.Create(new ProjectId("p1"), "B", "b", "other", Alice);
        // A history entry from another page is refused, and the page is left as it was.
        Assert.Throws<DomainException>(() => page.RollbackTo(other.History[0].Id, Alice));
        Assert.Equal((3, 3, "v1"), (page.Version, page.History.Count, page.Body));
    }
}
