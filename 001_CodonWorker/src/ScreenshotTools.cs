/*
 * Gives an agent tools to capture the container's virtual desktop or a headless-browser page, save
 * captures into the repository, and view image files already there. The public tool methods first
 * pick a target with Resolve, then CaptureAsync runs a shell script through the execution backend
 * that writes a PNG to a unique container path, copies it out and deletes it. For the model, Image
 * fits the bytes to the configured base64 limit and attaches them; SafePath confines every
 * repository path to the workspace. ToFunctions exposes the three public methods as named AI
 * functions.
 */
using System.Buffers;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using GitHub.Copilot;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// Screenshots of the agent's own display: the container's virtual X display for a GUI application, or a headless Chromium for a
/// web page.
/// </summary>
public sealed class ScreenshotTools(IExecutionBackend backend, string workspace, bool desktop, bool browser, WorkerOptions options, JobReporter reporter)
{
    /// <summary>
    /// Applies only to view_image: 10 × 1024 × 1024 = 10,485,760 bytes, checked against the file
    /// length before anything is read.
    /// </summary>
    private const long MaxImageBytes = 10 * 1024 * 1024L;

    /// <summary>
    /// Written with forward slashes; SaveScreenshotAsync normalises backslashes in the caller's
    /// path before testing for this prefix, and the same constant is combined into the .gitignore
    /// location.
    /// </summary>
    private const string ScratchDirectory = ".codon/screenshots";

    /// <summary>
    /// Interpolated into both the tool description and the browser script (as 12000 ms) so they
    /// agree. The script polls a hash of the body markup every 200 ms and stops early only once at
    /// least 3 s have passed, the markup has been unchanged for 1.5 s, no request or response for
    /// 0.5 s, and five such quiet polls in a row.
    /// </summary>
    private const int SettleCapSeconds = 12;

    /// <summary>
    /// The browser wins whenever it is enabled, even if the desktop is too; otherwise this is
    /// "screen" even when the desktop is off, and Resolve deals with that case.
    /// </summary>
    private string DefaultTarget => browser ? "browser" : "screen";

    /// <summary>
    /// Success returns an image result the model can see; every failure returns a text-only note
    /// instead of throwing.
    /// </summary>
    public async Task<ToolResultObject> CaptureScreenshotAsync([Description("Where to capture: 'screen' for the virtual desktop, 'browser' for a web page. Defaults to the browser when both are available.")] string? target = null, [Description("The URL to open and capture; required for the browser target.")] string? url = null, CancellationToken cancellationToken = default)
    {
        var resolved = Resolve(target);
        if (resolved is null)
        {
            return Note("No screen or browser environment is enabled for this project.");
        }
        // The tuple has Bytes null exactly when Error is set, which is why the null-forgiving
        // operator is used on error.
        var (bytes, error, warning) = await CaptureAsync(resolved, url, cancellationToken);
        if (bytes is null)
        {
            return Note(error!);
        }
        // Capitalize turns the resolved target into "Browser" or "Screen" at the start of the
        // sentence.
        var text = warning is null
            ? $"{Capitalize(resolved)} screenshot captured."
            : $"{Capitalize(resolved)} screenshot captured. {warning}";
        return Image(text, bytes, "screenshot", "image/png", "save a full-res copy with save_screenshot");
    }

    /// <summary>
    /// Returns plain text because the image is never sent to the model, only written to disk.
    /// </summary>
    public async Task<string> SaveScreenshotAsync([Description("Where to capture: 'screen' for the virtual desktop, 'browser' for a web page. Defaults to the browser when both are available.")] string? target = null, [Description("The URL to open and capture; required for the browser target.")] string? url = null, [Description("An optional repository-relative path to save to; defaults to the gitignored .codon/screenshots directory.")] string? path = null, CancellationToken cancellationToken = default)
    {
        var resolved = Resolve(target);
        if (resolved is null)
        {
            return "No screen or browser environment is enabled for this project.";
        }
        var (bytes, error, warning) = await CaptureAsync(resolved, url, cancellationToken);
        if (bytes is null)
        {
            return error!;
        }
        // The default name is a UTC timestamp down to milliseconds, so two saves in the same
        // second still get distinct file names.
        var relative = string.IsNullOrWhiteSpace(path)
            ? $"{ScratchDirectory}/{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.png"
            : path;
        // Rejects ".." climbs and rooted paths that resolve outside the workspace.
        var full = SafePath(relative);
        if (full is null)
        {
            return "The path must stay inside the repository.";
        }
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Only paths under the scratch directory get the ignore file; a caller-chosen path such as
        // docs/shot.png is left for git to see.
        if (relative.Replace('\\', '/').StartsWith(ScratchDirectory + "/", StringComparison.Ordinal))
        {
            // Must follow CreateDirectory, because the ignore file is written inside the scratch
            // directory.
            await EnsureScratchIgnoredAsync(cancellationToken);
        }
        // Overwrites any existing file at the same path.
        await File.WriteAllBytesAsync(full, bytes, cancellationToken);
        var text = $"Saved the {resolved} screenshot to {relative} ({bytes.Length} bytes). Do not commit screenshots unless a work item, README or documentation requires it.";
        return warning is null ? text : $"{text} {warning}";
    }

    public async Task<ToolResultObject> ViewImageAsync([Description("The repository-relative path of the image file to view.")] string path, CancellationToken cancellationToken)
    {
        var full = SafePath(path);
        if (full is null || !File.Exists(full))
        {
            return Note($"There is no file at {path} inside the repository.");
        }
        // The lookup is case-insensitive, so ".PNG" and ".Jpeg" are accepted as well.
        if (!MimeTypes.TryGetValue(Path.GetExtension(full), out var mime))
        {
            return Note($"{path} is not a supported image; use png, jpg, gif or webp.");
        }
        var info = new FileInfo(full);
        if (info.Length > MaxImageBytes)
        {
            return Note($"{path} is {info.Length} bytes, over the {MaxImageBytes} byte limit.");
        }
        var bytes = await File.ReadAllBytesAsync(full, cancellationToken);
        // The repository path doubles as the image description and as the place the
        // full-resolution copy stays if Image downscales.
        return Image($"Image {path}.", bytes, path, mime, $"the full-res image remains at {path}");
    }

    /// <summary>
    /// The two methods returning ToolResultObject go through CopilotTool.DefineTool so their binary
    /// image reaches the model, while save_screenshot, which returns a string, is made directly
    /// with AIFunctionFactory.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions() =>
    [
        CopilotTool.DefineTool(CaptureScreenshotAsync, new CopilotToolOptions(), new AIFunctionFactoryOptions
        {
            Name = "capture_screenshot",
            Description = $"Capture a screenshot and look at it. Use 'screen' for a native GUI app on the virtual desktop, " +
                $"or 'browser' with a url for a web page. The browser capture waits up to {SettleCapSeconds} s after load for the page to settle; " +
                "if it has not settled, or if the image comes out blank, the result says so explicitly (with page diagnostics) instead of presenting a blank image as the page.",
        }),
        AIFunctionFactory.Create(SaveScreenshotAsync, new AIFunctionFactoryOptions
        {
            Name = "save_screenshot",
            Description = "Capture a screenshot and save it to a file in the repository's scratch area without sending it to you.",
        }),
        CopilotTool.DefineTool(ViewImageAsync, new CopilotToolOptions(), new AIFunctionFactoryOptions
        {
            Name = "view_image",
            Description = "Look at an image file (png, jpg, gif or webp) that exists in the repository.",
        }),
    ];

    /// <summary>The capture, either the image or a reason it could not be produced (and, for a browser capture that produced an image, how far it had settled).</summary>
    private async Task<(byte[]? Bytes, string? Error, string? Warning)> CaptureAsync(string target, string? url, CancellationToken cancellationToken)
    {
        // Eight hex characters of a fresh GUID keep concurrent captures from writing to the same
        // temporary file.
        var tag = Guid.NewGuid().ToString("n")[..8];
        var containerPath = $"/tmp/codon-shot-{tag}.png";
        string script;
        string[] arguments;
        string label;
        // Validation runs before any command executes; the whitespace check here is what makes the
        // later url! assertions hold.
        if (target == "browser" && string.IsNullOrWhiteSpace(url))
        {
            return (null, "Provide the url to open for the browser target.", null);
        }
        if (target == "browser" && !IsHttpUrl(url!))
        {
            return (null, "The url must be an http or https address.", null);
        }
        if (target == "browser")
        {
            script = BrowserScript;
            // The URL travels base64-encoded as $2 and is decoded inside the script, so quotes or
            // shell metacharacters in it never reach the shell unquoted.
            arguments = [containerPath, Base64(url!)];
            label = $"Capturing {url}";
        }
        else
        {
            // Tries scrot first and falls back to ImageMagick's import of the root window; both
            // write to the path passed as $1.
            script = "scrot -o \"$1\" || import -window root \"$1\"";
            arguments = [containerPath];
            label = "Capturing the desktop";
        }
        // "_" fills $0 so the real arguments land in $1 and $2. The command's exit status is not
        // inspected; success is judged solely by whether a non-empty file can be copied out
        // afterwards.
        var result = await reporter.WhileWorkingAsync(label, token => backend.ExecAsync("sh", ["-c", script, "_", .. arguments], token, options.CommandTimeout), cancellationToken);
        var bytes = await backend.CopyOutAsync(containerPath, cancellationToken);
        // Runs whether or not the copy produced bytes, so no temporary PNG is left in the
        // container.
        await backend.ExecAsync("rm", ["-f", containerPath], cancellationToken, options.CommandTimeout);
        if (bytes is not null && bytes.Length > 0)
        {
            // The gallery-fitted copy goes only to the job reporter; the caller receives the
            // untouched original, which Image fits separately for the model.
            var (fitted, source) = ImageFit.ToGalleryLimit(bytes, "image/png");
            await reporter.ScreenshotAsync(target, source, fitted, cancellationToken);
            // Only browser captures print a JSON report, so only they can carry a warning.
            var warning = target == "browser" ? BrowserNote(result.Output) : null;
            return (bytes, null, warning);
        }
        // On failure the last 600 characters of the command's text are appended to the
        // explanation, or nothing when that text is blank.
        var detail = Tail(result.Text, 600);
        var prefix = target == "browser"
            ? $"The page could not be captured. Make sure the URL is reachable {backend.EnvironmentPhrase}."
            : "The desktop could not be captured. Make sure a GUI application is running on the virtual display.";
        return (null, detail.Length == 0 ? prefix : $"{prefix}\n{detail}", null);
    }

    /// <summary>The target to use, or null when neither environment is enabled. An explicit name that is not enabled falls back to the available one rather than failing.</summary>
    private string? Resolve(string? target)
    {
        // Unknown names fall back to the default. For example, with only the desktop enabled, a
        // request for "browser" skips both exact matches and the flags differ, so "screen" is
        // returned.
        var requested = string.IsNullOrWhiteSpace(target) ? DefaultTarget : target.Trim().ToLowerInvariant();
        if (requested is not ("screen" or "browser"))
        {
            requested = DefaultTarget;
        }
        if (requested == "screen" && desktop)
        {
            return "screen";
        }
        if (requested == "browser" && browser)
        {
            return "browser";
        }
        if (desktop != browser)
        {
            return desktop ? "screen" : "browser";
        }
        // Reached only when neither environment is enabled, which yields null.
        return desktop ? DefaultTarget : null;
    }

    /// <summary>The full path for a relative one, or null when it would leave the repository.</summary>
    private string? SafePath(string relative)
    {
        // Appending the separator before the prefix test stops a sibling such as /w/repo2/x from
        // passing for a workspace of /w/repo.
        var root = Path.GetFullPath(workspace);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? full
            : null;
    }

    /// <summary>Keeps the scratch directory out of version control, which will also stop the agent from committing a screenshot by accident.</summary>
    private async Task EnsureScratchIgnoredAsync(CancellationToken cancellationToken)
    {
        var ignore = Path.Combine(workspace, ScratchDirectory, ".gitignore");
        if (!File.Exists(ignore))
        {
            // The "*" pattern ignores everything in the directory, the .gitignore itself included;
            // an existing file is left as it is.
            await File.WriteAllTextAsync(ignore, "*\n", cancellationToken);
        }
    }

    private static ToolResultObject Note(string text) => new() { TextResultForLlm = text };

    /// <summary>An image result the agent can see, fitted to the model's limits, with a note when it had to be downscaled.</summary>
    private ToolResultObject Image(string text, byte[] bytes, string description, string mime, string fullResHint)
    {
        // The fitted result is measured again after base64 encoding, since fitting may still leave
        // it over the limit.
        var (fitted, fittedMime) = ImageFit.ToModelLimit(bytes, mime, options.MaxScreenshotBase64Length);
        var data = Convert.ToBase64String(fitted);
        if (data.Length > options.MaxScreenshotBase64Length)
        {
            return Note(text + " The image could not be reduced small enough to display; " + fullResHint + ".");
        }
        var downscaled = DownscaleNote(bytes, fitted, fullResHint);
        var outcome = downscaled is null ? text : $"{text} {downscaled}";
        return new ToolResultObject
        {
            TextResultForLlm = outcome,
            BinaryResultsForLlm =
            [
                new ToolBinaryResult { Type = ToolBinaryResultType.Image, MimeType = fittedMime, Data = data, Description = description },
            ],
        };
    }

    /// <summary>
    /// The same array instance back from fitting means nothing changed, so no note is produced.
    /// </summary>
    internal static string? DownscaleNote(byte[] original, byte[] fitted, string fullResHint)
    {
        if (original == fitted)
        {
            return null;
        }
        var (oldWidth, oldHeight) = ImageFit.Size(original);
        var (newWidth, newHeight) = ImageFit.Size(fitted);
        // A browser capture is 1280×720 at device scale 2, so 2560×1440; fitted to, say, 1280×720
        // it yields "Downscaled to 1280×720 … (original 2560×1440)". A zero width from either Size
        // call suppresses the note.
        if (oldWidth != 0 && newWidth != 0 && (oldWidth != newWidth || oldHeight != newHeight))
        {
            return $"Downscaled to {newWidth}×{newHeight} for viewing (original {oldWidth}×{oldHeight}); {fullResHint}.";
        }
        return null;
    }

    /// <summary>The description of how the capture went, or null when the page rendered and sat still.</summary>
    internal static string? BrowserNote(string output)
    {
        // Lines are trimmed and the last one starting with '{' is taken, so earlier log output
        // from the page or Node does not matter; malformed JSON yields no note.
        var line = output.Split('\n').Select(part => part.Trim()).LastOrDefault(part => part.StartsWith('{'));
        return line is not null && TryDeserialize(line) is { } report ? BuildReportNote(report) : null;
    }

    private static BrowserCaptureReport? TryDeserialize(string json)
    {
        try
        {
            // Web defaults match property names case-insensitively, so the script's camelCase keys
            // bind to the record's properties.
            return JsonSerializer.Deserialize<BrowserCaptureReport>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? BuildReportNote(BrowserCaptureReport report)
    {
        var problems = new List<string>();
        if (!report.Settled)
        {
            // Waited is in milliseconds, so a run that hit the cap at 12000 reads "12.0 s".
            problems.Add("The page had not settled: its rendering was still changing " + (report.Waited / 1000.0).ToString("0.0") + " s after load, so the image may be incomplete.");
        }
        // The script samples every 64th pixel across and every 32nd row down and reports up to
        // three colours when it saw two or fewer; error lists, each capped at five entries by the
        // script, are added only in this blank case.
        if (report.Blank is { } colours)
        {
            problems.Add($"The captured image is blank or nearly blank ({colours}); the page likely did not render.");
            (string Label, string[]? Items)[] groups =
            [
                ("Page errors", report.PageErrors),
                ("Console errors", report.ConsoleErrors),
                ("Failed requests", report.FailedRequests),
                ("HTTP error responses", report.FailedResponses),
            ];
            foreach (var (label, items) in groups)
            {
                if (items is { Length: > 0 })
                {
                    problems.Add($"{label}: " + string.Join("; ", items));
                }
            }
        }
        // Null when the page settled and the image was not blank, so a clean capture carries no
        // warning text.
        return problems.Count > 0 ? string.Join(" ", problems) : null;
    }

    /// <summary>What the capture reports about the page, emitted by the script as its final output line.</summary>
    private sealed record BrowserCaptureReport(
        bool Settled,
        long Waited,
        string? Blank,
        string[]? ConsoleErrors,
        string[]? PageErrors,
        string[]? FailedRequests,
        string[]? FailedResponses);

    /// <summary>
    /// A Playwright capture of a web page: it opens the page, waits up to the settle cap for its rendering and network activity to go
    /// quiet, takes the screenshot, samples it for a blank image, and prints a JSON report with the page's errors as its last line.
    /// </summary>
    private static readonly string BrowserScript =
        "u=$(printf %s \"$2\" | base64 -d); export NODE_PATH=\"$(npm root -g)\"; SHOT_URL=\"$u\" SHOT_OUT=\"$1\" node -e '" +
        "const{chromium}=require(\"playwright\");const fs=require(\"fs\");(async()=>{" +
        "const b=await chromium.launch({args:[\"--no-sandbox\",\"--disable-setuid-sandbox\"]});" +
        "const p=await b.newPage({viewport:{width:1280,height:720},deviceScaleFactor:2});" +
        "const consoleErrors=[],pageErrors=[],failedRequests=[],failedResponses=[];" +
        "p.on(\"console\",m=>{if(m.type()===\"error\")consoleErrors.push(m.text().slice(0,300))});" +
        "p.on(\"pageerror\",e=>pageErrors.push(String(e.message||e).slice(0,300)));" +
        "p.on(\"requestfailed\",r=>failedRequests.push(r.url().slice(0,200)+\" (\"+(r.failure()&&r.failure().errorText)+\")\"));" +
        "p.on(\"response\",r=>{if(r.status()>=400)failedResponses.push(r.status()+\" \"+r.url().slice(0,200))});" +
        "let lastActivity=0;const track=()=>{lastActivity=Date.now()};p.on(\"request\",track);p.on(\"response\",track);" +
        "p.on(\"dialog\",d=>d.dismiss());" +
        "await p.goto(process.env.SHOT_URL,{waitUntil:\"load\",timeout:30000});" +
        $"const minWindow=3000,quietAfter=5,cap={SettleCapSeconds * 1000};" +
        "const started=Date.now();let settled=false,quiet=0,prev=null,lastChange=0;" +
        "while(Date.now()-started<cap){" +
        "const snap=await p.evaluate(()=>{const el=document.body;if(!el)return\"\";const s=el.innerHTML;let h=0;" +
        "for(let i=0;i<s.length;i++){h=(h*31+s.charCodeAt(i))|0;}return el.querySelectorAll(\"*\").length+\"|\"+h});" +
        "const now=Date.now();if(snap!==prev){prev=snap;lastChange=now;quiet=0;}" +
        "else if(now-started>=minWindow&&now-lastChange>=1500&&now-lastActivity>=500&&++quiet>=quietAfter){settled=true;break;}" +
        "await new Promise(r=>setTimeout(r,200));}" +
        "const waited=Date.now()-started;const png=await p.screenshot();let blank=null;" +
        "try{const probe=await p.evaluate(async src=>{const img=new Image();img.src=src;await img.decode();" +
        "const c=document.createElement(\"canvas\");c.width=img.naturalWidth;c.height=img.naturalHeight;" +
        "const ctx=c.getContext(\"2d\");ctx.drawImage(img,0,0);const d=ctx.getImageData(0,0,c.width,c.height).data;" +
        "const seen=new Set();for(let y=0;y<c.height;y+=32){for(let x=0;x<c.width;x+=64){const i=(y*c.width+x)*4;" +
        "seen.add(d[i]+\",\"+d[i+1]+\",\"+d[i+2]);}}" +
        "return{colors:seen.size,palette:[...seen].slice(0,3).map(s=>s.replace(/,/g,\" \")).join(\" | \")};}," +
        "\"data:image/png;base64,\"+png.toString(\"base64\"));blank=probe.colors<=2?probe.palette:null;}catch(e){}" +
        "fs.writeFileSync(process.env.SHOT_OUT,png);await b.close();const limit=a=>a.slice(0,5);" +
        "console.log(JSON.stringify({settled,waited,blank,consoleErrors:limit(consoleErrors),pageErrors:limit(pageErrors)," +
        "failedRequests:limit(failedRequests),failedResponses:limit(failedResponses)}));" +
        "})().catch(e=>{console.error(String(e&&e.message||e));process.exit(1);})'";

    /// <summary>
    /// Maps both .jpg and .jpeg to image/jpeg; any other extension makes view_image refuse the
    /// file.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
    };

    /// <summary>
    /// Shared across all deserialisations of the browser report.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// UTF-8 before base64, so non-ASCII characters in the URL survive the trip through the shell.
    /// </summary>
    private static string Base64(string value) => System.Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Keeps the end of the output, where error messages usually appear; whitespace-only input
    /// becomes empty, so no blank detail line is added.
    /// </summary>
    private static string Tail(string value, int max = 600) => string.IsNullOrWhiteSpace(value) ? string.Empty : (value.Length <= max ? value : value[^max..]).Trim();

    /// <summary>
    /// Requires an absolute URI, so relative paths and schemes such as file: or ftp: are refused
    /// before the browser runs.
    /// </summary>
    private static bool IsHttpUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>The value with its first character upper-cased.</summary>
    private static string Capitalize(string value) => string.Create(value.Length, value, static (span, source) =>
    {
        source.AsSpan().CopyTo(span);
        // Only the first character changes, using invariant casing so the result does not vary
        // with the culture.
        span[0] = char.ToUpperInvariant(span[0]);
    });
}
