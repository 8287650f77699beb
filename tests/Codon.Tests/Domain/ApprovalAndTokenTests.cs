/*
 * Domain rules for JobApproval and for device and worker access tokens. A JobApproval starts
 * pending and settles once, by decision or expiry, after which a further decision throws; Create
 * trims its text and enforces length limits. The two token types must follow the same expiry and
 * revocation rules, so one dynamic loop checks both.
 */
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Tests.Domain;

public class JobApprovalTests
{
    /// <summary>
    /// The padded request id and description check that Create trims them.
    /// </summary>
    private static JobApproval Pending(string? detail = null) =>
        JobApproval.Create(new ProjectId("p1"), JobId.New(), " req-1 ", ApprovalKind.Host, " run_hook ", detail);

    public static TheoryData<Action<JobApproval>, ApprovalStatus, string?> Outcomes => new()
    {
        { a => { a.Decide(true, "op"); a.Expire(); }, ApprovalStatus.Approved, "op" },
        { a => a.Decide(false, "op"), ApprovalStatus.Rejected, "op" },
        { a => a.Expire(), ApprovalStatus.Expired, null },
    };

    [Theory]
    [MemberData(nameof(Outcomes))]
    public void A_pending_approval_leaves_pending_once(Action<JobApproval> settle, ApprovalStatus status, string? decidedBy)
    {
        var approval = Pending();
        settle(approval);
        Assert.Equal((status, decidedBy, true), (approval.Status, approval.DecidedBy, approval.DecidedAt.HasValue));
        Assert.Throws<DomainException>(() => approval.Decide(true, "late"));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("   ", null)]
    [InlineData("  url  ", "url")]
    public void Create_trims_its_text_and_stores_blank_detail_as_null(string? detail, string? stored)
    {
        var approval = Pending(detail);
        Assert.Equal(("req-1", "run_hook", stored), (approval.RequestId, approval.Description, approval.Detail));
    }

    /// <summary>
    /// Each row breaks one field: an empty or 201-character request id, an empty or 2001-character
    /// description, or an 8001-character detail.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 0)]
    [InlineData(201, 1, 0)]
    [InlineData(1, 0, 0)]
    [InlineData(1, 2001, 0)]
    [InlineData(1, 1, 8001)]
    public void Create_rejects_blank_or_overlong_fields(int requestIdLength, int descriptionLength, int detailLength) =>
        Assert.Throws<DomainException>(() => JobApproval.Create(new ProjectId("p1"), JobId.New(),
            new string('r', requestIdLength), ApprovalKind.Mcp, new string('d', descriptionLength), new string('x', detailLength)));
}

public class AccessTokenTests
{
    /// <summary>
    /// A fixed clock makes the expiry comparisons exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Expiry is exclusive: a token expiring exactly at Now is inactive, one expiring a second
    /// later is active, and one with no expiry stays active until revoked.
    /// </summary>
    [Theory]
    [InlineData(null, false, true)]
    [InlineData(1, false, true)]
    [InlineData(0, false, false)]
    [InlineData(null, true, false)]
    public void Device_and_worker_tokens_are_active_until_expiry_exclusive_or_revocation(int? expiresInSeconds, bool revoke, bool active)
    {
        DateTimeOffset? expiresAt = expiresInSeconds is { } s ? Now.AddSeconds(s) : null;
        // dynamic lets one loop call the same members on two unrelated types.
        foreach (dynamic token in new object[]
                 {
                     DeviceToken.Create("laptop", "hash", "user-1", expiresAt),
                     WorkerToken.Create("pool", "hash", "user-1", expiresAt),
                 })
        {
            if (revoke) token.Revoke();
            Assert.Equal(active, (bool)token.IsActive(Now));
            if (!revoke) continue;
            DateTimeOffset? first = token.RevokedAt;
            // The pause would make a second timestamp differ if Revoke overwrote it, so equality
            // shows the first revocation time is kept.
            Thread.Sleep(2);
            token.Revoke();
            Assert.Equal(first, (DateTimeOffset?)token.RevokedAt);
        }
    }
}
