/*
 * Carries SQL text with ? placeholders together with their values in order, and turns them into a
 * provider command with named parameters. CreateCommand rewrites each ? to :p0, :p1 and so on,
 * checks that the marker count matches the values, and binds the values as p0, p1. ToString gives
 * a log form with the values appended.
 */
using System.Data.Common;
using System.Globalization;

namespace Calrirel.Qims;

/// <summary>Eine SQL-Anweisung im Provider-Dialekt mit positionellen Parametern (<c>?</c>).</summary>
public sealed record QimsStatement(string Text, IReadOnlyList<object> Values)
{
    /// <summary>Takes the values in the order of their <c>?</c> marks.</summary>
    public QimsStatement(string text, params object[] values) : this(text, (IReadOnlyList<object>)values)
    {
    }

    /// <inheritdoc/>
    public override string ToString() => Values.Count is 0
        ? Text
        : $"{Text} [{string.Join(", ", Values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)))}]";

    /// <summary>Legt einen fertig mit Parametern bestückten Befehl auf der Verbindung an.</summary>
    /// <param name="connection">Die geöffnete oder zu öffnende Verbindung</param>
    /// <returns>Der Befehl; Ausführen und Auflösen obliegen dem Aufrufer</returns>
    public DbCommand CreateCommand(DbConnection connection)
    {
        var command = connection.CreateCommand();
        var marker = 0;
        // Every ? character counts, including one inside a quoted literal. marker is incremented
        // while string.Concat enumerates, so it holds the total by the time of the check. For
        // example, "a = ? and b = ?" becomes "a = :p0 and b = :p1".
        command.CommandText = string.Concat(Text.Select(c => c == '?' ? ":p" + (marker++).ToString(CultureInfo.InvariantCulture) : c.ToString()));
        // A mismatch throws before any parameter is added.
        if (marker != Values.Count)
        {
            throw new InvalidOperationException($"{marker} Parameter im SQL, aber {Values.Count} Werte: {Text}");
        }

        for (var index = 0; index < Values.Count; index++)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "p" + index.ToString(CultureInfo.InvariantCulture);
            parameter.Value = Values[index];
            command.Parameters.Add(parameter);
        }

        return command;
    }
}
