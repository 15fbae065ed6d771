/*
 * Tests the service layer. Worker picks up a CSV dropped into its input folder and writes
 * per-month output. JobSchedule runs a due job only once per day. Each JobPeriod kind maps to its
 * QimsQuery. QimsRunner's live ticks read queued jobs or today's operations. The shared "Service"
 * collection keeps xUnit from running these tests in parallel with one another.
 */
using Calrirel.Domain;
using Calrirel.Qims;
using Calrirel.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Calrirel.Tests;

[Collection("Service")]
public class ServiceTests
{
    /// <summary>
    /// Builds the runner with this test's database, store and temp folder as root, with write-back
    /// of THG codes switched on.
    /// </summary>
    private static QimsRunner Runner(QimsDb qims, ISpecificationStore store, TempDir dir) =>
        new(qims.Connect, store, dir.Path, 0, saveThgTrigger: true, TimeProvider.System, NullLogger.Instance);

    [Fact]
    public async Task DroppedCsvIsEvaluatedPerMonthWithFehlerTxt()
    {
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.Combine("in"));
        File.Copy(Spec.Sample, dir.Combine("in", "ops.csv"));
        var settings = new Dictionary<string, string?>
        {
            ["CALRIREL:InputDirectory"] = dir.Combine("in"),
            ["CALRIREL:ExportPath"] = dir.Combine("out"),
            ["CALRIREL:Months"] = "true",
            ["CALRIREL:Operators"] = "1",
        };
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        // Binds the CALRIREL section to ServiceConfiguration. Worker receives both the bound
        // options and the raw configuration.
        var options = Options.Create(configuration.GetSection("CALRIREL").Get<ServiceConfiguration>()!);

        using var worker = new Worker(options, configuration, NullLogger<Worker>.Instance);
        // StartAsync only starts the background work, so the test then polls for the output.
        await worker.StartAsync(CancellationToken.None);
        var month = dir.Combine("out", "ops", "Monat_03");
        // Waits up to 300 × 100 ms = 30 s for the March workbook. The assertions run afterwards
        // whether or not it appeared.
        for (var i = 0; i < 300 && !File.Exists(Path.Combine(month, "ThgReportResult.xlsx")); i++) await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(month, "ThgListe.txt")));
        Assert.Contains("Zeile 6 hat 7 statt 136 Spalten", File.ReadAllText(Path.Combine(month, "Fehler.txt")));
        Assert.False(File.Exists(dir.Combine("out", "ops", "Monat_01", "ThgListe.txt")));
    }

    [Fact]
    public void ScheduledJobRunsOncePerDayAndSplitsByOperator()
    {
        using var dir = new TempDir();
        using var qims = new QimsDb();
        using var store = Spec.Open(dir);
        var runner = Runner(qims, store, dir);
        // TimeOnly.MinValue makes the job due at any time of day. Operators 7 and 8 each get their
        // own folder under "Jahr".
        var job = new QimsJob("Jahr", new JobPeriod.Year(2026), TimeOnly.MinValue, false, false, [7, 8], false);
        var runs = 0;

        new JobSchedule(dir.Path, TimeProvider.System, NullLogger.Instance).RunDue([job], j => { runs++; runner.Run(j, dir.Path); });
        // A second schedule on the same folder reads the run recorded in JobSchedule.FileName and
        // does not call its delegate, so runs stays 1.
        new JobSchedule(dir.Path, TimeProvider.System, NullLogger.Instance).RunDue([job], j => runs++);

        Assert.Equal(1, runs);
        Assert.True(File.Exists(dir.Combine(JobSchedule.FileName)));
        // The line counts include the header line: two operations for operator 7 and one for
        // operator 8.
        Assert.Equal(3, File.ReadAllLines(dir.Combine("Jahr", "7", "ThgListe.txt")).Length);
        Assert.Equal(2, File.ReadAllLines(dir.Combine("Jahr", "8", "ThgListe.txt")).Length);
    }

    [Fact]
    public void EveryPeriodKindGivesItsQuery()
    {
        // With today set to 24 December 2026, a null year resolves to 2026. LastDays(7) becomes
        // SinceToday(-7) and carries no filter. Assert.Equal on freshly built queries relies on
        // their value equality.
        var today = new DateOnly(2026, 12, 24);
        var filter = new QimsFilter.Month(3);
        Assert.Equal(new QimsQuery.OperationYear(2026, filter), new JobPeriod.Year(null).Query(today, filter));
        Assert.Equal(new QimsQuery.WholeYear(2025, filter), new JobPeriod.WholeYear(2025).Query(today, filter));
        Assert.Equal(new QimsQuery.SinceToday(-7), new JobPeriod.LastDays(7).Query(today, filter));
        Assert.Equal(new QimsQuery.YearToEndOfLastMonth(2026, filter), new JobPeriod.YearToLastMonth(null).Query(today, filter));
        Assert.Equal(new QimsQuery.Range(today, today, filter), new JobPeriod.Range(today, today).Query(today, filter));
    }

    [Fact]
    public void LiveJobsTickWritesListAndWritesBack()
    {
        using var dir = new TempDir();
        using var qims = new QimsDb();
        using var store = Spec.Open(dir);

        // Jobs mode takes the queued key (the same one QimsJobQueue returns), classifies it as
        // 57.1, writes the live list and writes the code back, with three interface rows.
        Runner(qims, store, dir).LiveTick(LiveMode.Jobs, dir.Path);

        var liste = File.ReadAllLines(dir.Combine("Live", "ThgListe.txt"));
        Assert.StartsWith("57.1;", liste[1]);
        Assert.Equal("57.1", qims.Execute("SELECT THG_LSTK FROM QS_OP WHERE relakey = 'P0000001F000000001O000000001'"));
        Assert.Equal(3L, qims.Execute("SELECT COUNT(*) FROM hl7_tran"));
    }

    [Fact]
    public void LiveTodayTickReadsTodaysOperations()
    {
        using var dir = new TempDir();
        using var qims = new QimsDb();
        using var store = Spec.Open(dir);
        // Moves operator 8's operations to midnight today, in the stored "yyyy-MM-dd HH:mm:ss"
        // text form. The two list lines are the header and one operation.
        qims.Execute("UPDATE QS_OP SET op_datum = '" + DateTime.Today.ToString("yyyy-MM-dd") + " 00:00:00' WHERE operateur = 8");

        Runner(qims, store, dir).LiveTick(LiveMode.Today, dir.Path);

        Assert.Equal(2, File.ReadAllLines(dir.Combine("Live", "ThgListe.txt")).Length);
    }
}
