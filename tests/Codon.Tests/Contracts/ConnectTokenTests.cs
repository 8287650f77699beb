/*
 * Tests ConnectToken's text form: a fixed prefix, a base64url-encoded JSON payload, a dot, then
 * the secret. Payload builds a valid token by hand, so each Rejected row can break exactly one
 * part. TryParse must return false with null parts for every row.
 */
using System.Text;
using Codon.Contracts.Delivery;

namespace Codon.Tests.Contracts;

public class ConnectTokenTests
{
    private static readonly Guid Id = Guid.Parse("0b7c4a3e-2f61-4c1e-9d8a-5e6f7a8b9c0d");

    /// <summary>
    /// This is base64url without padding: '=' is trimmed, and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Encode(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The parameters replace the raw JSON values of v, k and s, so a row can supply a bad value
    /// for one of them; the defaults give a token that parses.
    /// </summary>
    private static string Payload(string v = "1", string kind = "\"worker\"", string server = "\"http://127.0.0.1:5000\"") =>
        ConnectToken.Prefix + Encode($$"""{"v":{{v}},"id":"{{Id}}","k":{{kind}},"s":{{server}},"g":"http://127.0.0.1:5001"}""") + ".secret";

    [Fact]
    public void Format_then_parse_gives_back_the_parts_with_normalized_urls()
    {
        // Surrounding spaces and trailing slashes on both URLs are stripped, and a secret
        // containing dots comes back whole.
        var token = ConnectToken.Format(Id, ConnectToken.DeviceKind, " http://127.0.0.1:5000/ ", "http://127.0.0.1:5001//", "se.cr.et");
        Assert.StartsWith(ConnectToken.Prefix, token);
        Assert.True(ConnectToken.TryParse(token, out var parts));
        Assert.Equal(new ConnectTokenParts(Id, "device", "http://127.0.0.1:5000", "http://127.0.0.1:5001", "se.cr.et"), parts);
        Assert.Equal("se.cr.et", ConnectToken.ExtractSecret(token));
        // A string without the prefix is returned unchanged as the secret.
        Assert.Equal("raw-secret", ConnectToken.ExtractSecret("raw-secret"));
    }

    /// <summary>
    /// Kind matching is case-sensitive, so "Device" is refused although "device" is what DeviceKind
    /// produces above.
    /// </summary>
    [Theory]
    [InlineData("Device", "s", "http://h")]
    [InlineData("worker", " ", "http://h")]
    [InlineData("worker", "s", " ")]
    public void Format_rejects_an_unknown_kind_blank_secret_or_blank_url(string kind, string secret, string url) =>
        Assert.ThrowsAny<ArgumentException>(() => ConnectToken.Format(Id, kind, url, "http://g", secret));

    public static TheoryData<string, string?> Rejected => new()
    {
        { "null", null },
        { "empty", "" },
        { "no prefix", Payload().Substring(1) },
        { "no dot", Payload().Replace(".secret", "") },
        { "empty payload", ConnectToken.Prefix + ".secret" },
        { "empty secret", Payload().Replace(".secret", ".") },
        { "not base64", ConnectToken.Prefix + "a$b.secret" },
        { "not json", ConnectToken.Prefix + Encode("nope") + ".secret" },
        { "not an object", ConnectToken.Prefix + Encode("[1]") + ".secret" },
        { "other version", Payload(v: "2") },
        { "unknown kind", Payload(kind: "\"Device\"") },
        { "blank server", Payload(server: "\" \"") },
        { "too long", Payload() + new string('x', ConnectToken.MaxLength) },
    };

    [Theory]
    [MemberData(nameof(Rejected))]
    public void TryParse_rejects_malformed_tokens(string reason, string? token)
    {
        // This guard makes each row's failure come from its single change, since the unmodified
        // payload must parse.
        Assert.True(ConnectToken.TryParse(Payload(), out _));
        Assert.False(ConnectToken.TryParse(token, out var parts), reason);
        Assert.Null(parts);
    }
}
