/*
 * Declares immutable records for signed launcher updates: a manifest with version, expiry and one
 * installer package.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Drarovo.Core;
public sealed record LauncherUpdatePackage(string FileName, long Size, string Sha256, string Url);
public sealed record LauncherUpdateManifest(int SchemaVersion, string Version, DateTimeOffset ExpiresUtc, bool Mandatory, string MinimumVersion, List<string> Notes, LauncherUpdatePackage Installer);
/// <summary>
/// Keeps the raw Json, Signature and Envelope bytes alongside the parsed Manifest.
/// </summary>
public sealed record SignedLauncherUpdate(LauncherUpdateManifest Manifest, byte[] Json, byte[] Signature, byte[] Envelope);
