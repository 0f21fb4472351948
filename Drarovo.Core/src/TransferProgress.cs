/*
 * Turns per-file transfer reports into snapshots of one file's progress and of the whole plan, and
 * formats byte counts and speeds for display. TransferTracker is built from the planned assets;
 * each Update folds one report into its per-file counts and returns a snapshot, or null for a name
 * not in the plan.
 */
using System.Globalization;

namespace Drarovo.Core;

public sealed record TransferSnapshot(
    string CurrentName, string State,
    long CurrentReceived, long CurrentTotal,
    double BytesPerSecond, int FilesDone,
    int FileCount, long OverallReceived, long OverallTotal)
{
    public double CurrentPercent =>
        CurrentTotal > 0 ? 100.0*CurrentReceived/CurrentTotal : 0;
    public double OverallPercent =>
        OverallTotal > 0 ? 100.0*OverallReceived/OverallTotal : 0;
    public bool Indeterminate => State == "Verificando";
}

public sealed class TransferTracker
{
    private readonly Dictionary<string,long> sizes=new(StringComparer.Ordinal);
    private readonly Dictionary<string,long> received=new(StringComparer.Ordinal);
    private readonly HashSet<string> done=new(StringComparer.Ordinal);

    public TransferTracker(IEnumerable<Asset> plan)
    {
        // A repeated asset name keeps the last size seen, so FileCount and TotalBytes count it
        // once.
        foreach(var asset in plan){ sizes[asset.Name]=asset.Size; received[asset.Name]=0; }
    }

    public int FileCount => sizes.Count;
    public long TotalBytes => sizes.Values.Sum();

    public TransferSnapshot? Update(Transfer transfer)
    {
        if(!sizes.TryGetValue(transfer.Name,out var total)) return null;
        var state=Describe(transfer.State);
        // Received bytes are clamped to 0..total and never go down, so a reconnect that restarts
        // from a lower count leaves progress where it was; a completed file is set to its full
        // size.
        var currentReceived=Math.Clamp(transfer.Received,0,total);
        received[transfer.Name]=Math.Max(received[transfer.Name],currentReceived);
        if(state=="Completado"){ done.Add(transfer.Name); received[transfer.Name]=total; }
        return new(transfer.Name,state,received[transfer.Name],total,
            transfer.BytesPerSecond,done.Count,sizes.Count,received.Values.Sum(),TotalBytes);
    }

    public static string Describe(string state)=>state switch{
        "Descargando"=>"Descargando",
        "Reconectando"=>"Reconectando",
        "Verificando SHA-256"=>"Verificando",
        "Verificado" or "Instalado · verificado"=>"Completado",
        _=>state
    };
}

public static class ByteFormat
{
    public static string Size(long bytes)
    {
        var culture=CultureInfo.CurrentCulture;
        // Units are decimal: 999999999 bytes shows as 1000.0 MB, because the switch to GB happens
        // only at 1000000000.
        if(bytes < 1_000_000_000L)return (bytes/1_000_000.0).ToString("0.0",culture)+" MB";
        return (bytes/1_000_000_000.0).ToString("0.00",culture)+" GB";
    }

    public static string Speed(double bytesPerSecond)
        => (bytesPerSecond/1_000_000.0).ToString("0.0",CultureInfo.CurrentCulture)+" MB/s";
}
