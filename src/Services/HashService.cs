using System.IO;
using System.Security.Cryptography;

namespace SysSignInspectorPro.Services;

public sealed class HashService
{
    /// <summary>
    /// Upper-case hex SHA-256, as SuspiciousProcessDialog shows it; callers compare ignoring case.
    /// Null when the path is empty or the file is missing or unreadable; cancellation is not
    /// swallowed, so a cancelled scan stops instead of recording empty hashes.
    /// </summary>
    public async Task<string?> ComputeSha256Async(string? path, CancellationToken token = default)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            // Sharing ReadWrite and Delete lets a running image or a file another program holds
            // open still be read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // Several callers block on the result, one on the UI thread: no continuation may need
            // the caller's context.
            var hash = await SHA256.HashDataAsync(fs, token).ConfigureAwait(false);
            return Convert.ToHexString(hash);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
