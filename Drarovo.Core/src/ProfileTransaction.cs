/*
 * Pairs a profile change stage with the path of its backup.
 */
namespace Drarovo.Core;
public sealed record ProfileTransaction(string Stage, string Backup);
