using System;
using System.Collections.Generic;

namespace Drarovo.Core;

/// <summary>
/// One playable profile in the catalog: its runtime identity, the
/// mods active in it, and its game files asset.
/// </summary>
public sealed record LauncherProfile(
    string Name,
    string ProfileName,
    string ProfileFolder,
    List<string> ActiveMods,
    ProfileAsset Asset);

/// <summary>
/// Catalog of playable profiles with its schema version, sequence,
/// release, expiry and signature algorithm.
/// </summary>
public sealed record LauncherProfilesCatalog(
    int SchemaVersion,
    long Sequence,
    string Release,
    DateTimeOffset ExpiresUtc,
    string SignatureAlgorithm,
    List<LauncherProfile> Profiles);
