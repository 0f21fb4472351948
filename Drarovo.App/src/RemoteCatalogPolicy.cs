/*
 * Allows remote catalog fetches only outside sandbox mode with remote enabled, and accepts
 * Evvera sequences of six or more.
 */
namespace Drarovo.App;

public static class RemoteCatalogPolicy
{
    public const long MinimumEvveraSequence = 6;

    public static bool ShouldFetch(bool sandbox, bool remoteEnabled)
        => !sandbox && remoteEnabled;

    public static bool HasRequiredEvveraSequence(long sequence)
        => sequence >= MinimumEvveraSequence;
}
