/*
 * Verifies a signed download manifest, turns it into Catalog records and holds it to a fixed
 * policy; it also keeps install paths inside a folder and checks downloaded files. Verify and
 * VerifyEd25519 check the signature over the raw bytes before any parsing, then call Validate.
 * Validate checks the schema, the expiry, the exact mod list, the profile file set and each
 * download URL. SafePath keeps a lock-guarded list of roots added by TrustRoot, which NoLinks uses
 * when no boundary is given. Integrity.Matches runs NoLinks first, then compares the file's length
 * and SHA-256.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Drarovo.Core;
public sealed record Asset(string Name,long Size,string Sha256,string Url)
{
 /// <summary>The full path of this asset's copy in folder when it passes Integrity.Matches, else null.</summary>
 public async Task<string?> Find(string folder,CancellationToken ct=default){var path=SafePath.Inside(folder,Name);return await Integrity.Matches(path,Size,Sha256,ct)?path:null;}
}
public sealed record ProfileAsset(string Name,long Size,string Sha256,string Url,string Folder,List<Asset> Files);
public sealed record Catalog(int SchemaVersion,long Sequence,string Release,DateTimeOffset ExpiresUtc,string AtsVersion,List<Asset> Mods,ProfileAsset Profile);
public static class Policy
{
 public static readonly string[] ModNames={"GarbeNoTerminales.scs","EvveraATS3.scs","EvveraATS2.scs","model_colombia.scs","EvveraATS1.scs","EvveraATS4.scs","evveraactualizacion.scs"};
 public const string ProfileFolder="4D617061204D61706B616C6F";
 public static readonly string[] ProfileFiles={"profile.sii","save/autosave/game.sii","save/autosave/info.sii"};
 /// <summary>
 /// Matching is case-sensitive, so JSON keys must be camelCase, such as "expiresUtc"; a key
 /// "ExpiresUtc" is not matched and its value stays at the default.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=false,WriteIndented=true};
 public static Catalog Verify(byte[] json,byte[] signature,string publicKey,bool sandbox=false)
 {
  // The size caps run before the key is imported or any JSON is read: 128 KiB for the manifest and
  // 256 bytes for the DER signature.
  if(json.Length>128*1024||signature.Length>256)throw new InvalidDataException("Manifiesto demasiado grande.");
  using var ecdsa=ECDsa.Create();ecdsa.ImportFromPem(publicKey);
  // The signature covers the exact bytes that are deserialized next, in DER sequence form rather
  // than raw r||s.
  if(!ecdsa.VerifyData(json,signature,HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))throw new InvalidDataException("La firma del manifiesto no es válida.");
  // A literal JSON null deserializes to null and is rejected here; everything else goes through
  // Validate.
  var c=JsonSerializer.Deserialize<Catalog>(json,Json)??throw new InvalidDataException("Manifiesto vacío.");Validate(c,sandbox);return c;
 }
 public static Catalog VerifyEd25519(byte[] json,byte[] signature,string publicKey,bool sandbox=false)
 {
  if(json.Length>128*1024||signature.Length!=64||string.IsNullOrWhiteSpace(publicKey))throw new InvalidDataException("Firma Ed25519 o clave pública no configurada.");
  // Strips the PEM markers and line breaks to leave base64; leftover non-base64 text makes
  // Convert.FromBase64String throw FormatException.
  var base64=publicKey.Replace("-----BEGIN PUBLIC KEY-----","",StringComparison.Ordinal).Replace("-----END PUBLIC KEY-----","",StringComparison.Ordinal).Replace("\r","",StringComparison.Ordinal).Replace("\n","",StringComparison.Ordinal).Trim();
  // A key that parses but is of another type, such as an EC key, fails the pattern and is refused.
  if(Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(base64)) is not Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters key)throw new InvalidDataException("Se requiere una clave Ed25519.");
  var verifier=new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();verifier.Init(false,key);verifier.BlockUpdate(json,0,json.Length);
  if(!verifier.VerifySignature(signature))throw new InvalidDataException("La firma Ed25519 no es válida.");
  using var doc=JsonDocument.Parse(json);
  // Catalog has no matching property, so this field is read from the signed JSON itself; if it is
  // missing or names another algorithm, the manifest is refused even with a valid signature.
  if(!doc.RootElement.TryGetProperty("signatureAlgorithm",out var algorithm)||algorithm.GetString()!="Ed25519")throw new InvalidDataException("El manifiesto no declara Ed25519.");
  var c=JsonSerializer.Deserialize<Catalog>(json,Json)??throw new InvalidDataException("Manifiesto vacío.");Validate(c,sandbox);return c;
 }
 public static void Validate(Catalog c,bool sandbox=false)
 {
  // Release is later used as a URL path segment, so it must start with a letter or digit and hold
  // at most 64 characters from letters, digits, dots and hyphens; Sequence must be at least 1.
  if(c.SchemaVersion!=1||c.Sequence<1||!Regex.IsMatch(c.Release,"^[a-zA-Z0-9][a-zA-Z0-9.-]{0,63}$")||c.Release is "."or"..")throw new InvalidDataException("La versión no es válida.");
  // Mod names must match ModNames in the same order by ordinal comparison, so the same names in
  // another order fail. Profile file names are sorted on both sides first, so their order is free,
  // but a duplicate that takes the place of a required name fails.
  if(c.ExpiresUtc<=DateTimeOffset.UtcNow||c.Mods.Count!=ModNames.Length||!c.Mods.Select(a=>a.Name).SequenceEqual(ModNames,StringComparer.Ordinal)||c.Profile.Folder!=ProfileFolder||c.Profile.Name!="Mapa-Evvera.zip"||!c.Profile.Files.Select(a=>a.Name).Order().SequenceEqual(ProfileFiles.Order()))throw new InvalidDataException("El manifiesto no cumple la política de Evvera.");
  // The profile archive is checked as an extra Asset under the same hash and URL rules as the
  // mods.
  foreach(var a in c.Mods.Append(new(c.Profile.Name,c.Profile.Size,c.Profile.Sha256,c.Profile.Url)))
  {
   // new Uri throws UriFormatException on a relative URL. The final exact string comparison ties
   // each URL to this release and file name, so a case change or percent-encoding fails it.
   ValidateHash(a);var u=new Uri(a.Url,UriKind.Absolute);var official=u.Scheme==Uri.UriSchemeHttps&&u.Host=="downloads.modfiles.example"&&u.IsDefaultPort&&u.UserInfo.Length==0&&u.Fragment.Length==0&&u.Query.Length==0&&a.Url=="https://downloads.modfiles.example/releases/"+c.Release+"/"+a.Name;
   // In sandbox mode, plain HTTP to a loopback host is also allowed with any port, path or query,
   // but with no user info and no fragment.
   var test=sandbox&&u.Scheme==Uri.UriSchemeHttp&&u.IsLoopback&&u.UserInfo.Length==0&&u.Fragment.Length==0;if(!official&&!test)throw new InvalidDataException("Origen de descarga no autorizado.");
  }
  // Caps the profile archive at 8,000,000 bytes and requires exactly three inner files.
  if(c.Profile.Size>8000000||c.Profile.Files.Count!=ProfileFiles.Length)throw new InvalidDataException("Perfil fuera de límites.");
  foreach(var a in c.Profile.Files){ValidateHash(a);if(a.Size>16000000)throw new InvalidDataException("Perfil demasiado grande.");}
 }
 /// <summary>
 /// Size must be between 1 and 64,000,000,000; the hash must be exactly 64 lowercase hex
 /// characters, so uppercase is refused.
 /// </summary>
 static void ValidateHash(Asset a){if(a.Size<=0||a.Size>64000000000||!Regex.IsMatch(a.Sha256,"^[a-f0-9]{64}$"))throw new InvalidDataException("Tamaño o SHA-256 no válido.");}
}
public static class SafePath
{
 const FileAttributes RecallOnOpen=(FileAttributes)0x40000;
 const FileAttributes RecallOnDataAccess=(FileAttributes)0x400000;
 /// <summary>Raíces de confianza: carpetas registradas por la aplicación. La comprobación
 /// de enlaces se detiene al llegar a ellas.</summary>
 static readonly List<string> trustedRoots=[];
 /// <summary>
 /// Guards trustedRoots so that TrustRoot and TrustedRootFor can run on different threads.
 /// </summary>
 static readonly object trustedLock=new();
 public static void TrustRoot(string root)
 {
  // The root is stored without a trailing separator, so TrustedRootFor can add exactly one; the
  // same root in another letter case is not added twice.
  var full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  lock(trustedLock)if(!trustedRoots.Contains(full,StringComparer.OrdinalIgnoreCase))trustedRoots.Add(full);
 }
 public static string Inside(string root,string relative)
 {
  // Only forward slashes are allowed, with no colon and no empty, "." or ".." segment:
  // "save/game.sii" passes, while "save//game.sii" and "a/../b" throw.
  if(Path.IsPathRooted(relative)||relative.Contains(':')||relative.Contains('\\')||relative.Split('/').Any(p=>p is""or"."or".."))throw new InvalidDataException("Ruta insegura.");
  // The trailing separator keeps a sibling folder out: with root "D:\A", the path "D:\AB\x" does
  // not start with "D:\A\".
  var baseDir=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  // NoLinks is bounded by root, so every name below root is checked but root itself is not.
  var full=Path.GetFullPath(Path.Combine(baseDir,relative));if(!full.StartsWith(baseDir,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Ruta fuera del destino.");NoLinks(full,root);return full;
 }
 /// <summary>Rechaza cualquier enlace simbólico, punto de redirección (junction) o punto
 /// de reanálisis (reparse point) que ya exista en la ruta indicada o en sus ancestros,
 /// subiendo hasta <paramref name="boundary"/> sin incluirla.
 ///
 /// Sin <paramref name="boundary"/>, la comprobación se detiene en la raíz de confianza
 /// registrada con <see cref="TrustRoot"/> más específica que contenga la ruta; si no hay
 /// ninguna, se comprueba la ruta completa. Ninguna carpeta se acepta de forma implícita,
 /// sólo las que se hayan registrado.</summary>
 public static void NoLinks(string path,string? boundary=null)
 {
  // Trimming makes each ancestor compare equal to a boundary that was normalized the same way.
  var full=Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  // Sin frontera explícita, se usa la raíz de confianza registrada más específica que contenga la ruta.
  var boundaryFull=boundary is null?TrustedRootFor(full):Path.GetFullPath(boundary).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
  for(var current=full;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
  {
   // The walk stops before it checks the boundary; if the boundary is not an ancestor, every level
   // up to the volume root is checked.
   if(boundaryFull is not null&&string.Equals(current,boundaryFull,StringComparison.OrdinalIgnoreCase))break;
   try
   {
    // A name that does not exist yet is skipped, so a file that is about to be created passes.
    if(!(Directory.Exists(current)||File.Exists(current)))continue;
    var attributes=File.GetAttributes(current);
    if((attributes&FileAttributes.ReparsePoint)!=0)
    {
     // Sólo los puntos de reanálisis que redirigen a otro lugar son accesos directos
     // verdaderos; los marcadores de archivos en la nube o sin conexión se aceptan.
     // Sin un destino conocido se conserva la regla de protección.
     string? linkTarget=null;
     // If an IOException is thrown, linkTarget stays null, and the entry is then refused unless it
     // carries one of the cloud bits.
     try{linkTarget=Directory.Exists(current)?new DirectoryInfo(current).LinkTarget:new FileInfo(current).LinkTarget;}catch(IOException){}
     if(IsRefusedReparse(attributes,linkTarget))
     {
      var detail=linkTarget is null?"":$" hacia \"{linkTarget}\"";
      throw new IOException($"Se rechazó un enlace dentro de la carpeta de Drarovo: \"{current}\" es un punto de redirección{detail}. Ruta solicitada: \"{full}\".");
     }
    }
   }
   // Un nombre que no existe todavía no puede ser un acceso directo y no debe abortar
   // la comprobación del resto de la cadena.
   catch(FileNotFoundException){}
   catch(DirectoryNotFoundException){}
  }
 }
 /// <summary>¿Debe rechazarse un marcador de reanálisis en la cadena del guardia NoLinks?
 /// Un destino conocido convierte el acceso directo en una redirección verdadera, que siempre
 /// se rechaza. Sin destino conocido se rechaza, salvo que lleve alguno de los bits
 /// FILE_ATTRIBUTE_OFFLINE, FILE_ATTRIBUTE_RECALL_ON_OPEN o FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
 /// que usan las carpetas sincronizadas con la nube.</summary>
 public static bool IsRefusedReparse(FileAttributes attributes,string? linkTarget)
 {
  if((attributes&FileAttributes.ReparsePoint)==0)return false;
  if(linkTarget is not null)return true;
  // With no known target: ReparsePoint plus Offline gives false, so it is accepted; ReparsePoint
  // alone gives true, so it is refused.
  return (attributes&(FileAttributes.Offline|RecallOnOpen|RecallOnDataAccess))==0;
 }

 /// <summary>La raíz de confianza registrada más específica para una ruta absoluta, o null
 /// si ninguna raíz registrada la contiene.</summary>
 static string? TrustedRootFor(string full)
 {
  lock(trustedLock)
  {
   string? best=null;
   // The longest containing root wins: with roots "D:\P" and "D:\P\m", the path "D:\P\m\x" picks
   // "D:\P\m".
   foreach(var root in trustedRoots)
     if(full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||string.Equals(full,root,StringComparison.OrdinalIgnoreCase))
       if(best is null||root.Length>best.Length)best=root;
   return best;
  }
 }
}
public static class Integrity
{
 public static async Task<bool> Matches(string path,long size,string hash,CancellationToken ct=default)
 {
  // No boundary is passed, so the walk stops at the most specific trusted root that holds the
  // path.
  SafePath.NoLinks(path);
  // A missing file or a wrong length returns false without reading, so the hash is computed only
  // when the size already matches.
  if(!File.Exists(path)||new FileInfo(path).Length!=size)return false;
  await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024,true);
  // Convert.FromHexString accepts the lowercase hex that Validate requires; FixedTimeEquals
  // returns false if the lengths differ.
  var actual=await SHA256.HashDataAsync(stream,ct);return CryptographicOperations.FixedTimeEquals(actual,Convert.FromHexString(hash));
 }
 /// <summary>True only for "bytes offset-(size-1)/size": a resumed body that runs from the offset to the last signed byte.</summary>
 public static bool ValidContentRange(System.Net.Http.Headers.ContentRangeHeaderValue? range,long offset,long size)=>range is not null&&range.Unit=="bytes"&&range.From==offset&&range.To==size-1&&range.Length==size;
}
