/*
 * Reads the operations of one query from QIMS: runs the operation list statement, turns each
 * result row into export values (QimsRow, with the per-operation lookups on the same connection)
 * and hands them to OperationRows in the emah layout, as the CSV source does with its lines.
 */
using System.Data.Common;
using Calrirel.Domain;
using Calrirel.Qims.StandIn;

namespace Calrirel.Qims;

public sealed class QimsOperationSource(Func<DbConnection> connect, QimsQuery query, int plzType, TimeProvider clock)
    : IOperationSource
{
    /// <summary>Connections to the QIMS database named by the connection string.</summary>
    public static Func<DbConnection> AdsConnections(string connectionString) => () => new AdsConnection(connectionString);

    public OperationLoadResult Load(IDiagnosticLog log, Func<Operation, bool>? include = null)
    {
        using var connection = connect();
        connection.Open();
        var lookup = new QimsLookup(connection);
        var rows = new List<SourceRow>();
        using (var command = QimsSql.Operations(query, DateOnly.FromDateTime(clock.GetLocalNow().DateTime)).CreateCommand(connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var values = QimsRow.Build(reader, lookup, plzType);
                rows.Add(new SourceRow(values, values));
            }
        }

        return OperationRows.Build(rows, QimsRow.HeaderFields, emah: true, plzType, log, "QIMS " + query, include);
    }
}

/// <summary>The lookups of <see cref="IQimsLookup"/> over an open QIMS connection.</summary>
public sealed class QimsLookup(DbConnection connection) : IQimsLookup
{
    public int CountPreviousOperations(string patientRelakey, DateTime admission) =>
        Count(QimsSql.PreviousOperations(patientRelakey, admission));

    public HeartCatheter? LatestHeartCatheter(string patientRelakey, DateTime operationDate)
    {
        using var command = QimsSql.HeartCatheters(patientRelakey, operationDate).CreateCommand(connection);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new HeartCatheter(Int(reader, "VENTFUNK"), Int(reader, "LVEF")) : null;
    }

    public int CountPostInfarctionVsd(string caseRelakey) => Count(QimsSql.PostInfarctionVsd(caseRelakey));

    public IEnumerable<(string Icd10, string SecondaryCode)> Diagnoses(string operationRelakey) =>
        Read(QimsSql.Diagnoses(operationRelakey), reader => (Text(reader, 0), Text(reader, 1)));

    public IEnumerable<string> Procedures(string operationRelakey) =>
        Read(QimsSql.Procedures(operationRelakey), reader => Text(reader, 0));

    private int Count(QimsStatement statement)
    {
        using var command = statement.CreateCommand(connection);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private List<T> Read<T>(QimsStatement statement, Func<DbDataReader, T> map)
    {
        using var command = statement.CreateCommand(connection);
        using var reader = command.ExecuteReader();
        var result = new List<T>();
        while (reader.Read()) result.Add(map(reader));
        return result;
    }

    private static int Int(DbDataReader reader, string column) =>
        reader.IsDBNull(reader.GetOrdinal(column)) ? 0 : Convert.ToInt32(reader[column]);

    private static string Text(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
}

/// <summary>The QIMS queue of calculation jobs.</summary>
public static class QimsJobQueue
{
    /// <summary>Reads the queued operation keys and claims them, so that each is taken once.</summary>
    public static IReadOnlyList<string> Take(DbConnection connection)
    {
        var keys = new List<string>();
        using (var command = QimsSql.QueuedJobs.CreateCommand(connection))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read()) keys.Add(reader.GetString(0));
        }

        if (keys.Count > 0)
        {
            using var take = QimsSql.TakeJobs(keys).CreateCommand(connection);
            take.ExecuteNonQuery();
        }

        return keys;
    }
}
