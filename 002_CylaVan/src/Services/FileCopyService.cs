namespace CylaVan.Services;

/// <summary>
/// Copies one file in chunks, reporting progress and honouring cancellation. A copy that fails or is
/// cancelled leaves no partial file behind (PartialCopyCleanup).
/// </summary>
public class FileCopyService
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="dest"/>, creating its folder and
    /// replacing a file already there, and keeps the source's last-write time. Progress goes from
    /// 0 to 1.
    /// </summary>
    public async Task CopyWithProgressAsync(string source, string dest, IProgress<double>? progress, CancellationToken ct)
    {
        var folder = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        bool existedBefore = File.Exists(dest);
        try
        {
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true))
            await using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                long total = input.Length, done = 0;
                var buffer = new byte[BufferSize];
                int read;
                progress?.Report(0);
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    progress?.Report(total == 0 ? 1 : (double)done / total);
                }
                if (total == 0) progress?.Report(1);
            }
            File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(source));
        }
        catch
        {
            PartialCopyCleanup.Discard(dest, existedBefore);
            throw;
        }
    }
}
