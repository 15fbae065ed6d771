/*
 * Runs the service loop. On each timer tick it first runs any due daily reports, then a live tick
 * for today's cases and one for queued cases, each only inside its configured time-of-day window.
 * The schedule and runner are built once per start and shared across ticks.
 */
using Calrirel.Domain;
using Calrirel.Qims;
using Calrirel.Report;
using Calrirel.Specification;

using Microsoft.Extensions.Options;

namespace Calrirel.Service;

/// <summary>
/// Der Dienst-Zeitplan: tägliche QIMS-Berichte und die Live-Auswertungen in ihren Zeitfenstern.
/// </summary>
public sealed class Worker(
    IOptions<ServiceConfiguration> options,
    ISpecificationStore store,
    TimeProvider clock,
    ILogger<Worker> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ServiceConfiguration configuration = options.Value;
        var schedule = new JobSchedule(configuration.QimsExportPath!, clock, logger);
        // The factory runs again for each database step, giving each step a new connection.
        var runner = new QimsRunner(
            () => new SqlConnectionFactory(configuration.AuswertungsDbServer!).Connect(),
            store,
            configuration.LocalAppDataRoot!,
            configuration.PlzType,
            configuration.SaveThgTrigger,
            clock,
            logger);
        var liveTimer = new PeriodicTimer(QimsSchedule.LiveInterval);

        // The first tick comes one interval after start. Because the work runs inline, a long
        // report delays later ticks instead of overlapping them.
        while (await liveTimer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                schedule.RunDue(configuration.Reports, job => runner.Run(job, configuration.QimsExportPath!));

                // Zwei getrennte Ticks, jeweils in ihrem eigenen Zeitfenster.
                var now = clock.GetLocalNow().TimeOfDay;
                // Bounds are inclusive and compared within one day, so a window only matches when
                // its start is not after its end. Both windows can match in the same tick.
                if (now >= configuration.LiveMarkIntervalStart && now <= configuration.LiveMarkIntervalEnd)
                {
                    runner.LiveTick(LiveMode.Markings, configuration.QimsExportPath!);
                }

                if (now >= configuration.LiveIntervalStart && now <= configuration.LiveIntervalEnd)
                {
                    runner.LiveTick(LiveMode.Jobs, configuration.QimsExportPath!);
                }
            }
            catch (Exception exception)
            {
                // Catching here keeps one failing cycle from ending the loop and stopping the
                // service.
                logger.LogError(exception, "QIMS-Statistikwartezyklus ist fehlgeschlagen.");
            }
        }
    }
}
