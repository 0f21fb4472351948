/*
 * Records for a grouped mod write, with per-file backups and expected hashes, and for a signed
 * catalog.
 */
namespace Drarovo.Core;

public sealed record ModTransactionEntry(string Name, string Backup, bool HadOriginal,
    string ExpectedSha256);

public sealed record ModTransaction(List<ModTransactionEntry> Entries, long PreviousSequence,
    long TargetSequence);

public sealed record SignedCatalog(Catalog Catalog, byte[] Json, byte[] Signature);
