/*
 * Builds the positional SQL statements for the Advantage QIMS database and runs the write-back of
 * calculated codes through one DbConnection. QimsSql only assembles statement text with its values
 * in the same order as its ? marks, and QimsWriteBack executes them. The operation list joins each
 * operation row to its case and patient rows on the first 18 and 8 characters of its key.
 * Write-back always stores an operation's codes. It touches the hl7_tran rows only when the
 * trigger is enabled and the upper-cased main code differs from OldThgLstk, and then it handles
 * three owners in separately guarded blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Calrirel.Domain;

namespace Calrirel.Qims;

/// <summary>
/// Statements for the Advantage QIMS database.
/// </summary>
public static class QimsSql
{
    /// <summary>
    /// Shared column list and joins for both halves of the operations UNION; it ends after the
    /// joins so a WHERE can be appended. Most columns are wrapped in ifnull(...,0), so NULLs come
    /// back as 0.
    /// </summary>
    private const string Select =
        """
        SELECT qs_stamm.relakey as qs_stamm_relakey, qs_stamm.geschlecht,qs_stamm.plzneu, qs_stamm.geb_datum,qs_stamm.name,
        qs_stamm.vorname, qs_stamm.pat_telfon, qs_base.relakey as qs_base_relakey, qs_base.anf_datum, ifnull(qs_base.aufn_num2,0) as aufn_num2,
        ifnull(qs_base.ent_gr_kl,0) as ent_gr_kl, beglcopd,qs_base.A_PAVK_E, qs_base.BEGLCERVA,qs_base.A_AOANEU, qs_base.A_SOART, qs_base.GEP_OP,ifnull(qs_base.HERZVOROP,0) as HERZVOROP,
        ifnull(qs_base.A_NEURE_R,0) as A_NEURE_R,qs_base.HVOP_KLJN,ifnull(qs_base.KREA_PRAE,0) as KREA_PRAE
        ,ifnull(qs_base.INFEKT,0) as INFEKT, ifnull(qs_base.INFEKT2,0) as INFEKT2, ifnull(qs_base.INFEKT3,0) as INFEKT3,ifnull(qs_base.A_SCHOC_R,0) as A_SCHOC_R,ifnull(qs_base.A_REAN_R,0) as A_REAN_R,qs_base.A_PBEAT,
        qs_base.M_INOTROP,ifnull(qs_base.BG_HRHY_R,0) as BG_HRHY_R,qs_base.M_NITRATI,
        ifnull(qs_base.LVEF,0) as LVEF ,ifnull(qs_base.A_INFA_R,0) as A_INFA_R ,qs_base.A_PUHYP,
        ifnull(qs_base.herzvoanz,0) as herzvoanz,ifnull(qs_base.NYHA_KORO,0) as NYHA_KORO,ifnull(qs_base.lvef,0)  ,
        ifnull(qs_base.ventfunk,0) as ventfunk,ifnull(qs_base.BG_DIABET,0) as BG_DIABET, ifnull(qs_base.krea_mmol,0) as krea_mmol, qs_op.relakey as qs_op_relakey, qs_op.op_datum,
        ifnull(qs_op.op_anf,0) as op_anf,ifnull(
        qs_op.dringlich,0) as dringlich, ifnull(qs_op.komp_Eing,0) as komp_Eing, ifnull(qs_op.hh_code,0) as hh_code,ifnull(
        qs_op.op__grupp,0) as op__grupp, qs_base.tg_kindop, qs_op.op_kindop, qs_op.thg_lstk
        FROM
        QS_OP INNER JOIN QS_BASE ON QS_BASE.RELAKEY = LEFT(QS_OP.RELAKEY,18)  INNER JOIN   QS_STAMM ON QS_STAMM.RELAKEY = LEFT(QS_OP.RELAKEY,8)
        """;

    /// <summary>
    /// The operation list for a query. Parameters are bound by position, so the values are added in
    /// the order of their <c>?</c>s; both halves of the UNION ALL bind the same values.
    /// </summary>
    public static QimsStatement Operations(QimsQuery query, DateOnly today)
    {
        // Each query shape yields its WHERE text, its values in ? order and the filter to apply.
        // SinceToday, Today and OperationKeys pass null, so no extra condition is added for them.
        // Date bounds are inclusive midnights; for example, an OffsetDays of -7 gives op_datum >=
        // seven days before today.
        var (where, values, filter) = query switch
        {
            QimsQuery.Range range =>
                Where(" WHERE qs_op.op_datum >= ? AND qs_op.op_datum <= ?", range.Filter,
                    Date(range.From), Date(range.To)),
            QimsQuery.OperationYear year =>
                Where(" WHERE YEAR(qs_op.op_datum) =?", year.Filter, year.Year),
            QimsQuery.WholeYear whole =>
                Where(" WHERE qs_op.op_datum >= ? AND qs_op.op_datum <= ?", whole.Filter,
                    Date(new DateOnly(whole.Year, 1, 1)), Date(new DateOnly(whole.Year, 12, 31))),
            QimsQuery.SinceToday since =>
                Where(" WHERE qs_op.op_datum >=?", null, Date(today.AddDays(since.OffsetDays))),
            QimsQuery.YearToEndOfLastMonth untilLastMonth =>
                Where(" WHERE qs_op.op_datum >= ? AND qs_op.op_datum <= ?", untilLastMonth.Filter,
                    Date(new DateOnly(untilLastMonth.Year, 1, 1)), Date(EndOfLastMonthIn(untilLastMonth.Year, today))),
            QimsQuery.Today =>
                Where(" WHERE qs_op.op_datum = CURDATE()", filter: null),
            QimsQuery.OperationKeys keys =>
                Where(" WHERE left(qs_op.relakey,28) IN(" + string.Join(',', keys.Relakeys.Select(_ => "?")) + ") ",
                    filter: null, keys.Relakeys.Cast<object>().ToArray()),
            _ => throw new ArgumentOutOfRangeException(nameof(query), query, null),
        };

        // The filter's condition is appended after the query's own ?s and its value after the
        // query's values, so the binding order still matches. A null or any other filter adds
        // nothing.
        switch (filter)
        {
            case QimsFilter.Operator surgeon:
                where += " and qs_op.operateur = ?";
                values.Add(surgeon.Id);
                break;
            case QimsFilter.Month month:
                where += " and month(qs_op.op_datum) = ?";
                values.Add(month.Value);
                break;
        }

        var select = Select + where;

        // The two halves split the rows on whether the operation's 28-character key equals
        // QS_BASE.H_LEI_REL, and the second half also takes a NULL H_LEI_REL. Both halves carry
        // the same ?s, so the values are bound twice: a Range with an Operator filter binds [from,
        // to, id, from, to, id].
        return new QimsStatement(
            select + " AND LEFT(QS_OP.RELAKEY,28) = QS_BASE.H_LEI_REL  UNION ALL " + select
                + " AND (LEFT(QS_OP.RELAKEY,28) <> QS_BASE.H_LEI_REL OR QS_BASE.H_LEI_REL IS NULL) ",
            [.. values, .. values]);
    }

    /// <summary>
    /// Copies the params into a new List so that a filter value can still be added to it.
    /// </summary>
    private static (string Where, List<object> Values, QimsFilter? Filter) Where(
        string where, QimsFilter? filter, params object[] values) => (where, [.. values], filter);

    /// <summary>
    /// Midnight of the day, so an upper bound of &lt;= matches only rows stored at exactly midnight
    /// on that day.
    /// </summary>
    private static DateTime Date(DateOnly date) => date.ToDateTime(TimeOnly.MinValue);

    private static DateOnly EndOfLastMonthIn(int year, DateOnly today)
    {
        // The last day of last month, moved into the given year.
        var lastMonth = new DateOnly(today.Year, today.Month, 1).AddDays(-1);

        // The day is clamped to the month's length in the target year: in March of a leap year,
        // lastMonth is 29 February, which becomes the 28th in a non-leap year. In January,
        // lastMonth is 31 December, so the range runs to the end of the given year.
        return new DateOnly(year, lastMonth.Month, Math.Min(lastMonth.Day, DateTime.DaysInMonth(year, lastMonth.Month)));
    }

    /// <summary>The job queue: every NEW calculation job.</summary>
    public static QimsStatement QueuedJobs { get; } = new(
        "SELECT RELAKEY FROM TR_TRAN WHERE TYP='CALTHG' AND STATUS = 'NEW'");

    // --- per-operation lookups --------------------------------------------------------------

    public static QimsStatement PreviousOperations(string patientRelakey, DateTime admission) => new(
        "SELECT COUNT(*) AS ANZAHL FROM QS_OPVOR WHERE RELAKEY =? AND DATUM <?",
        patientRelakey, admission.Date);

    /// <summary>
    /// Looks only at catheters within the year before the operation, excluding the day exactly one
    /// year earlier and including the operation day, with the newest first.
    /// </summary>
    public static QimsStatement HeartCatheters(string patientRelakey, DateTime operationDate) => new(
        "SELECT HK_DATUM, LVEF, VENTFUNK FROM QS_HK WHERE RELAKEY =? AND HK_DATUM <=? AND HK_DATUM > ?"
        + " ORDER BY HK_DATUM DESC",
        patientRelakey, operationDate.Date, operationDate.Date.AddYears(-1));

    /// <summary>
    /// Matches on the 18-character case prefix, so diagnoses of every operation in the case are
    /// counted.
    /// </summary>
    public static QimsStatement PostInfarctionVsd(string caseRelakey) => new(
        "SELECT COUNT(*) AS ANZAHL FROM QS_DGALL WHERE LEFT(RELAKEY,18) =? AND DGN_TYP ='10' AND DGN_ICD10='I23.8'",
        caseRelakey);

    public static QimsStatement Diagnoses(string operationRelakey) => new(
        "SELECT DGN_ICD10,SEK_KODE FROM QS_DGALL WHERE RELAKEY =? ", operationRelakey);

    public static QimsStatement Procedures(string operationRelakey) => new(
        "SELECT OPS_301 FROM QS_LEALL WHERE RELAKEY =? ", operationRelakey);

    // --- the bulk job ------------------------------------------------------------------------

    /// <summary>
    /// Claims the queued calculation jobs by blanking their status, so that they are not read a
    /// second time.
    /// </summary>
    public static QimsStatement TakeJobs(IReadOnlyList<string> relakeys) => new(
        "UPDATE TR_TRAN SET STATUS = '   ' WHERE TYP='CALTHG' AND STATUS = 'NEW' AND RELAKEY IN("
            + string.Join(',', relakeys.Select(_ => "?")) + ")",
        relakeys.Cast<object>().ToArray());

    /// <summary>
    /// Stores the calculated codes of one operation, upper-cased.
    /// </summary>
    public static QimsStatement UpdateCodes(string relakey, string main, string second, string third,
        string thorax, string gefaesse) => new(
        "UPDATE QS_OP SET THG_LSTK = UPPER(?), THG_LSTK2 = UPPER(?), THG_LSTK3 = UPPER(?), "
            + "THG_LSTTHO = UPPER(?), THG_LSTGEF = UPPER(?) WHERE RELAKEY = ?",
        main, second, third, thorax, gefaesse, relakey);

    // The hl7_tran rows through which the HL7 interface picks up changed codes.
    public static QimsStatement Hl7Export(string owner, string relakey, string export) => new(
        "UPDATE hl7_tran SET export = ? WHERE cl_owner = ? AND relakey = ? AND tr_type = ?",
        export, owner, relakey, owner);

    /// <summary>
    /// Callers use the affected row count: 0 means there is no row yet for this owner and relakey,
    /// and they insert one instead. The owner is also bound as tr_type.
    /// </summary>
    public static QimsStatement Hl7Edit(string owner, string relakey, string timestamp) => new(
        "UPDATE hl7_tran SET export = ' ', tr_event = 'EDIT', tswrite = ? WHERE cl_owner = ? AND relakey = ? "
            + "AND tr_type = ?",
        timestamp, owner, relakey, owner);

    /// <summary>
    /// Binds the owner twice, for cl_owner and tr_type, and fixes tr_event to 'NEW'.
    /// </summary>
    public static QimsStatement Hl7Insert(string owner, string relakey, string export, string timestamp) => new(
        "INSERT INTO hl7_tran (cl_owner, relakey, tr_type, export, tr_event, tswrite) VALUES (?, ?, ?, ?, "
            + "'NEW', ?)",
        owner, relakey, owner, export, timestamp);
}

/// <summary>Writes calculated THG codes into the Advantage database.</summary>
public static class QimsWriteBack
{
    /// <summary>
    /// Owner and tr_type of the first interface block. The insert there pads it to 30 characters,
    /// while the updates use it unpadded.
    /// </summary>
    private const string QsOp = "TR_QS_OP";

    /// <summary>
    /// Flattens the operations of all cases and writes each on its own. A failure is logged as a
    /// message plus the full exception, and statements that already ran for that operation stay
    /// applied.
    /// </summary>
    public static void Write(
        DbConnection connection,
        IEnumerable<Case> cases,
        bool saveThgTrigger,
        TimeProvider clock,
        IDiagnosticLog log)
    {
        // One failure must not stop the rest of the batch.
        foreach (var operation in cases.SelectMany(@case => @case.Operations))
        {
            try
            {
                Write(connection, operation, saveThgTrigger, clock, log);
            }
            catch (Exception exception)
            {
                log.Error("Fehler beim Schreiben der Daten ins THGQIMS");
                log.Error(exception.ToString());
            }
        }
    }

    private static void Write(
        DbConnection connection,
        Operation operation,
        bool saveThgTrigger,
        TimeProvider clock,
        IDiagnosticLog log)
    {
        // The first 28 characters of OperationId form the QS_OP key, with '#' turned into spaces.
        // An id shorter than 28 characters throws here, and the batch loop logs it.
        var relakey = operation.OperationId[..28].Replace('#', ' ');

        // The fourth item, when set, takes the place of the main code.
        var main = operation.ItemFourth.Length > 0 ? operation.ItemFourth : operation.ItemMain;

        // The codes are stored before the trigger check, so they are written even when no HL7 row
        // is touched.
        Execute(connection, QimsSql.UpdateCodes(
            relakey, main, operation.ItemSecond, operation.ItemThird, operation.ItemThorax, operation.ItemGefaesse));

        // The comparison is upper-cased because UpdateCodes stores UPPER(?). An empty or unchanged
        // main code leaves the interface rows alone.
        if (!saveThgTrigger || main.Length == 0 || main.ToUpperInvariant() == operation.OldThgLstk)
        {
            return;
        }

        // A 14-digit local timestamp with the year first, shared by all three blocks.
        var now = clock.GetLocalNow().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

        // Each block is guarded on its own: one interface table failing must not skip the other two.
        Guarded(log, "a", () =>
        {
            // Export is set to '-' before the edit. When the edit matches a row, it then sets
            // export to a blank and the event to EDIT.
            Execute(connection, QimsSql.Hl7Export(QsOp, relakey, "-"));

            if (Execute(connection, QimsSql.Hl7Edit(QsOp, relakey, now)) == 0)
            {
                // No row matched: insert one with the owner padded to 30 characters and export
                // '-', then set export to a blank by the unpadded owner.
                Execute(connection, QimsSql.Hl7Insert(QsOp.PadRight(30), relakey, "-", now));
                Execute(connection, QimsSql.Hl7Export(QsOp, relakey, " "));
            }
        });

        // The other two owners get the same edit-or-insert, with a blank export and no '-' step.
        Guarded(log, "b", () => EditOrInsert(connection, "TR_OP_HYBASE", relakey, now));
        Guarded(log, "c", () => EditOrInsert(connection, "TR_OP_OPEXT", relakey, now));
    }

    private static void EditOrInsert(
        DbConnection connection, string owner, string relakey, string now)
    {
        if (Execute(connection, QimsSql.Hl7Edit(owner, relakey, now)) == 0)
        {
            Execute(connection, QimsSql.Hl7Insert(owner, relakey, " ", now));
        }
    }

    /// <summary>
    /// Appends the step letter to the log message, for example ":b", so the log shows which block
    /// failed. An exception ends only that block.
    /// </summary>
    private static void Guarded(
        IDiagnosticLog log, string step, Action write)
    {
        try
        {
            write();
        }
        catch (Exception exception)
        {
            log.Error("Fehler beim Schreiben der Daten ins THGQIMS:" + step);
            log.Error(exception.ToString());
        }
    }

    /// <summary>
    /// Disposes the command after each statement. The returned affected-row count drives the
    /// edit-or-insert choice.
    /// </summary>
    private static int Execute(DbConnection connection, QimsStatement statement)
    {
        using var command = statement.CreateCommand(connection);
        return command.ExecuteNonQuery();
    }
}
