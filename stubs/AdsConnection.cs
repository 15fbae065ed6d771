/*
 * STAND-IN for the Advantage Database Server client, which no served package provides. It opens
 * the QIMS tables in a local SQLite file (connection string "Data Source=<file>"; qims.sql creates
 * them) and translates only what the QIMS statements need: LEFT(x, n) becomes substr, and YEAR,
 * MONTH and CURDATE are supplied as functions. The :p0 parameters are SQLite's own style. Dates are
 * stored as "yyyy-MM-dd HH:mm:ss" text, the form in which date parameters are bound.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Calrirel.Qims.StandIn;

public sealed class AdsConnection(string connectionString) : SqliteConnection(connectionString)
{
    public override void Open()
    {
        base.Open();
        CreateFunction("year", (string date) => int.Parse(date.Substring(0, 4), CultureInfo.InvariantCulture));
        CreateFunction("month", (string date) => int.Parse(date.Substring(5, 2), CultureInfo.InvariantCulture));
        CreateFunction("curdate", () => DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    protected override DbCommand CreateDbCommand() => new AdsCommand { Connection = this };

    private sealed class AdsCommand : SqliteCommand
    {
        private static readonly Regex Left = new(@"\bLEFT\s*\(([^,()]+),", RegexOptions.IgnoreCase);

        public override string CommandText
        {
            get => base.CommandText;
            set => base.CommandText = Left.Replace(value, "substr($1, 1,");
        }
    }
}
