/*
 * The signed Evvera catalog: Policy's signatures and rules, the remote envelope, the bundled pair,
 * and the path and file checks that every install rests on.
 */
using System.Net;
using System.Security.Cryptography;

namespace Drarovo.Tests;

public class CatalogTests
{
    /// <summary>
    /// Built once and shared by every test. Variants are derived with record `with` expressions, so
    /// Valid itself is never changed.
    /// </summary>
    private static readonly Catalog Valid = Make.Catalog(Make.Official);

    [Fact]
    public void VerifyAcceptsEcdsaAndEd25519SignedCatalogs()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // With a null second argument, Make.Json gives JSON that the ECDSA path accepts here but
        // that VerifyEd25519 refuses further down. The signature is DER-encoded P-256 over the raw
        // bytes.
        var json = Make.Json(Valid, null);
        var signature = ecdsa.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Assert.Equal(Valid.Mods.Select(m => m.Name), Policy.Verify(json, signature, ecdsa.ExportSubjectPublicKeyInfoPem()).Mods.Select(m => m.Name));

        var key = new Ed25519Key();
        var signed = Make.Json(Valid);
        // The default Make.Json output verifies under Ed25519, and the catalog's sequence reads
        // back as 7.
        Assert.Equal(7, Policy.VerifyEd25519(signed, key.Sign(signed), key.PublicPem).Sequence);
    }

    [Fact]
    public void VerifyRefusesTamperedOrMisdeclaredCatalogs()
    {
        var key = new Ed25519Key();
        var json = Make.Json(Valid);
        // Flipping the lowest bit of the second-to-last byte, while keeping the original
        // signature, must be rejected.
        var changed = (byte[])json.Clone(); changed[^2] ^= 1;
        Assert.Throws<InvalidDataException>(() => Policy.VerifyEd25519(changed, key.Sign(json), key.PublicPem));
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // An ECDSA public key handed to the Ed25519 check is refused rather than used.
        Assert.Throws<InvalidDataException>(() => Policy.VerifyEd25519(json, key.Sign(json), ecdsa.ExportSubjectPublicKeyInfoPem()));
        var undeclared = Make.Json(Valid, null);
        Assert.Throws<InvalidDataException>(() => Policy.VerifyEd25519(undeclared, key.Sign(undeclared), key.PublicPem));
    }

    [Fact]
    public void ValidateHoldsTheCatalogToItsPolicy()
    {
        // Validate returns normally for the unmodified catalog. Each variant below breaks exactly
        // one rule: mod order, download host, or expiry one minute in the past.
        Policy.Validate(Valid);
        var reordered = Valid with { Mods = Valid.Mods.AsEnumerable().Reverse().ToList() };
        var foreign = Valid with { Mods = Valid.Mods.Select(m => m with { Url = m.Url.Replace("modfiles.example", "evil.example") }).ToList() };
        var expired = Valid with { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1) };
        foreach (var bad in new[] { reordered, foreign, expired })
            Assert.Throws<InvalidDataException>(() => Policy.Validate(bad));
        // Plain-HTTP loopback URLs fail normal validation and pass only with sandbox set.
        var loopback = Make.Catalog(n => "http://127.0.0.1:9/" + n);
        Assert.Throws<InvalidDataException>(() => Policy.Validate(loopback));
        Policy.Validate(loopback, sandbox: true);
    }

    [Fact]
    public async Task RemoteCatalogFetchVerifiesTheOfficialEnvelopeOnly()
    {
        var key = new Ed25519Key();
        var envelope = key.Envelope(Make.Json(Valid));
        var official = new Uri("https://downloads.catalog.example/launcher/latest.json");
        var handler = new StubHandler(HttpStatusCode.OK, envelope);
        // The stub returns a signed envelope for the official URL. The fetch must yield all 7 mods
        // and send its request with Cache-Control no-cache.
        var signed = await RemoteCatalog.Fetch(new HttpClient(handler), official, key.PublicPem);
        Assert.Equal(7, signed.Catalog.Mods.Count);
        Assert.True(handler.Last!.Headers.CacheControl!.NoCache);

        // The same valid envelope is refused when it comes from another host. A 404, and a
        // 200001-byte body, also surface as InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteCatalog.Fetch(new HttpClient(handler), new Uri("https://downloads.other.example/latest.json"), key.PublicPem));
        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteCatalog.Fetch(new HttpClient(new StubHandler(HttpStatusCode.NotFound, envelope)), official, key.PublicPem));
        await Assert.ThrowsAsync<InvalidDataException>(() => RemoteCatalog.Fetch(new HttpClient(new StubHandler(HttpStatusCode.OK, new byte[200001])), official, key.PublicPem));
    }

    [Fact]
    public void BundledCatalogReadsTheSignedPair()
    {
        using var dir = new TempDir();
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Catalog Verify(byte[] json, byte[] sig) => Policy.Verify(json, sig, ecdsa.ExportSubjectPublicKeyInfoPem());
        // An empty folder reports Missing instead of throwing.
        Assert.Equal(BundledCatalogState.Missing, BundledCatalog.Read(dir.Path, Verify).State);

        var json = Make.Json(Valid, null);
        dir.Write("manifest.json", json);
        dir.Write("manifest.sig", ecdsa.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var result = BundledCatalog.Read(dir.Path, Verify);
        Assert.Equal(BundledCatalogState.Verified, result.State);
        Assert.Equal(7, result.Catalog!.Sequence);

        // Once a pair exists, a bad 257-byte signature throws. It is not reported as Missing.
        dir.Write("manifest.sig", new byte[257]);
        Assert.Throws<InvalidDataException>(() => BundledCatalog.Read(dir.Path, Verify));
    }

    [Fact]
    public async Task SafePathAndIntegrityKeepFilesInsideAndExact()
    {
        using var dir = new TempDir();
        // Each of these forms is refused: a parent step, a rooted path, a backslash, an empty
        // segment, a "." segment and a drive prefix. A plain relative path joins under the root.
        foreach (var bad in new[] { "../x", "/etc/passwd", "a\\b", "a//b", "./a", "c:x" })
            Assert.Throws<InvalidDataException>(() => SafePath.Inside(dir.Path, bad));
        Assert.Equal(dir["save/game.sii"], SafePath.Inside(dir.Path, "save/game.sii"));

        Directory.CreateDirectory(dir["outside"]); Directory.CreateDirectory(dir["root"]);
        Directory.CreateSymbolicLink(dir["root/link"], dir["outside"]);
        // A link inside the root that points outside it makes NoLinks throw for any path through
        // it.
        Assert.Throws<IOException>(() => SafePath.NoLinks(dir["root/link/file"], dir["root"]));

        var data = Make.Bytes(300, 1);
        var path = dir.Write("file.bin", data);
        // Matches needs both the length and the SHA-256 to agree. A length off by one, or a
        // different hash, each give false.
        Assert.True(await Integrity.Matches(path, data.Length, Make.Sha(data)));
        Assert.False(await Integrity.Matches(path, data.Length + 1, Make.Sha(data)));
        Assert.False(await Integrity.Matches(path, data.Length, Make.Sha(Make.Bytes(300, 2))));

        // The range from 40 to 99 of 100 matches expected start 40 and total 100. Start 41 does
        // not, and a missing header gives false.
        Assert.True(Integrity.ValidContentRange(new(40, 99, 100), 40, 100));
        Assert.False(Integrity.ValidContentRange(new(41, 99, 100), 40, 100));
        Assert.False(Integrity.ValidContentRange(null, 40, 100));
    }
}
