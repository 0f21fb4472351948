/*
 * Holds fixed release-channel settings: on/off flags for each remote source, the endpoints for the
 * manifest, the release envelopes, the profiles and launcher updates, and PEM public keys for
 * checking signatures.
 */
namespace Drarovo.App;

static class ReleaseTrust
{
    internal const bool RemoteEnabled = true;
    internal const string ManifestUrl = "https://downloads.vendor.example/launcher/manifest.json";
    internal const string RemoteEnvelopeUrl = "https://downloads.catalog.example/launcher/latest.json";
    internal const string AtsOriginalEnvelopeUrl = "https://downloads.vendor.example/ats-original/latest.json";
    internal const bool ProfilesRemoteEnabled = true;
    internal const string ProfilesEnvelopeUrl = "https://downloads.vendor.example/profiles/latest.json";
    internal const string LauncherUpdateUrl = "https://vendor.example/downloads/drarovo-launcher/update.json";
    /// <summary>
    /// Launcher updates and remote envelopes are checked against two different keys.
    /// </summary>
    internal const string LauncherUpdateEd25519PublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MCowBQYDK2VwAyEAjzZ0VZ3EbNd4yv0f0rC3r00goaNxRxDEy74amsqJAvI=\n" +
        "-----END PUBLIC KEY-----";
    internal const string RemoteEd25519PublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MCowBQYDK2VwAyEAOzCl34oYKWvD92jZQjVRuGWRJ/bF4i0cve0lOQdqzwQ=\n" +
        "-----END PUBLIC KEY-----";
    /// <summary>
    /// A third PEM key, kept apart from the two above.
    /// </summary>
    internal const string PublicKey =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEw5SHBOILgg+6zjabi8ABjR+T1cKt\n" +
        "wLCNiu55Unr0EZKVqKtibxgY9Xe/y3ESov/UoHKPJcGUGFA/XG0P4cDCbA==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Unlike the const flags, this is a static readonly field, so callers read its value at run
    /// time instead of having a constant copied into their code.
    /// </summary>
    internal static readonly bool AtsOriginalRemoteEnabled = true;
}
