/*
 * Serves item codes, export field definitions and postal-code-to-state lookups from one read-only
 * SQLite connection opened at construction. Each lookup first checks its own per-store dictionary
 * and queries the database only on a miss, so repeated calls for the same kind or postal code
 * reuse the first answer. A result is cached only after its whole query has succeeded. Dispose
 * closes the connection and clears its pool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Calrirel.Domain;
using Microsoft.Data.Sqlite;

namespace Calrirel.Specification;

/// <summary>
/// An <see cref="ISpecificationStore"/> reading <c>spec.db</c>. Catalogues and regional data
/// are loaded lazily and cached per store.
/// </summary>
public sealed class SqliteSpecificationStore : ISpecificationStore, IDisposable
{
    /// <summary>
    /// Opened in the constructor and shared by every query until Dispose.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Per-kind caches; each list is built on the first call for its kind, and that same instance
    /// is returned afterwards.
    /// </summary>
    private readonly Dictionary<StatisticKind, IReadOnlyList<SpecificationItem>> _items = new();
    private readonly Dictionary<StatisticKind, IReadOnlyList<ExportFieldDefinition>> _exportFields = new();
    /// <summary>
    /// Null results are cached too, so a postal code with no Plz row is queried only once; keys
    /// compare by exact ordinal text.
    /// </summary>
    private readonly Dictionary<string, string?> _bundeslaender = new(StringComparer.Ordinal);

    /// <summary>Opens the specification database for reading.</summary>
    public SqliteSpecificationStore(string databasePath)
    {
        // Mode=ReadOnly opens the existing file without write access.
        _connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly");
        _connection.Open();
    }

    /// <summary>
    /// Opens the embedded specification database after extracting it to the per-user home
    /// (see <see cref="SpecificationDatabase.EnsureExtracted"/>).
    /// </summary>
    public static SqliteSpecificationStore OpenExtracted(string localAppDataRoot) =>
        new(SpecificationDatabase.EnsureExtracted(localAppDataRoot));

    /// <inheritdoc />
    public IReadOnlyList<SpecificationItem> GetItems(StatisticKind kind)
    {
        if (_items.TryGetValue(kind, out IReadOnlyList<SpecificationItem>? cached))
        {
            return cached;
        }

        // The statistic column is matched against the kind's literal text form in both queries
        // below.
        string literal = kind.ToLiteral();
        var codes = new Dictionary<string, List<SpecificationKode>>(StringComparer.Ordinal);
        using (SqliteCommand command = _connection.CreateCommand())
        {
            // Codes are read first and grouped by item name; ordering by ord keeps each item's
            // codes in their stored sequence.
            command.CommandText =
                "SELECT itemName, kode1, kode2 FROM ItemKode WHERE statistic = $statistic ORDER BY itemName, ord";
            command.Parameters.AddWithValue("$statistic", literal);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string itemName = reader.GetString(0);
                if (!codes.TryGetValue(itemName, out List<SpecificationKode>? group))
                {
                    codes[itemName] = group = new List<SpecificationKode>();
                }

                group.Add(new SpecificationKode(
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2)));
            }
        }

        var items = new List<SpecificationItem>();
        using (SqliteCommand command = _connection.CreateCommand())
        {
            // The Item rows drive the result, so items come back sorted by name, and code rows
            // whose itemName has no Item row are dropped.
            command.CommandText = "SELECT name FROM Item WHERE statistic = $statistic ORDER BY name";
            command.Parameters.AddWithValue("$statistic", literal);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string name = reader.GetString(0);
                // An item with no code rows gets an empty list rather than null.
                items.Add(new SpecificationItem(name, codes.TryGetValue(name, out List<SpecificationKode>? itemCodes) ? itemCodes : new List<SpecificationKode>()));
            }
        }

        _items[kind] = items;
        return items;
    }

    /// <inheritdoc />
    public IReadOnlyList<ExportFieldDefinition> GetExportFields(StatisticKind kind)
    {
        if (_exportFields.TryGetValue(kind, out IReadOnlyList<ExportFieldDefinition>? cached))
        {
            return cached;
        }

        string literal = kind.ToLiteral();
        var fields = new List<ExportFieldDefinition>();
        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.CommandText =
                "SELECT name, kind, description, excelSheet, cellNormal, cellDeceased " +
                "FROM ExportField WHERE statistic = $statistic ORDER BY name";
            command.Parameters.AddWithValue("$statistic", literal);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string name = reader.GetString(0);
                // Only the kind column is parsed strictly. Description and both cell columns may
                // be NULL, and excelSheet is read as an integer.
                fields.Add(new ExportFieldDefinition(
                    name,
                    ParseKind(name, reader.GetString(1)),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.GetInt32(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5)));
            }
        }

        _exportFields[kind] = fields;
        return fields;
    }

    /// <inheritdoc />
    public string? GetBundesland(string postalCode)
    {
        // A cached null is returned here as well, because TryGetValue succeeds for a stored null.
        if (_bundeslaender.TryGetValue(postalCode, out string? cached))
        {
            return cached;
        }

        string? bundesland;
        using (SqliteCommand command = _connection.CreateCommand())
        {
            // If several rows share a postal code, the lowest ord wins; for example, rows ord 2
            // 'A' and ord 1 'B' give 'B'.
            command.CommandText = "SELECT land FROM Plz WHERE postalCode = $postalCode ORDER BY ord LIMIT 1";
            command.Parameters.AddWithValue("$postalCode", postalCode);
            // ExecuteScalar yields null when there is no row and DBNull for a NULL land, and the
            // as cast turns both into null before they are cached.
            _bundeslaender[postalCode] = bundesland = command.ExecuteScalar() as string;
        }

        return bundesland;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // After this, lookups answered from the caches still return their lists, while a cache
        // miss would query a closed connection.
        _connection.Dispose();

        // Release the file handle eagerly rather than leaving it pooled.
        SqliteConnection.ClearPool(_connection);
    }

    /// <summary>
    /// Maps the stored text to the enum by exact, case-sensitive match. Any other value, such as
    /// 'normal', throws an exception naming the row. A single bad row therefore fails the whole
    /// GetExportFields call, and nothing is cached for that kind.
    /// </summary>
    private static ExportFieldKind ParseKind(string name, string stored) => stored switch
    {
        "Normal" => ExportFieldKind.Normal,
        "NormalVerstorben" => ExportFieldKind.NormalVerstorben,
        "Kongenital1" => ExportFieldKind.Kongenital1,
        "NichtZugeordnet" => ExportFieldKind.NichtZugeordnet,
        _ => throw new InvalidDataException($"ExportField row '{name}' carries the unknown aggregation kind '{stored}'."),
    };
}
