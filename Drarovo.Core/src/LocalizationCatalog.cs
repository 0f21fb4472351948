/*
 * The interface's translations. Spanish is the source language: Translate gives the English of a
 * Spanish source string from a fixed table, and gives Spanish, and any string the table lacks, as
 * it came; asked for Spanish, an English text of the table goes back to its source, so a window
 * that was translated in place can switch back. Format translates the template, never the facts
 * put into it. The chosen language is kept in a one-line file; a missing or unreadable file means
 * Spanish, and a failed save is ignored.
 */
using System.Globalization;

namespace Drarovo.Core;

public static class LocalizationCatalog
{
    /// <summary>
    /// Keys are the Spanish source strings exactly as the UI passes them, matched ordinally, so
    /// case, accents, the middle dot, the ellipsis, "\n" and the doubled backslash must all match
    /// character for character. Templates with {0} or {1} are later filled by Format, so an English
    /// value must keep the same placeholders. The entries use index initializers, which call the
    /// setter, so a repeated key does not throw: the later value silently replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["Esperando catálogo"] = "Waiting for catalog",
        ["Verificado"] = "Verified",
        ["Instalado"] = "Installed",
        ["Sin instalar"] = "Not installed",
        ["Requiere reparación"] = "Needs repair",
        ["Descargando"] = "Downloading",
        ["Reconectando"] = "Reconnecting",
        ["Verificando SHA-256"] = "Verifying SHA-256",
        ["En pausa"] = "Paused",
        ["En espera"] = "Waiting",
        ["Instalado · verificado"] = "Installed · verified",
        ["Quitar de favoritos"] = "Remove from favorites",
        ["Marcar como favorito"] = "Mark as favorite",
        ["Pausar"] = "Pause",
        ["Reanudar"] = "Resume",
        ["Aceptar"] = "OK",
        ["Cancelar"] = "Cancel",
        ["Sí"] = "Yes",
        ["Términos y privacidad"] = "Terms and privacy",
        ["Acepto los términos y la política de privacidad"] = "I accept the terms and the privacy policy",
        ["Rechazar"] = "Decline",
        ["Actualización disponible"] = "Update available",
        ["Versión disponible: {0}"] = "Available version: {0}",
        ["Esta actualización es obligatoria."] = "This update is mandatory.",
        ["Actualización opcional."] = "Optional update.",
        ["Más tarde"] = "Later",
        ["Actualizar ahora"] = "Update now",
        ["Preparando la descarga…"] = "Preparing the download…",
        ["Preparando la actualización segura…"] = "Preparing the secure update…",
        ["Descarga cancelada. El parcial verificado se conserva para reanudar."] = "Download cancelled. The verified partial file is kept to resume.",
        ["No se pudo verificar el instalador. La versión actual no se modificó."] = "The installer could not be verified. The current version was not changed.",
        ["No se pudo completar la descarga. La instalación actual sigue funcionando."] = "The download could not be completed. The current installation keeps working.",
        ["Instalador verificado con SHA-256."] = "Installer verified with SHA-256.",
        ["Cargando modelo 3D…"] = "Loading 3D model…",
        ["Arrastra para rotar · rueda del mouse para zoom"] = "Drag to rotate · mouse wheel to zoom",
        ["Auto-rotación"] = "Auto-rotation",
        ["Activa o pausa la rotación automática"] = "Starts or pauses the automatic rotation",
        ["Restablecer vista"] = "Reset view",
        ["Vuelve a la vista inicial"] = "Returns to the initial view",
        ["Seleccionar vehículo"] = "Select vehicle",
        ["Camión Evvera"] = "Evvera truck",
        ["Modelo 3D del camión Evvera"] = "3D model of the Evvera truck",
        ["[usuario]"] = "[user]",
        ["Se va a instalar una actualización de Drarovo Launcher. ¿Cerrar el launcher ahora?"] = "A Drarovo Launcher update is about to be installed. Close the launcher now?",
        ["Actualización del launcher"] = "Launcher update",
        ["Descargar"] = "Download",
        ["Actualizar"] = "Update",
        ["Quitar"] = "Remove",
        ["Instalar perfil"] = "Install profile",
        ["Mostrar visor 3D"] = "Show 3D viewer",
        ["Ocultar visor 3D"] = "Hide 3D viewer",
        ["Visor no disponible"] = "Viewer not available",
        ["Perfil Mapa Evvera"] = "Evvera Map profile",
        ["ATS · No detectado"] = "ATS · Not detected",
        ["No hay un catálogo firmado disponible."] = "No signed catalog is available.",
        ["La carpeta mod no está disponible."] = "The mod folder is not available.",
        ["La carpeta mod apunta a otra ubicación:\n{0}\n→ {1}\n¿Autorizas a Drarovo Launcher a escribir en ese destino?"] = "The mod folder points to another location:\n{0}\n→ {1}\nDo you allow Drarovo Launcher to write to that target?",
        ["Carpeta mod redirigida"] = "Redirected mod folder",
        ["Carpeta mod"] = "Mod folder",
        ["Instalar mods"] = "Install mods",
        ["Completar instalación"] = "Complete installation",
        ["Actualizar mods"] = "Update mods",
        ["Instalar y actualizar"] = "Install and update",
        ["Ya existe una carpeta del perfil Mapa Evvera. ¿Reemplazarla por la copia oficial? Se guardará un respaldo completo en profiles\\.drarovo-backup-*."] = "An Evvera Map profile folder already exists. Replace it with the official copy? A full backup will be kept in profiles\\.drarovo-backup-*.",
        ["Reemplazar perfil"] = "Replace profile",
        ["No se pudo completar la operación: {0}"] = "The operation could not be completed: {0}",
        ["Windows denegó el acceso a la carpeta del juego. ¿Reiniciar Drarovo Launcher como administrador?"] = "Windows denied access to the game folder. Restart Drarovo Launcher as administrator?",
        ["Permisos insuficientes"] = "Insufficient permissions",
        ["Se canceló el reinicio como administrador."] = "The restart as administrator was cancelled.",
        ["No se pudo reiniciar Drarovo Launcher como administrador."] = "Drarovo Launcher could not be restarted as administrator."
    };

    /// <summary>
    /// Reverse table, from English back to Spanish, used when the language is not English. It must
    /// stay below English, because static field initializers run in textual order and English would
    /// still be null here otherwise. Grouping by the English text before ToDictionary stops two
    /// sources with the same translation from throwing on a duplicate key; one of their Spanish
    /// keys is kept. Example: "Verified" maps back to "Verificado".
    /// </summary>
    private static readonly Dictionary<string, string> Spanish = English.GroupBy(pair => pair.Value, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().Key, StringComparer.Ordinal);

    /// <summary>"en" for any English tag (en, en-US, en_GB), else "es".</summary>
    public static string Normalize(string? language)
    {
        // A null, empty or all-whitespace tag becomes "", which falls through to "es". Trim also
        // strips a trailing newline read from the language file.
        var tag = language?.Trim() ?? "";
        // Worked cases: "EN_gb" gives "en", and "en-US" gives "en". "english" gives "es" because
        // it neither equals "en" nor starts with "en-" or "en_". "fr" and any other tag give "es".
        return tag.Equals("en", StringComparison.OrdinalIgnoreCase) || tag.StartsWith("en-", StringComparison.OrdinalIgnoreCase) || tag.StartsWith("en_", StringComparison.OrdinalIgnoreCase) ? "en" : "es";
    }

    /// <summary>
    /// For "en" it looks the text up in the Spanish-to-English table. For anything else it uses the
    /// English-to-Spanish table, whose keys are English, so Spanish text is never found there and
    /// comes back unchanged. A miss in either table returns the input as given. Example:
    /// ("Verified", "es") gives "Verificado".
    /// </summary>
    public static string Translate(string text, string language)
        => (Normalize(language) == "en" ? English : Spanish).TryGetValue(text, out var translated) ? translated : text;

    /// <summary>
    /// The template is translated first and the values are inserted afterwards, so the values are
    /// never looked up in the tables. Numbers and dates in the values follow the machine's current
    /// culture, not the chosen language. Example: ("Versión disponible: {0}", "en", ["1.2.0"])
    /// gives "Available version: 1.2.0". string.Format throws FormatException if the template names
    /// more values than are supplied.
    /// </summary>
    public static string Format(string template, string language, object[] values)
        => string.Format(CultureInfo.CurrentCulture, Translate(template, language), values);

    public static string LoadLanguage(string? path)
    {
        try
        {
            // A null path, or a file that does not exist, means Spanish. The file's content goes
            // through Normalize, so "en\n" or "en-US" reads as "en", and any unrecognised content
            // reads as "es".
            return path is not null && File.Exists(path) ? Normalize(File.ReadAllText(path)) : "es";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures fall back to Spanish here; other exception types are
            // not caught.
            return "es";
        }
    }

    /// <summary>
    /// The tag is normalised before writing, so the file only ever holds "en" or "es" and
    /// LoadLanguage reads back the same value.
    /// </summary>
    public static void SaveLanguage(string? path, string language)
    {
        // With no path there is nowhere to store the choice, so the call does nothing.
        if (path is null) return;
        try
        {
            // Creates the parent folder so that the first save into a folder that does not exist
            // yet succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Overwrites the whole file. If the path is an existing directory, the write fails
            // with one of the two exception types caught below and the choice is simply not saved.
            File.WriteAllText(path, Normalize(language));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
