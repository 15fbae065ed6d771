/*
 * Test helpers. ListLog collects messages. TempDir owns a unique folder per instance. Spec opens
 * the extracted specification store and locates sample.csv. QimsDb seeds a private SQLite database
 * from qims.sql and opens connections to it the way the production code does.
 */
using Calrirel.Domain;
using Calrirel.Specification;

namespace Calrirel.Tests;

/// <summary>Collects log messages in memory.</summary>
internal sealed class ListLog : IDiagnosticLog
{
    public List<string> Messages { get; } = [];
    public void Info(string message) => Messages.Add(message);
    public void Error(string message) => Messages.Add(message);
}

/// <summary>A fresh temporary folder per test.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory creates a new folder with a unique name, so parallel tests do not
    /// collide.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("calrirel").FullName;
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal static class Spec
{
    /// <summary>
    /// Each test extracts its own copy of the database into its temp folder.
    /// </summary>
    public static SqliteSpecificationStore Open(TempDir dir) => SqliteSpecificationStore.OpenExtracted(dir.Path);

    public static string Sample => System.IO.Path.Combine(AppContext.BaseDirectory, "sample.csv");
}

/// <summary>A QIMS stand-in database in a temporary folder, seeded from stubs/qims.sql.</summary>
internal sealed class QimsDb : IDisposable
{
    private readonly TempDir _dir = new();

    public QimsDb()
    {
        ConnectionString = "Data Source=" + _dir.Combine("qims.db");
        // SQLite creates qims.db on the first open; the whole seed script runs as one command
        // text.
        Execute(File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "qims.sql")));
    }

    public string ConnectionString { get; }

    /// <summary>
    /// Each call of the returned factory opens a new connection, as QimsOperationSource expects.
    /// </summary>
    public Func<System.Data.Common.DbConnection> Connect => Calrirel.Qims.QimsOperationSource.AdsConnections(ConnectionString);

    public object? Execute(string sql)
    {
        using var connection = Connect();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns the first column of the first row; SQLite integers come back as long, hence 3L
        // and 0L in the assertions.
        return command.ExecuteScalar();
    }

    public void Dispose()
    {
        // Clears pooled connections so that no handle keeps qims.db open while the folder is
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }
}
