using System.Security.AccessControl;

namespace Codon.Cli;

/// <summary>
/// Locks down the worker's own secrets on disk. ADR-035 persists the worker token in
/// <c>~/.codon/config.json</c>, so the directory and the file are pinned to the current
/// user as they are written.
///
/// On Windows that is an NTFS ACL rewrite — the closest analogue to POSIX <c>0700</c>.
/// Elsewhere the file modes are tightened so neither is readable beyond the owner.
/// </summary>
internal static class FileSecurity
{
    // 0600 for the JSON files, 0700 for the directory that holds them.
    private const UnixFileMode UnixFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// Adds owner execute to 0600 to give 0700. A directory needs the execute bit to be traversed.
    /// </summary>
    private const UnixFileMode UnixDirectory = UnixFile | UnixFileMode.UserExecute;

    /// <summary>
    /// Creates <paramref name="path"/> if needed, then locks it — POSIX <c>chmod 0700</c>, or
    /// an NTFS ACL rewrite on Windows. Safe to call repeatedly in both cases: re-asserting
    /// the mode or ACL on a directory that already exists is a no-op past reset.
    /// </summary>
    public static void CreateSecureDirectory(string path)
    {
        // Neither Windows nor browser targets take a Unix mode at creation. Windows is locked by
        // the ACL rewrite in Restrict instead.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsBrowser())
        {
            Directory.CreateDirectory(path);
        }
        else
        {
            // Create at 0700 rather than race with the umask. On POSIX the process
            // umask already narrows the mode passed to CreateDirectory, but folding
            // that decision into our own create call keeps the permission bits
            // auditable here and independent of the caller's environment — and the
            // Restrict() below stays a no-op belt-and-braces rather than the only
            // thing standing between the worker token and a wider umask.
            Directory.CreateDirectory(path, UnixDirectory);
        }
        // Runs even when the directory already existed, since a creation mode only affects a newly
        // created directory.
        Restrict(path, UnixDirectory, isDirectory: true);
    }

    /// <summary>
    /// Writes <paramref name="contents"/> to <paramref name="path"/> atomically (write a
    /// sibling temp file, then rename over the target), locking the file to the current user
    /// before the rename publishes it at the target — so a concurrent reader never observes
    /// the token mid-write and never observes it without the restrictive permissions. File
    /// shape (UTF-8, indentation, trailing newline) is the caller's; this class only owns the
    /// atomicity and the permissions.
    /// </summary>
    public static void WriteSecureFile(string path, string contents)
    {
        // The temp file lives in the same directory as the target so the final File.Move
        // is an atomic rename on the same filesystem.
        var directory = Path.GetDirectoryName(path)!;
        // A dot prefix plus a fresh GUID, e.g. ".config.json.<32 hex digits>.tmp". Each call gets
        // its own name in the target's directory.
        var temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails if the name is somehow taken, so we never write through
            // (or replace a pre-existing decoy at) an unintended path the way Create
            // would. FileShare.None keeps other processes out of the temp file itself.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                // The writer and stream are disposed before the Restrict and Move below, so the
                // contents are flushed and no handle stays open on the temp file.
                writer.Write(contents);
            }

            // Permissions go on the temp file first, so the target path never shows the token
            // under wider permissions.
            Restrict(temp, UnixFile, isDirectory: false);
            // Replaces any existing config in a single step.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name no longer exists. This only removes leftovers
            // from a failed write, restrict or move.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Sets the owner-only Unix mode on POSIX, or a single-user ACL on Windows; browser targets are
    /// skipped.
    /// </summary>
    private static void Restrict(string path, UnixFileMode unixMode, bool isDirectory)
    {
        if (OperatingSystem.IsWindows())
        {
            // Replace the explicit ACL with a single rule for the current user.
            var rights = isDirectory
                ? FileSystemRights.Modify | FileSystemRights.ChangePermissions | FileSystemRights.Synchronize
                : FileSystemRights.Read | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.Synchronize;
            var rule = new FileSystemAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().Name,
                rights,
                AccessControlType.Allow);

            if (isDirectory)
            {
                // The new security object holds only the current-user rule, and applying it
                // replaces the path's explicit entries.
                var dirInfo = new DirectoryInfo(path);
                var dirSecurity = new DirectorySecurity();
                dirSecurity.AddAccessRule(rule);
                dirInfo.SetAccessControl(dirSecurity);
            }
            else
            {
                var fileInfo = new FileInfo(path);
                var fileSecurity = new System.Security.AccessControl.FileSecurity();
                fileSecurity.AddAccessRule(rule);
                fileInfo.SetAccessControl(fileSecurity);
            }
            return;
        }

        // chmod 0700 / 0600 — owner read/write (and traverse, for the directory).
        // Browser targets expose no POSIX mode to set; skip rather than throw
        // PlatformNotSupportedException.
        if (OperatingSystem.IsBrowser())
            return;

        // Applied to an existing path, so it also narrows a directory or file created earlier
        // under a wider mode.
        File.SetUnixFileMode(path, unixMode);
    }
}
