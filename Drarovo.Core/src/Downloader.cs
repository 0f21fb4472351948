/*
 * Downloads one asset into a resumable ".download" file, kept beside a checkpoint file that
 * records how many bytes are known to be on disk. Get first reuses a cached copy. Otherwise
 * RecoverCheckpoint trims the partial file back to the checkpoint, a Range request continues from
 * that point, Write streams the body while saving the checkpoint from time to time, and Finish
 * checks SHA-256 and moves the file to its final name in the cache. The guard callback runs
 * before writing starts and again at regular points while data arrives.
 */
using System.Diagnostics;
using System.Globalization;

namespace Drarovo.Core;

public sealed class Downloader(HttpClient http, Action guard)
{
    private readonly HttpClient http = http;
    private readonly Action guard = guard;
    /// <summary>
    /// Sizes in bytes: a 1 MiB buffer, a checkpoint every 32 MiB, and a guard call at least every 8
    /// MiB (or every GuardCheckPeriod).
    /// </summary>
    private const int BufferSize = 1 << 20, CheckpointInterval = 32 << 20, GuardCheckInterval = 8 << 20;
    private static readonly TimeSpan GuardCheckPeriod = TimeSpan.FromMilliseconds(500);

    public async Task<string> Get(Asset asset, string cache, string bundle, IProgress<Transfer>? progress, CancellationToken ct)
    {
        // A copy that asset.Find accepts in the cache is returned at once, with no network
        // request.
        if (await asset.Find(cache) is { } existing) return existing;
        var final = SafePath.Inside(cache, asset.Name);
        // A file at the final path that Find rejected is removed, along with its checkpoint, so it
        // cannot be mistaken for a finished download.
        if (File.Exists(final)) { TryDelete(final); TryDelete(final + ".checkpoint"); }
        var part = SafePath.Inside(bundle, asset.Name + ".download");
        long offset = await RecoverCheckpoint(part, final + ".checkpoint", asset.Size, ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, asset.Url);
        // If the recovered bytes already pass Integrity.Matches against the asset hash, the
        // download finishes without sending the request.
        if (offset > 0 && await Integrity.Matches(part, offset, asset.Sha256, ct))
            return await Finish(part, final, asset, progress, ct);
        if (offset > 0) request.Headers.Range = new(offset, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (asset.Size == 0 && response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidDataException($"Recurso ausente: {asset.Name}");
        if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent
            && !Integrity.ValidContentRange(response.Content.Headers.ContentRange, offset, asset.Size))
            throw new InvalidDataException("Rango de descarga no válido.");
        // A success other than 206 means the server ignored the Range header, and a 416 that the
        // partial no longer fits, so the download restarts from byte zero and the stale partial
        // file is deleted. Any other error status throws first and keeps the partial for later.
        if (offset > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent) { if (response.StatusCode != System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) response.EnsureSuccessStatusCode(); offset = 0; TryDelete(part); }
        if (offset == 0) await StoreCheckpoint(final + ".checkpoint", 0, ct);
        // The advertised length must equal the bytes still missing. For example, with Size 100 and
        // offset 40, Content-Length must be 60.
        if (response.Content.Headers.ContentLength is { } advertised && advertised != asset.Size - offset)
            throw new InvalidDataException("Tamaño de respuesta incoherente.");
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await Write(input, part, final + ".checkpoint", asset, offset, progress, ct);
        return await Finish(part, final, asset, progress, ct);
    }

    private async Task Write(Stream input, string part, string checkpoint, Asset a, long offset, IProgress<Transfer>? progress, CancellationToken ct)
    {
        guard();
        SafePath.NoLinks(part);
        if (offset == 0) await StoreCheckpoint(checkpoint, 0, ct);
        await using var output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append,
            FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The file on disk must still match the resume point. A different length means something
        // changed it after recovery.
        if (offset > 0 && output.Length != offset) throw new IOException("La descarga parcial cambió.");
        output.Position = offset;
        byte[] buffer = new byte[BufferSize];
        long count = offset, durableCount = offset, guardedCount = offset;
        var elapsed = Stopwatch.StartNew(); var report = Stopwatch.StartNew(); var guardPeriod = Stopwatch.StartNew();
        using var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Acts as an idle timeout: each read must complete within 30 seconds, and the timer
            // restarts after every read that returns data.
            source.CancelAfter(TimeSpan.FromSeconds(30));
            while (true)
            {
                int read = await input.ReadAsync(buffer, source.Token);
                if (read == 0) break;
                source.CancelAfter(TimeSpan.FromSeconds(30));
                if (count - guardedCount >= GuardCheckInterval || guardPeriod.Elapsed >= GuardCheckPeriod)
                {
                    guard();
                    guardedCount = count;
                    guardPeriod.Restart();
                }
                // Rejects a body larger than the signed size before any of the extra bytes are
                // written.
                if (count + read > a.Size) throw new InvalidDataException("El servidor envió más datos de los autorizados.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                count += read;
                // The checkpoint is saved every 32 MiB and again at the exact final size. Between
                // saves, a crash loses at most about 32 MiB.
                if (count - durableCount >= CheckpointInterval || count == a.Size)
                {
                    await PersistCheckpoint(output, checkpoint, count, ct);
                    durableCount = count;
                }
                if (report.ElapsedMilliseconds >= 100 || count == a.Size)
                {
                    // The rate counts only bytes received in this session. The Math.Max floor
                    // prevents a division by zero just after the start.
                    progress?.Report(new(a.Name, count, a.Size, (count - offset) / Math.Max(.001, elapsed.Elapsed.TotalSeconds), "Descargando"));
                    report.Restart();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Truncating to count keeps the file length equal to the checkpoint.
            // CancellationToken.None ensures the save still runs even though the caller has
            // cancelled.
            output.SetLength(count);
            await PersistCheckpoint(output, checkpoint, count, CancellationToken.None);
            throw;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && (ex is IOException or OperationCanceledException))
        {
            output.SetLength(count);
            await PersistCheckpoint(output, checkpoint, count, CancellationToken.None);
            throw;
        }
        catch (InvalidOperationException)
        {
            output.SetLength(count);
            await PersistCheckpoint(output, checkpoint, count, CancellationToken.None);
            throw;
        }
        await PersistCheckpoint(output, checkpoint, count, ct);
        // The stream ended before Size bytes arrived. The partial file and its checkpoint stay, so
        // the next Get resumes from count.
        if (count != a.Size) throw new IOException("Descarga interrumpida. Se conservará para reanudar.");
    }

    private static async Task<long> RecoverCheckpoint(string part, string checkpoint, long maxSize, CancellationToken ct)
    {
        // With no checkpoint, the current file length is trusted and recorded. A checkpoint must
        // be plain digits (no sign or spaces) and no greater than the file or the maximum size.
        SafePath.NoLinks(part); SafePath.NoLinks(checkpoint);
        long length = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (length > maxSize) throw new InvalidDataException("El parcial excede el tamaño firmado.");
        if (!File.Exists(checkpoint)) { await StoreCheckpoint(checkpoint, length, ct); return length; }
        if (!long.TryParse(await File.ReadAllTextAsync(checkpoint, ct), NumberStyles.None,
                CultureInfo.InvariantCulture, out long durable) || durable < 0 || durable > length || durable > maxSize)
            throw new InvalidDataException("Checkpoint de descarga no válido; se conserva el parcial para diagnóstico.");
        // Bytes past the checkpoint may never have been flushed, so they are cut off. For example,
        // a 50 MiB file with a 32 MiB checkpoint is trimmed to 32 MiB and resumed from there.
        if (length != durable)
        {
            await using var output = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.None,
                BufferSize, FileOptions.Asynchronous);
            output.SetLength(durable);
            await output.FlushAsync(ct); output.Flush(true);
        }
        return durable;
    }

    private static async Task PersistCheckpoint(FileStream output, string checkpoint, long count, CancellationToken ct)
    {
        // Data is flushed through to the disk before the checkpoint claims it, so the checkpoint
        // never counts bytes that are not stored.
        await output.FlushAsync(ct); output.Flush(true);
        await StoreCheckpoint(checkpoint, count, ct);
    }

    private static async Task StoreCheckpoint(string checkpoint, long count, CancellationToken ct)
    {
        SafePath.NoLinks(checkpoint);
        // The value is written to a temporary file, flushed, and then moved over the checkpoint,
        // so the checkpoint is never rewritten in place.
        string temp = checkpoint + ".tmp";
        SafePath.NoLinks(temp);
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(count.ToString(CultureInfo.InvariantCulture));
        await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None,
            128, FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await output.WriteAsync(bytes, ct);
            await output.FlushAsync(ct); output.Flush(true);
        }
        File.Move(temp, checkpoint, true);
    }

    /// <summary>
    /// Errors from locked or protected files are ignored, so a leftover file does not stop the
    /// download.
    /// </summary>
    private static void TryDelete(string file) { try { if (File.Exists(file)) File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    private static async Task<string> Finish(string part, string final, Asset a, IProgress<Transfer>? progress, CancellationToken ct)
    {
        var checkpoint = final + ".checkpoint";
        // Before this report, the byte counters are set to the full size and the rate to zero,
        // because only the hash check remains.
        progress?.Report(new(a.Name, a.Size, a.Size, 0, "Verificando SHA-256"));
        // Wrong bytes are not kept: resuming them would only fail the same check again, so the
        // partial and its checkpoint go and Reparar downloads the file anew.
        if (!await Integrity.Matches(part, a.Size, a.Sha256, ct))
        {
            TryDelete(part); TryDelete(checkpoint);
            throw new InvalidDataException("SHA-256 incorrecto. El archivo no se instalará; Reparar permite descargarlo de nuevo.");
        }
        File.Move(part, final, true);
        TryDelete(checkpoint);
        progress?.Report(new(a.Name, a.Size, a.Size, 0, "Verificado"));
        return final;
    }
}
