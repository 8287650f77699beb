/*
 * Input records for creating device tokens and for verifying a presented token.
 */
using System.ComponentModel.DataAnnotations;
using Codon.Domain;

namespace Codon.Contracts.Delivery;

public sealed record CreateDeviceTokenRequest(string? Label, int? ExpiresInDays);
/// <summary>
/// Required makes DataAnnotations validation reject a request that lacks a token.
/// </summary>
public sealed record VerifyDeviceTokenRequest([Required] string Token);
