/*
 * Output forms of the stored values.
 */
namespace Calrirel.Domain;

public static class Formatting
{
    /// <summary>
    /// Turns the stored yyyyMMddHHmm(ss) text into dd.MM.yyyy HH:mm; a date without time gives
    /// dd.MM.yyyy, and shorter text is returned unchanged.
    /// </summary>
    public static string TransformDateTimeStringToOutput(string value)
    {
        if (value.Length < 8)
        {
            return value;
        }

        var date = value.Substring(6, 2) + "." + value.Substring(4, 2) + "." + value[..4];
        return value.Length < 12 ? date : date + " " + value.Substring(8, 2) + ":" + value.Substring(10, 2);
    }
}
