/*
 * Builds a list of candidate American Truck Simulator install folders from Steam root folders. For
 * each root it adds the game folder under that root's own steamapps, then the same folder under
 * every library path listed in libraryfolders.vdf. Paths are made absolute and kept once each in
 * first-seen order, compared without regard to case.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Drarovo.Core;

public static class SteamLibraryDiscovery
{
    private static readonly Regex LibraryPath = new("\"path\"\\s+\"([^\"]+)\"",RegexOptions.Compiled|RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> GameDirectories(IEnumerable<string> steamRoots,Action<string,string,Exception>? onError=null)
    {
        var result=new List<string>();
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Path.GetFullPath rejects some paths, and these are skipped silently so one bad entry
        // never stops the scan.
        void Add(string path)
        {
            try
            {
                var full=Path.GetFullPath(path);
                if(seen.Add(full)) result.Add(full);
            }
            catch(Exception ex) when(ex is ArgumentException or IOException or NotSupportedException)
            {
            }
        }
        foreach(var root in steamRoots.Where(p=>!string.IsNullOrWhiteSpace(p))){
            Add(Path.Combine(root,"steamapps","common","American Truck Simulator"));
            var libraryFile=Path.Combine(root,"steamapps","libraryfolders.vdf");
            try
            {
                // A missing library file is normal, so the loop moves to the next root without
                // calling onError; other read failures go to onError, and the root's own folder
                // stays in the list.
                try{File.GetAttributes(libraryFile);}
                catch(Exception ex) when(ex is FileNotFoundException or DirectoryNotFoundException){continue;}
                foreach(Match match in LibraryPath.Matches(File.ReadAllText(libraryFile)))
                    Add(Path.Combine(match.Groups[1].Value.Replace(@"\\",@"\",StringComparison.Ordinal),"steamapps","common","American Truck Simulator"));
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                onError?.Invoke("Leer bibliotecas de Steam",libraryFile,ex);
            }
        }
        return result;
    }
}
