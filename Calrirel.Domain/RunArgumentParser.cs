/*
 * Turns the single-run command line into a RunArgumentParseResult that carries either the parsed
 * arguments or an error text, with the other one null. Parse rejects the old positional form by
 * looking only at the first token. ParseNamed then walks the tokens left to right and builds
 * RunArguments through with-copies, so a later flag overrides an earlier one. TryNext takes the
 * value that follows a flag and moves the shared loop index past it.
 */
using System.Globalization;

namespace Calrirel.Domain;

/// <summary>
/// Liest die Kommandozeile des Laufs. Geplante Läufe übernimmt der Dienst
/// (Calrirel.Service); dieses Programm ist für Einzelläufe gedacht und nimmt seine
/// Parameter ausschließlich benannt entgegen:
///
/// <code>
/// Calrirel.App.exe --input &lt;geprüfte-Datei&gt; [--output &lt;Ordner&gt;] [--no-excel]
///           [--plz-type 0..4] [--no-ui]
/// </code>
///
/// Das frühere positionale Aufrufformat (Datei, Datumstyp, Datum von, Datum bis,
/// QIMS schreiben, Operateure, Excel) wird nicht mehr unterstützt.
/// </summary>
public static class RunArgumentParser
{
    public static RunArgumentParseResult Parse(string[] args)
    {
        // An empty argument list passes this test and yields the RunArguments defaults. A
        // positional token that comes after the first flag reaches the default case and is
        // reported as an unknown argument.
        if (args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal))
        {
            return new RunArgumentParseResult(
                Arguments: null,
                Error: "Der Aufruf im alten Format (Datei, Datumstyp, Datum von, Datum bis, " +
                       "QIMS schreiben, Operateure, Excel) wird nicht mehr unterstützt. " +
                       "Geplante Läufe übernimmt der Dienst (Calrirel.Service); einen Einzellauf " +
                       "startet \"--input <Datei> [--output <Ordner>] [--no-excel] " +
                       "[--plz-type 0-4] [--no-ui]\".");
        }

        return ParseNamed(args);
    }

    private static RunArgumentParseResult ParseNamed(string[] args)
    {
        // Every case below replaces this record with a modified copy, and a repeated flag such as
        // a second --input keeps the last value.
        RunArguments arguments = new();
        for (int index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--input":
                    if (!TryNext(args, ref index, out string input))
                        return new RunArgumentParseResult(Arguments: null, Error: "--input erwartet einen Dateipfad.");

                    arguments = arguments with { InputPath = input };
                    break;
                case "--output":
                    if (!TryNext(args, ref index, out string output))
                        return new RunArgumentParseResult(Arguments: null, Error: "--output erwartet einen Ordner.");

                    arguments = arguments with { OutputPath = output };
                    break;
                // For paired switches the last one given wins, e.g. "--no-excel --excel" ends with
                // ExcelExport true.
                case "--no-ui":
                    arguments = arguments with { ShowUi = false };
                    break;
                case "--ui":
                    arguments = arguments with { ShowUi = true };
                    break;
                case "--excel":
                    arguments = arguments with { ExcelExport = true };
                    break;
                case "--no-excel":
                    arguments = arguments with { ExcelExport = false };
                    break;
                case "--plz-type":
                    // NumberStyles.None admits digits only, so a sign such as "-1" fails to parse
                    // and only the upper bound needs checking: "04" gives 4 and "5" is rejected.
                    // When the value is missing, TryNext leaves plzText empty, and the message
                    // quotes that empty text.
                    if (!TryNext(args, ref index, out string plzText) || !int.TryParse(plzText, NumberStyles.None, CultureInfo.InvariantCulture, out int plzType) || plzType > 4)
                        return new RunArgumentParseResult(Arguments: null, Error: $"--plz-type erwartet 0 bis 4, nicht \"{plzText}\".");

                    arguments = arguments with { PlzType = plzType };
                    break;
                default:
                    return Failure(args[index]);
            }
        }

        return new RunArgumentParseResult(arguments, Error: null);
    }

    private static bool TryNext(string[] args, ref int index, out string value)
    {
        if (index + 1 >= args.Length)
        {
            value = "";
            return false;
        }

        // The pre-increment moves index onto the value, so the loop's own increment then steps to
        // the next flag. The next token is taken as the value even if it starts with "--".
        value = args[++index];
        return true;
    }

    /// <summary>
    /// Names a token that is no known flag, such as a positional value after the first flag.
    /// </summary>
    private static RunArgumentParseResult Failure(string argument)
    {
        return new RunArgumentParseResult(Arguments: null, Error: $"Unbekanntes Argument \"{argument}\".");
    }
}
