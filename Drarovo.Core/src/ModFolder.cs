/*
 * Works out whether a game root's mod folder may be written to, and where. Describe sorts the
 * folder into Plain, Refused or Redirected by checking for a reparse point, resolving its link
 * target and rejecting chained links and targets inside or above the root. Resolve turns that
 * verdict into a write path or an exception. For a Redirected folder the caller gets the user's
 * consent, stores it with ModFolderAuthorization.Save, and on later runs passes the value returned
 * by Load back into Describe or Resolve.
 */
using System.Text.Json;

namespace Drarovo.Core;

/// <summary>
/// Verdict from Describe: Target stays null unless a link target was read, Authorized is true only
/// for a Redirected folder whose target matches the stored approval, and Reason is the text shown
/// to the user.
/// </summary>
public sealed record ModFolderState(
    ModFolderKind Kind,
    string ModPath,
    string? Target,
    bool Authorized,
    string Reason);

/// <summary>
/// El usuario debe autorizar explícitamente el destino resuelto (la primera vez o si cambia);
/// para eso el llamador lee <see cref="RedirectedModFolderException.ModPath"/> y
/// <see cref="RedirectedModFolderException.Target"/>, obtiene consentimiento en la interfaz, y
/// guarda la autorización con <see cref="ModFolderAuthorization.Save"/>.
/// </summary>
public sealed class RedirectedModFolderException : IOException
{
    /// <summary>
    /// The link path under the game root; Target is the fully resolved destination the user is
    /// asked to approve.
    /// </summary>
    public string ModPath { get; }
    public string Target { get; }

    public RedirectedModFolderException(string modPath, string target, string reason) : base(reason)
    {
        ModPath = modPath;
        Target = target;
    }
}

public static class ModFolder
{
    public static ModFolderState Describe(string root, string? authorizedTarget)
    {
        // Trimming the trailing separator makes "C:\Games\ATS\" and "C:\Games\ATS" compare equal
        // in the containment checks below.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var modPath = Path.Combine(rootFull, "mod");

        // A missing folder is reported as Plain, so Resolve still returns its path.
        if (!Directory.Exists(modPath))
            return new(ModFolderKind.Plain, modPath, null, false, "La carpeta mod no existe todavía.");

        var info = new DirectoryInfo(modPath);
        var attrs = info.Attributes;
        if ((attrs & FileAttributes.ReparsePoint) == 0)
            return new(ModFolderKind.Plain, modPath, null, false, "Carpeta mod normal.");

        // A reparse point with no readable link target is either refused by
        // SafePath.IsRefusedReparse or treated as an ordinary folder.
        if (info.LinkTarget == null)
        {
            if (SafePath.IsRefusedReparse(attrs, null))
                return new(ModFolderKind.Refused, modPath, null, false,
                    "Punto de redirección desconocido sin destino.");
            return new(ModFolderKind.Plain, modPath, null, false,
                "Carpeta mod en la nube (OneDrive).");
        }

        string target;
        try
        {
            // Follows one hop only, so a chain shows as a target that is itself a link, and falls
            // back to the immediate link text if that yields null.
            target = Path.GetFullPath(
                (info.ResolveLinkTarget(returnFinalTarget: false)?.FullName)
                ?? info.LinkTarget);
        }
        catch (IOException ex)
        {
            return new(ModFolderKind.Refused, modPath, info.LinkTarget, false,
                $"No se pudo resolver el destino: {ex.Message}");
        }

        target = target.TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(target))
            return new(ModFolderKind.Refused, modPath, target, false,
                "El destino no existe o no es una carpeta.");

        var targetInfo = new DirectoryInfo(target);
        // Rejects a target that is itself a reparse point, so links are never chained.
        if ((targetInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            return new(ModFolderKind.Refused, modPath, target, false,
                "El destino final también es un enlace; no se permite encadenar enlaces.");
        // The separator suffix keeps a sibling such as C:\Games\ATS2 from counting as inside
        // C:\Games\ATS, while C:\Games\ATS\mods is refused.
        if (string.Equals(target, rootFull, StringComparison.OrdinalIgnoreCase) ||
            target.StartsWith(rootFull + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            return new(ModFolderKind.Refused, modPath, target, false,
                "El destino está dentro de la carpeta de ATS.");
        // A target above the root is refused: with root C:\Games\ATS and target C:\Games, the root
        // starts with "C:\Games\", so writes through the link would reach back into the game
        // folder.
        if (rootFull.StartsWith(target + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            return new(ModFolderKind.Refused, modPath, target, false,
                "El destino contiene la carpeta de ATS (bucle).");

        // The stored approval is normalized the same way as target, so if the link now points
        // elsewhere the comparison fails and consent is asked again.
        var alreadyAuthorized = authorizedTarget != null &&
                                string.Equals(Path.GetFullPath(authorizedTarget)
                                    .TrimEnd(Path.DirectorySeparatorChar), target,
                                    StringComparison.OrdinalIgnoreCase);
        return new(ModFolderKind.Redirected, modPath, target, alreadyAuthorized,
            alreadyAuthorized ? "Destino autorizado por el usuario."
                              : "Requiere autorización del usuario.");
    }

    /// <summary>
    /// Destino de escritura para la carpeta mod, o lanza. Un enlace autorizado hace válido
    /// también todo lo que hay debajo (las escrituras se resuelven a través del enlace y la
    /// protección por punto de montaje queda anulada — consciente, y por eso es opt-in), así que
    /// el destino para el resto de la sesión se registra como raíz de confianza.
    /// </summary>
    public static string Resolve(string root, string? authorizedTarget)
    {
        var state = Describe(root, authorizedTarget);
        switch (state.Kind)
        {
            case ModFolderKind.Plain:
                return state.ModPath;
            // Trusting the target lets later writes below it pass, since they resolve through the
            // link.
            case ModFolderKind.Redirected when state.Authorized:
                SafePath.TrustRoot(state.Target!);
                return state.Target!;
            case ModFolderKind.Redirected:
                // Carries the link and target so the caller can ask for consent.
                throw new RedirectedModFolderException(state.ModPath, state.Target!, state.Reason);
            default:
                // Refused folders, and any other kind, end here with the reason and path in the
                // message.
                throw new IOException(
                    $"Se rechazó la carpeta mod: {state.Reason} Ruta: \"{state.ModPath}\".");
        }
    }
}

/// <summary>
/// Autorización persistente de destinos de mod por raíz de ATS. Guarda lo que el usuario
/// aprobó; si el destino cambia, la autorización deja de valer y se vuelve a preguntar.
/// </summary>
public static class ModFolderAuthorization
{
    /// <summary>
    /// Returns the approved target for this root, or null when the store file is missing or has no
    /// matching entry; if several entries match, the last one wins.
    /// </summary>
    public static string? Load(string storePath, string root)
    {
        if (!File.Exists(storePath))
            return null;
        var list = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(storePath)) ?? [];
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        return list.LastOrDefault(e => string.Equals(
            Path.GetFullPath(e.Root).TrimEnd(Path.DirectorySeparatorChar),
            fullRoot, StringComparison.OrdinalIgnoreCase))?.Target;
    }

    public static void Save(string storePath, string root, string target)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var list = File.Exists(storePath)
            ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(storePath)) ?? []
            : [];
        // Dropping earlier entries for the same root keeps one approval per root.
        list.RemoveAll(e => string.Equals(
            Path.GetFullPath(e.Root).TrimEnd(Path.DirectorySeparatorChar),
            fullRoot, StringComparison.OrdinalIgnoreCase));
        list.Add(new(fullRoot, Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar),
            DateTimeOffset.UtcNow.ToString("O")));
        Directory.CreateDirectory(Path.GetDirectoryName(storePath)!);
        // Writing to a side file and moving it over the store means a failed write leaves the
        // previous store in place.
        var tmp = storePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, storePath, overwrite: true);
    }

    private sealed record Entry(string Root, string Target, string AuthorizedUtc);
}
