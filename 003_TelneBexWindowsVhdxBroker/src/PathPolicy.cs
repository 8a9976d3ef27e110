namespace TelneBex.WindowsVhdxBroker;

/// <summary>
/// The broker only touches fully qualified local paths (a drive letter and a root), never a
/// relative, UNC, device or alternate-data-stream path, and never through a reparse point.
/// </summary>
internal static class PathPolicy
{
    private const string WorkerPipeName = "TelneBex.VhdxBroker.v1";
    private const string VerifierPipeName = "TelneBex.Verifier.VhdxBroker.v1";
    private const string TestPipePrefix = "TelneBex.VhdxBroker.Test.";

    public static string StrictLocalPath(string path)
    {
        // "C:\..." only: this refuses relative paths, "\\server\share", "\\?\", "\\.\" and "\?\".
        // A ':' past the drive letter names an alternate data stream.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsAsciiLetter(path[0]) ||
            path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0 || path.Any(char.IsControl))
            throw Invalid();
        var full = Path.GetFullPath(path);
        // Normalization must not turn the path into anything but a path on the same drive.
        if (full.Length < 3 || char.ToUpperInvariant(full[0]) != char.ToUpperInvariant(path[0]) ||
            full[1] != ':' || full[2] != '\\' || full.IndexOf(':', 2) >= 0)
            throw Invalid();
        return full;
    }

    public static void RejectExistingReparseChain(string path)
    {
        // The path itself and every ancestor that exists must be a plain file or directory; a
        // junction, symbolic link or mount point anywhere would redirect what the path names.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new BrokerException("PATH_REPARSE_REJECTED", "A path or one of its ancestors is a reparse point.");
        }
    }

    public static void ValidateOwnedRoot(string root, string pipeName)
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var workerRoot = Path.Combine(programData, "TelneBex", "VhdxBroker");
        var verifierRoot = Path.Combine(programData, "TelneBex", "TrustedVerifier", "vhdx-broker");
        // Each fixed pipe serves its own fixed data root; a test pipe may use either of them.
        string[] allowed = pipeName switch
        {
            WorkerPipeName => [workerRoot],
            VerifierPipeName => [verifierRoot],
            _ when pipeName.StartsWith(TestPipePrefix, StringComparison.Ordinal) => [workerRoot, verifierRoot],
            _ => []
        };
        try
        {
            var full = StrictLocalPath(root);
            if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                !allowed.Contains(full, StringComparer.OrdinalIgnoreCase))
                throw new BrokerException("BROKER_CONFIG_INVALID", "The broker data root is invalid.");
            RejectExistingReparseChain(full);
        }
        catch (BrokerException)
        {
            throw new BrokerException("BROKER_CONFIG_INVALID", "The broker data root is invalid.");
        }
    }

    private static BrokerException Invalid() => new("PATH_INVALID", "Only fully qualified local paths are accepted.");
}
