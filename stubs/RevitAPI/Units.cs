// Stand-in for Revit's RevitAPI.dll: formatting and parsing of lengths. Internal lengths are feet; the
// project shows millimetres.
namespace Autodesk.Revit.DB;

public class FormatOptions { }

public class FormatValueOptions
{
    public bool AppendUnitSymbol { get; set; }
    private FormatOptions formatOptions;
    public void SetFormatOptions(FormatOptions options) => formatOptions = options;
}

public class ValueParsingOptions
{
    public AllowedValues AllowedValues { get; set; }
    private FormatOptions formatOptions;
    public void SetFormatOptions(FormatOptions options) => formatOptions = options;
}

public static class UnitFormatUtils
{
    private const double MillimetresPerFoot = 304.8;

    /// <summary>
    /// The units and spec are ignored: the value is always taken as feet and shown in millimetres
    /// to one decimal, e.g. 1 gives 304.8, whereas Revit follows the project's format settings.
    /// </summary>
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions options) =>
        Math.Round(value * MillimetresPerFoot, 1).ToString(CultureInfo.InvariantCulture) + (options?.AppendUnitSymbol == true ? " mm" : "");

    public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, ValueParsingOptions options, out double value, out string message)
    {
        value = 0;
        message = null;
        var text = stringToParse?.Trim() ?? "";
        // Only a millimetre suffix is understood; text in other units fails to parse, unlike
        // Revit.
        if (text.EndsWith("mm")) text = text[..^2].Trim();
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
        {
            message = "Invalid value.";
            return false;
        }
        if (options?.AllowedValues == AllowedValues.NonNegative && mm < 0)
        {
            message = "The value must not be negative.";
            return false;
        }
        value = mm / MillimetresPerFoot;
        return true;
    }

    public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value) =>
        TryParse(units, specTypeId, stringToParse, null, out value, out _);
}
