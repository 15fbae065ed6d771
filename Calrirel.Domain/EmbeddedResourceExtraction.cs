/*
 * Writes an embedded resource of an assembly to disk, so that it can be opened as a file. A
 * resource whose name ends in .gz is decompressed on the way.
 */
using System.IO.Compression;
using System.Reflection;

namespace Calrirel.Domain;

public static class EmbeddedResourceExtraction
{
    /// <summary>
    /// Writes the resource into <paramref name="folder"/> as <paramref name="name"/> with the
    /// resource's extension (spec.db.gz gives spec.db) and returns the file's path.
    /// </summary>
    public static string Extract(Assembly assembly, string resourceName, string folder, string name)
    {
        var compressed = resourceName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
        var extension = Path.GetExtension(compressed ? resourceName[..^3] : resourceName);
        var target = Path.Combine(folder, name + extension);
        using var resource = assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException("Eingebettete Ressource fehlt: " + resourceName);
        Directory.CreateDirectory(folder);
        using var input = compressed ? new GZipStream(resource, CompressionMode.Decompress) : resource;
        using (var output = File.Create(target))
        {
            input.CopyTo(output);
        }

        return target;
    }
}
