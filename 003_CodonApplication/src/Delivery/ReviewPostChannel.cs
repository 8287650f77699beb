namespace Codon.Application.Delivery;

/// <summary>
/// The surface a review entry was posted from: the review panel makes it a human entry, the
/// assistant's tool an assistant entry.
/// </summary>
public enum ReviewPostChannel
{
    Review,
    Assistant,
}
