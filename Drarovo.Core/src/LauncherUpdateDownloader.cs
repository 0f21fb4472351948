/*
 * Downloads the installer named by a signed manifest into a per-version cache directory and
 * returns its path only after its size and SHA-256 match and the signed envelope is stored beside
 * it. DownloadAsync holds an exclusive lock file under the update root for the whole run. If a
 * finished file already matches, it is reused. Otherwise bytes are appended to a .part file with
 * an HTTP Range request that starts at the byte count saved in a JSON checkpoint. WriteCheckpoint
 * and PersistEnvelope both write a .tmp file, flush it to disk, then move it over the target name.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Drarovo.Core;

/// <summary>
/// Downloads one exact signed installer into its version directory and returns only
/// after its size, SHA-256 and authenticated envelope were persisted.
/// </summary>
public sealed class LauncherUpdateDownloader
{
    private readonly HttpClient _http;
    private readonly string _updateRoot;
    /// <summary>
    /// Only passed through to manifest validation; its effect is decided there.
    /// </summary>
    private readonly bool _sandbox;
    /// <summary>
    /// A 1 MiB read buffer, also used as the FileStream buffer size of the .part file.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    /// <summary>
    /// Progress is committed durably every 32 MiB (33,554,432 bytes). The failure path also commits
    /// whatever was received.
    /// </summary>
    private const long CheckpointEvery = 32L * 1024 * 1024;
    /// <summary>
    /// Both reading and writing the checkpoint use these camelCase options, so property names
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public LauncherUpdateDownloader(HttpClient http, string updateRoot, bool sandbox = false)
    {
        _http = http;
        _updateRoot = updateRoot;
        _sandbox = sandbox;
    }

    /// <summary>
    /// Returns the full path of the verified installer. It throws on an invalid manifest, a bad
    /// HTTP status, an unexpected range or length, an overrun, a short transfer or a hash mismatch.
    /// The .part file and its checkpoint survive every one of these except the hash mismatch, so
    /// the next call resumes.
    /// </summary>
    public async Task<string> DownloadAsync(
        SignedLauncherUpdate signed,
        IProgress<UpdateTransfer>? progress = null,
        CancellationToken ct = default)
    {
        LauncherUpdateFeed.ValidateManifest(signed.Manifest, _sandbox);
        Directory.CreateDirectory(_updateRoot);
        SafePath.NoLinks(_updateRoot);
        // The directory name is the first 24 hex characters of SHA-256 over the UTF-8 version
        // string, so the version text itself never becomes a path segment. Recovery derives the
        // same name the same way.
        var versionDir = Path.Combine(
            _updateRoot,
            Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signed.Manifest.Version))).Substring(0, 24));
        Directory.CreateDirectory(versionDir);
        SafePath.NoLinks(versionDir);
        // The other names derive from the final one. For example, setup.exe gives setup.exe.part
        // and setup.exe.part.checkpoint.json.
        var file = Path.Combine(versionDir, signed.Manifest.Installer.FileName);
        var part = file + ".part";
        var checkpointPath = part + ".checkpoint.json";
        // There is one lock for the whole update root, so downloads of any two versions cannot
        // interleave.
        var lockPath = Path.Combine(_updateRoot, "download.lock");
        SafePath.NoLinks(file);
        SafePath.NoLinks(part);
        SafePath.NoLinks(checkpointPath);
        SafePath.NoLinks(lockPath);
        // FileShare.None makes a second opener fail with an IOException instead of waiting. The
        // lock is released when the method leaves.
        await using var operationLock = new FileStream(
            lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        // A completed installer that still matches size and hash is returned without any network
        // traffic; only the envelope is rewritten.
        if (await Integrity.Matches(file, signed.Manifest.Installer.Size, signed.Manifest.Installer.Sha256, ct))
        {
            await PersistEnvelope(versionDir, signed.Envelope, ct);
            return file;
        }

        UpdateCheckpoint? checkpoint = null;
        if (File.Exists(checkpointPath))
        {
            // Only JSON errors are swallowed, leaving checkpoint null; I/O errors propagate.
            try
            {
                var bytes = await File.ReadAllBytesAsync(checkpointPath, ct);
                checkpoint = JsonSerializer.Deserialize<UpdateCheckpoint>(bytes, JsonOptions);
            }
            catch (JsonException)
            {
            }
        }

        // A checkpoint is trusted only if it describes exactly this version, size and hash,
        // because otherwise the partial bytes could belong to another installer. Both files are
        // then removed, and a fresh zero checkpoint is saved before any download starts.
        if (checkpoint is null ||
            checkpoint.SchemaVersion != 1 ||
            checkpoint.Version != signed.Manifest.Version ||
            checkpoint.Size != signed.Manifest.Installer.Size ||
            checkpoint.Sha256 != signed.Manifest.Installer.Sha256)
        {
            if (File.Exists(part))
            {
                File.Delete(part);
            }
            if (File.Exists(checkpointPath))
            {
                File.Delete(checkpointPath);
            }
            checkpoint = new UpdateCheckpoint(
                1,
                signed.Manifest.Version,
                signed.Manifest.Installer.Size,
                signed.Manifest.Installer.Sha256,
                0);
            await WriteCheckpoint(checkpointPath, checkpoint, ct);
        }

        await using var output = new FileStream(
            part,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The checkpoint, not the file length, decides where to resume. A longer .part is
        // truncated back to the commit, since bytes after the last flush may not be on disk. A
        // shorter .part, an out-of-range value or a full commit (no range is left to request)
        // restarts from zero. Example: committed 64 MiB with a 70 MiB file truncates to 64 MiB
        // and requests bytes=67108864-.
        var start = checkpoint.CommittedBytes;
        if (start < 0 || start >= signed.Manifest.Installer.Size || output.Length < start)
        {
            output.SetLength(0);
            start = 0;
        }
        else if (output.Length != start)
        {
            output.SetLength(start);
        }
        var received = start;
        var lastCheckpoint = start;
        var speedClock = Stopwatch.StartNew();
        var speedStart = received;
        // A linked source lets the 30 s deadline be re-armed per read while still honouring the
        // caller's token.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(signed.Manifest.Installer.Url));
        if (received > 0)
        {
            request.Headers.Range = new RangeHeaderValue(received, null);
        }
        try
        {
            // This deadline covers connecting and receiving headers. ResponseHeadersRead lets the
            // body stream instead of being buffered.
            attemptCts.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                attemptCts.Token);
            // A 200 answer to a ranged request means the whole file is coming, so the partial is
            // discarded and the zero commit is saved before writing from offset 0.
            if (response.StatusCode == HttpStatusCode.OK && received > 0)
            {
                output.SetLength(0);
                output.Position = 0;
                lastCheckpoint = start = received = speedStart = 0;
                await WriteCheckpoint(checkpointPath, checkpoint with { CommittedBytes = 0 }, ct);
            }
            else if (received > 0)
            {
                // A 206 is accepted only when it runs exactly from received to the last signed
                // byte. For example, size 100 with 40 received requires bytes 40-99/100.
                var range = response.Content.Headers.ContentRange;
                if (response.StatusCode != HttpStatusCode.PartialContent ||
                    range is null ||
                    range.Unit != "bytes" ||
                    range.From != received ||
                    range.To != signed.Manifest.Installer.Size - 1 ||
                    range.Length != signed.Manifest.Installer.Size)
                {
                    throw new InvalidDataException("El servidor no reanudó el archivo en el rango esperado.");
                }
            }
            else if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new HttpRequestException($"Descarga de actualización HTTP {(int)response.StatusCode}.");
            }

            // Any Content-Encoding is rejected because decoded bytes would not match the signed
            // size and hash. A declared Content-Length must equal the bytes still missing; an
            // absent one is allowed and bounded by the overrun check below.
            if (response.Content.Headers.ContentEncoding.Count > 0 ||
                (response.Content.Headers.ContentLength is { } length &&
                length != signed.Manifest.Installer.Size - received))
            {
                throw new InvalidDataException("Tamaño de respuesta de actualización inesperado.");
            }

            await using var input = await response.Content.ReadAsStreamAsync(attemptCts.Token);
            output.Position = received;
            var buffer = new byte[BufferSize];
            while (true)
            {
                // Re-arming before each read makes 30 s an idle limit per read, not a limit on the
                // whole transfer.
                attemptCts.CancelAfter(TimeSpan.FromSeconds(30));
                var n = await input.ReadAsync(buffer, attemptCts.Token);
                if (n == 0)
                {
                    break;
                }
                // This is checked before writing, so the .part never grows past the signed size.
                if (received + n > signed.Manifest.Installer.Size)
                {
                    throw new InvalidDataException("La descarga excedió el tamaño firmado.");
                }
                // Writes use only the caller's token, so the read deadline never interrupts a disk
                // write.
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                received += n;
                // Speed counts only bytes from this attempt over the elapsed seconds, with a 1 ms
                // floor that avoids dividing by zero.
                var seconds = Math.Max(speedClock.Elapsed.TotalSeconds, 0.001);
                progress?.Report(new UpdateTransfer(
                    received,
                    signed.Manifest.Installer.Size,
                    (received - speedStart) / seconds,
                    "Descargando"));
                // Flush(true) puts the bytes on disk before the checkpoint claims them, so a
                // commit never counts bytes a crash could lose.
                if (received - lastCheckpoint >= CheckpointEvery)
                {
                    await output.FlushAsync(ct);
                    output.Flush(true);
                    checkpoint = checkpoint with { CommittedBytes = received };
                    await WriteCheckpoint(checkpointPath, checkpoint, ct);
                    lastCheckpoint = received;
                }
            }
            await output.FlushAsync(ct);
            output.Flush(true);
            checkpoint = checkpoint with { CommittedBytes = received };
            await WriteCheckpoint(checkpointPath, checkpoint, ct);
        }
        catch
        {
            // On any failure, including timeout and cancellation, the written bytes are flushed
            // and committed with CancellationToken.None so the save cannot be skipped. The
            // original exception is then rethrown.
            await output.FlushAsync(CancellationToken.None);
            output.Flush(true);
            checkpoint = checkpoint with { CommittedBytes = received };
            await WriteCheckpoint(checkpointPath, checkpoint, CancellationToken.None);
            throw;
        }

        // A clean end of stream short of the signed size keeps the partial and its commit for a
        // later resume.
        if (received != signed.Manifest.Installer.Size || output.Length != signed.Manifest.Installer.Size)
        {
            throw new EndOfStreamException("La descarga del instalador quedó incompleta; el parcial se conserva.");
        }
        // The .part handle uses FileShare.None and would otherwise stay open until return,
        // blocking the hash read and the move.
        await output.DisposeAsync();
        progress?.Report(new UpdateTransfer(received, signed.Manifest.Installer.Size, 0, "Verificando SHA-256"));
        // A mismatch deletes both files, since resuming would only reproduce the same wrong bytes.
        if (!await Integrity.Matches(part, signed.Manifest.Installer.Size, signed.Manifest.Installer.Sha256, ct))
        {
            File.Delete(part);
            File.Delete(checkpointPath);
            throw new InvalidDataException("El SHA-256 del instalador no coincide con los metadatos firmados.");
        }
        // Only verified bytes reach the final name. The envelope is written last, just as on the
        // early-return path.
        File.Move(part, file, overwrite: true);
        File.Delete(checkpointPath);
        await PersistEnvelope(versionDir, signed.Envelope, ct);
        progress?.Report(new UpdateTransfer(received, signed.Manifest.Installer.Size, 0, "Verificado"));
        return file;
    }

    /// <summary>
    /// Writes through to disk and flushes before moving over the old checkpoint, so the previous
    /// commit is replaced only by a complete one.
    /// </summary>
    private static async Task WriteCheckpoint(
        string path,
        UpdateCheckpoint checkpoint,
        CancellationToken ct)
    {
        var temp = path + ".tmp";
        await using (var stream = new FileStream(
            temp,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, checkpoint, JsonOptions, ct);
            await stream.FlushAsync(ct);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Stores the raw signed envelope bytes as update.envelope.json, the name recovery looks up.
    /// Reopening the file and calling Flush(true) forces those bytes to disk before the rename.
    /// </summary>
    private static async Task PersistEnvelope(string directory, byte[] envelope, CancellationToken ct)
    {
        var path = Path.Combine(directory, "update.envelope.json");
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, envelope, ct);
        using (var file = new FileStream(
            temp,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None))
        {
            file.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }
}
