/*
 * Turns a caller-supplied local data root into the path of an on-disk copy of the embedded,
 * compressed database. It validates the root, then passes this assembly, the resource name and a
 * CALRIREL subfolder of the root to a shared extraction helper.
 */
using System;
using System.IO;
using Calrirel.Domain;

namespace Calrirel.Specification;

/// <summary>
/// The <c>spec.db</c> SQLite database. It is embedded gzip-compressed and extracted to disk
/// before it is opened.
/// </summary>
public static class SpecificationDatabase
{
    /// <summary>The manifest name of the embedded, compressed specification database.</summary>
    public const string EmbeddedResourceName = "Calrirel.Specification.Resources.spec.db.gz";

    /// <summary>
    /// Extracts the embedded specification database to its per-user home, <c>&lt;local app
    /// data&gt;\CALRIREL\spec.db</c>, and returns the path of the live copy.
    /// </summary>
    public static string EnsureExtracted(string localAppDataRoot)
    {
        // A null, empty or whitespace root throws here, before any folder path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(localAppDataRoot);

        return EmbeddedResourceExtraction.Extract(
            typeof(SpecificationDatabase).Assembly,
            EmbeddedResourceName,
            Path.Combine(localAppDataRoot, "CALRIREL"),
            "spec");
    }
}
