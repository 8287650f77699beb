using Microsoft.Extensions.Options;
using Tomlyn;
using Tomlyn.Model;

namespace Codon.Worker;
/// <summary>
/// One entry of the worker's tracked-image file: a sandbox image that some job
/// built or used, with when that happened.
/// </summary>
/// <param name="Tag">
/// The sandbox image reference exactly as the native runtime reported it.
/// </param>
/// <param name="LastUsedUtc">
/// When a job last built or used the image; the disk reclaimer's grace
/// countdown reads this.
/// </param>
public sealed record TrackedImage(string Tag, DateTimeOffset LastUsedUtc);
