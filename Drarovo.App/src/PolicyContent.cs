/*
 * Holds the terms and privacy texts, in English and Spanish, that the acceptance window shows. The
 * texts describe concrete launcher behaviour: the seven fixed filenames, size and SHA-256 checks,
 * signed-catalog verification, a local .drarovo data folder, profile backups in
 * profiles\.drarovo-backup-*, and a startup-error.log with the profile path masked. A change to
 * any of those behaviours needs a matching edit in all four strings. Editing the text does not ask
 * users to accept again. Only a new TermsAcceptanceStore.CurrentVersion does that, because
 * acceptance compares the stored version string and never the text itself.
 */
namespace Drarovo.App;

public static class PolicyContent
{
    /// <summary>
    /// Verbatim literal: the backslash in the backup folder pattern is literal, and a double quote
    /// would have to be written as two. The line breaks and blank lines inside the literal become
    /// part of the string, and the wrapping TextBlock shows them as paragraph gaps. The paragraphs
    /// follow the same order as the Spanish Privacy text, so edits to one should be mirrored in the
    /// other.
    /// </summary>
    public const string PrivacyEnglish =
@"No accounts, passwords, or licenses are required.

In normal mode, Drarovo Launcher resolves Documents through Windows and reads the American Truck Simulator folder. It compares the names, sizes, and SHA-256 hashes of the seven official Evvera files; for the optional profile, it checks only the files listed in the manifest.

When checking for a new version or downloading files, it connects over HTTPS to cdn.modfiles.example, served by Cloudflare. Cloudflare may process the IP address and technical connection data needed to deliver the response. Drarovo Launcher has no built-in telemetry or tracking; the application does not send error reports.

On disk, the launcher stores the signed catalog, partial downloads, sequences, and recovery journals under .drarovo inside American Truck Simulator. It may also keep backups of replaced mods. If the user confirms replacing an existing profile, the launcher moves a full copy of that profile to profiles\.drarovo-backup-* before installing the official copy. This data is not sent to the server.

The accepted terms version is stored locally in the user's Windows profile. If an unhandled fatal exception occurs while starting the interface, the application attempts to create startup-error.log next to the executable; it replaces the Windows profile path with [user] and does not send the file.

Files are installed and managed automatically in their respective locations, without requiring manual file handling.

The launcher is limited to the seven official Evvera filenames. The profile is optional and is never replaced without explicit confirmation.

An Internet connection is required to check the remote update channel and download files. Local checks of installed files can use the signed catalog available locally.";

    /// <summary>
    /// English counterpart of Terms, paragraph for paragraph. The claim that only seven files in
    /// the mods folder can be replaced matches the fixed total of seven that EvveraActionPolicy
    /// enforces.
    /// </summary>
    public const string TermsEnglish =
@"Drarovo Launcher installs and updates the seven official Evvera files for American Truck Simulator. The primary action downloads the version from the signed channel and verifies file sizes, SHA-256 hashes, and the signature before installation. It can replace only those seven files in the mods folder.

By using the primary action, you authorize installation or repair of missing or changed official files. The launcher downloads only files that need to be installed or repaired and manages them in their respective locations, without requiring manual file handling.

The Evvera Map profile is installed separately and is optional. If a profile folder already exists, Drarovo Launcher asks for confirmation before replacing it and saves a full backup. If the profile is customized and you do not accept replacement, it remains untouched.

An Internet connection is required to check for new versions and download files. If the connection is unavailable, the remote operation cannot be completed.

You can stop using the launcher at any time. Closing or no longer using the application does not remove mods, backups, or partial downloads already stored. Installed files can be removed manually from the American Truck Simulator mods folder.";

    /// <summary>
    /// Spanish privacy text, the default for every language that does not normalize to "en". Its
    /// user-path placeholder is written "[usuario]", while the English text says "[user]".
    /// </summary>
    public const string Privacy =
@"No requiere cuentas, contraseñas ni licencias.

En modo normal, Drarovo Launcher resuelve Documents mediante Windows y lee la carpeta American Truck Simulator. Compara nombre, tamaño y SHA-256 de los siete archivos oficiales de Evvera; para el perfil opcional comprueba únicamente los archivos declarados en el manifiesto.

Al buscar una versión nueva o descargar archivos, se conecta por HTTPS a cdn.modfiles.example, servido por Cloudflare. Cloudflare puede procesar la dirección IP y datos técnicos de la conexión necesarios para entregar la respuesta. Drarovo Launcher no incorpora telemetría ni seguimiento propios; el código de la aplicación no envía informes de errores.

En el disco, el launcher guarda el catálogo firmado en caché, descargas parciales, secuencias y diarios de recuperación bajo .drarovo dentro de American Truck Simulator. También puede conservar respaldos de los mods reemplazados. Si el usuario confirma reemplazar un perfil existente, el launcher mueve una copia completa del perfil a profiles\.drarovo-backup-* antes de instalar la copia oficial. Estos datos no se envían al servidor.

La versión de términos aceptada se guarda localmente en el perfil de Windows del usuario. Si ocurre una excepción fatal no controlada al iniciar la interfaz, la aplicación intenta crear startup-error.log junto al ejecutable; sustituye la ruta del perfil de Windows por [usuario] y no envía ese archivo.

Los archivos se instalarán y administrarán automáticamente en su ubicación correspondiente, sin necesidad de manipularlos manualmente.

El launcher se limita a los siete nombres oficiales de Evvera. El perfil es opcional y no se reemplaza sin una confirmación explícita.

Se necesita Internet para consultar el canal remoto de actualizaciones y descargar archivos. La comprobación local de los archivos instalados puede realizarse con el catálogo firmado disponible localmente.";

    /// <summary>
    /// Spanish terms text. Like Privacy, it is returned for every language other than "en", so a
    /// third language would need its own constants and a new branch in the methods below.
    /// </summary>
    public const string Terms =
@"Drarovo Launcher instala y actualiza los siete archivos oficiales de Evvera para American Truck Simulator. La acción principal descarga la versión del canal firmado y verifica tamaños, SHA-256 y firma antes de instalar. Puede reemplazar únicamente esos siete archivos en la carpeta mod.

Al usar la acción principal, autorizas la instalación o reparación de los archivos oficiales faltantes o diferentes. El launcher descarga únicamente los archivos que necesitan instalarse o repararse y los administra en su ubicación correspondiente, sin necesidad de manipularlos manualmente.

El perfil Mapa Evvera se instala por separado y es opcional. Si ya existe una carpeta de perfil, Drarovo Launcher solicita confirmación antes de reemplazarla y guarda un respaldo completo. Si el perfil es personalizado y no aceptas el reemplazo, permanece intacto.

Para consultar nuevas versiones y descargar archivos hace falta conexión a Internet. Si la conexión no está disponible, la operación remota no se completa.

Puedes dejar de usar el launcher cuando quieras. Cerrar o dejar de usar la aplicación no elimina los mods, los respaldos ni las descargas parciales que ya estén guardados. Los archivos instalados pueden retirarse manualmente desde la carpeta mod de American Truck Simulator.";

    /// <summary>
    /// A single comparison picks between two strings: only a normalized "en" gets English, and
    /// every other value gets Spanish.
    /// </summary>
    public static string PrivacyFor(string language)
        => LocalizationCatalog.Normalize(language) == "en" ? PrivacyEnglish : Privacy;

    /// <summary>
    /// Same rule as PrivacyFor, so a window never shows the terms in one language and the privacy
    /// text in the other.
    /// </summary>
    public static string TermsFor(string language)
        => LocalizationCatalog.Normalize(language) == "en" ? TermsEnglish : Terms;
}
