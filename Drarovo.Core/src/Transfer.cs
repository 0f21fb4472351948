/*
 * Progress snapshot: bytes received, total, speed and status text.
 */
namespace Drarovo.Core;
public sealed record Transfer(string Name, long Received, long Total, double BytesPerSecond, string State);
