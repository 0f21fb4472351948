/*
 * Downloads a catalog envelope over HTTPS, caps its size, unpacks the JSON bytes and signature it
 * carries, and passes both to Policy.VerifyEd25519 before building a SignedCatalog.
 * FetchSignedBytes only downloads and unpacks, so a caller using it directly must check the
 * returned pair itself.
 */
using System.IO;
using System.Text.Json;

namespace Drarovo.Core;

public static class RemoteCatalog
{
    public static async Task<SignedCatalog> Fetch(HttpClient http,Uri endpoint,string publicKey,bool sandbox=false,CancellationToken ct=default)
    {
        if(string.IsNullOrWhiteSpace(publicKey))throw new InvalidDataException("Falta la clave pública Ed25519.");
        var (jsonBytes,signature)=await FetchSignedBytes(http,endpoint,sandbox,ct);
        return new(Policy.VerifyEd25519(jsonBytes,signature,publicKey,sandbox),jsonBytes,signature);
    }

    public static async Task<(byte[] Json,byte[] Signature)> FetchSignedBytes(HttpClient http,Uri endpoint,bool sandbox=false,CancellationToken ct=default)
    {
        // Only an absolute HTTPS URI with no user info or fragment is accepted, and only on the
        // one fixed host at its default port; with sandbox set, a loopback address is also
        // accepted.
        if(!endpoint.IsAbsoluteUri || endpoint.Scheme!=Uri.UriSchemeHttps || endpoint.UserInfo.Length!=0 || endpoint.Fragment.Length!=0 ||
           (!(endpoint.Host=="downloads.catalog.example" && endpoint.IsDefaultPort) && (!sandbox || !endpoint.IsLoopback)))throw new InvalidDataException("Origen del catálogo remoto no autorizado.");
        // The 30-second limit is linked to the caller's token, so either one cancels the request,
        // the header read and every body read.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var request=new HttpRequestMessage(HttpMethod.Get,endpoint);request.Headers.CacheControl=new(){NoCache=true,NoStore=true};request.Headers.Pragma.ParseAdd("no-cache");
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
        if(response.StatusCode!=System.Net.HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count > 0)throw new InvalidDataException("La respuesta del catálogo no es válida.");
        // A declared length over 200000 bytes fails early, but the loop below still counts bytes
        // because the header may be absent; with 199000 bytes buffered, an 8192-byte read makes
        // 207192 and throws.
        if(response.Content.Headers.ContentLength > 200000)throw new InvalidDataException("Catálogo demasiado grande.");
        await using var input=await response.Content.ReadAsStreamAsync(timeout.Token);using var output=new MemoryStream();var buffer=new byte[8192];int n;
        while((n=await input.ReadAsync(buffer,timeout.Token)) > 0){if(output.Length+n>200000)throw new InvalidDataException("Catálogo demasiado grande.");output.Write(buffer,0,n);}
        var envelope=JsonSerializer.Deserialize<Envelope>(output.ToArray(),Policy.Json)??throw new InvalidDataException("Catálogo remoto vacío.");
        if(envelope.Json==null||envelope.Signature==null)throw new InvalidDataException("Sobre remoto incompleto.");return(envelope.Json,envelope.Signature);
    }

    private sealed record Envelope(byte[] Json,byte[] Signature);
}
