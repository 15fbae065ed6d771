/*
 * Runs QimsOperationSource, QimsJobQueue and QimsWriteBack against a fresh SQLite database that
 * QimsDb builds from qims.sql for each test. The assertions pin values that the seed rows produce:
 * lookups folded into operations, query filters narrowing the result, tolerance of padded, short
 * or null column values, claiming of queued jobs, and the write-back of codes together with
 * interface rows.
 */
using Calrirel.Domain;
using Calrirel.Qims;

namespace Calrirel.Tests;

public class QimsTests
{
    /// <summary>
    /// Load takes today's date from this clock. The Today query in FiltersNarrowTheQuery is
    /// expected to find nothing, which holds only while no seeded op_datum falls on the real
    /// current date.
    /// </summary>
    private static readonly TimeProvider Clock = TimeProvider.System;

    [Fact]
    public void PeriodQueryLoadsOperationsWithLookups()
    {
        using var qims = new QimsDb();
        var log = new ListLog();
        // The range from 1 March to 30 April 2026 contains the first case's operation of 15 March.
        var query = new QimsQuery.Range(new DateOnly(2026, 3, 1), new DateOnly(2026, 4, 30));

        var loaded = new QimsOperationSource(qims.Connect, query, 0, Clock).Load(log);

        // The collected log is the failure message, so a failed load shows its diagnostics.
        Assert.True(loaded.Succeeded, string.Join("\n", log.Messages));
        Assert.Equal(QimsRow.HeaderFields, loaded.HeaderFields);
        var first = Assert.Single(loaded.Cases[0].Operations);
        // OperationDateTime is cut to 12 characters (yyyyMMddHHmm), so any seconds in the stored
        // value do not affect the comparison.
        Assert.Equal(("2001", "5-376.20;8-851.00", "202603151030"), (first.CaseNumber, first.OpsCodes, first.OperationDateTime[..12]));
        Assert.Equal(("Muster", "N", "P0000001F000000001O000000001"), (first.Name, first.Emah, first.OperationId));
        // PreviousOperations and the limited dysfunction flag come from the per-operation lookups
        // that QimsLookup runs on the same connection.
        Assert.Equal("1", first.PreviousOperations);
        Assert.Equal("1", first.LeftVentricularDysfunctionLimited);
        // Cases are addressed by position, so this relies on the order in which OperationRows
        // returns them.
        Assert.True(loaded.Cases[1].Deceased);
        Assert.Equal(2, loaded.Cases[1].Operations.Count);
        Assert.Equal("1", loaded.Cases[1].Operations[0].Emergency);
    }

    [Fact]
    public void FiltersNarrowTheQuery()
    {
        using var qims = new QimsDb();
        var log = new ListLog();

        // The three loads share one log, and the message checked at the end comes from the Today
        // load. The source name passed on is "QIMS " plus the query, which is why StartsWith is
        // used.
        var byOperator = new QimsOperationSource(qims.Connect, new QimsQuery.OperationYear(2026, new QimsFilter.Operator(8)), 0, Clock).Load(log);
        var byMonth = new QimsOperationSource(qims.Connect, new QimsQuery.WholeYear(2026, new QimsFilter.Month(3)), 0, Clock).Load(log);
        var none = new QimsOperationSource(qims.Connect, new QimsQuery.Today(), 0, Clock).Load(log);

        Assert.Equal("5-324.71", Assert.Single(Assert.Single(byOperator.Cases).Operations).OpsCodes);
        Assert.Equal("2001", Assert.Single(byMonth.Cases).CaseNumber);
        Assert.False(none.Succeeded);
        Assert.Contains(log.Messages, m => m.StartsWith("Eingabedatei enthält keine Datenzeilen: QIMS"));
    }

    [Fact]
    public void RowValuesToleratePaddingShortTelephoneAndMissingDate()
    {
        using var qims = new QimsDb();
        // Three updates in one command text: a padded GEP_OP, a three-character telephone value,
        // and a NULL operation date for the second operation.
        qims.Execute("UPDATE QS_BASE SET GEP_OP = ' 92 ' WHERE relakey = 'P0000002F000000001';"
            + "UPDATE QS_STAMM SET pat_telfon = '+43' WHERE relakey = 'P0000002';"
            + "UPDATE QS_OP SET op_datum = NULL WHERE relakey = 'P0000002F000000001O000000002'");
        var query = new QimsQuery.OperationKeys(["P0000002F000000001O000000001", "P0000002F000000001O000000002"]);

        // With plzType 2, the case's PostalCode is taken as "+43", as the next assertion shows.
        var loaded = new QimsOperationSource(qims.Connect, query, 2, Clock).Load(new ListLog());

        var @case = Assert.Single(loaded.Cases);
        Assert.Equal("+43", @case.PostalCode);
        Assert.Equal(2, @case.Operations.Count);
        Assert.All(@case.Operations, op => Assert.Equal(("1", "1"), (op.ThoracicAortaProcedure, op.ExtracardiacArteriopathy)));
        // A NULL op_datum yields an empty OperationDateTime instead of failing the row.
        Assert.Contains(@case.Operations, op => op.OperationDateTime == "");
    }

    [Fact]
    public void QueuedJobsAreTakenOnce()
    {
        using var qims = new QimsDb();
        using var connection = qims.Connect();
        connection.Open();

        Assert.Equal(["P0000001F000000001O000000001"], QimsJobQueue.Take(connection));
        // The second Take on the same connection finds nothing, which shows the first call's claim
        // was stored.
        Assert.Empty(QimsJobQueue.Take(connection));
    }

    [Fact]
    public void WriteBackStoresCodesAndInterfaceRows()
    {
        using var qims = new QimsDb();
        var op = new Operation { OperationId = "P0000001F000000001O000000001", ItemMain = "57.1", ItemThorax = "" };
        var unchanged = new Operation { OperationId = "P0000002F000000001O000000001", ItemMain = "102.2", OldThgLstk = "102.2" };
        // "kurz" matches no seeded relakey, and the first logged message is expected to come from
        // this operation.
        var broken = new Operation { OperationId = "kurz" };
        var log = new ListLog();
        using (var connection = qims.Connect())
        {
            connection.Open();
            QimsWriteBack.Write(connection, [new Case { Operations = [op, broken] }, new Case { Operations = [unchanged] }],
                saveThgTrigger: true, Clock, log);
        }

        Assert.Equal("57.1", qims.Execute("SELECT THG_LSTK FROM QS_OP WHERE relakey = 'P0000001F000000001O000000001'"));
        Assert.Equal("102.2", qims.Execute("SELECT THG_LSTK FROM QS_OP WHERE relakey = 'P0000002F000000001O000000001'"));
        // The changed operation gets three hl7_tran rows; the unchanged one, whose OldThgLstk
        // already equals ItemMain, gets none.
        Assert.Equal(3L, qims.Execute("SELECT COUNT(*) FROM hl7_tran WHERE relakey = 'P0000001F000000001O000000001'"));
        Assert.Equal(0L, qims.Execute("SELECT COUNT(*) FROM hl7_tran WHERE relakey = 'P0000002F000000001O000000001'"));
        Assert.Equal("Fehler beim Schreiben der Daten ins THGQIMS", log.Messages[0]);
    }
}
