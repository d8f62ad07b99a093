/*
 * Turns numbers into unit-formatted text and back, using the Units set on the instance and a spec
 * id that defaults to length. Units must be set before either call.
 */
using Autodesk.Revit.DB;

namespace DalriVio.RevitUI;

public class LengthStringConverter
{
    public Units Units { get; set; }

    public string Convert(double value, string specId = "autodesk.spec.aec:length-1.0.0")
    {
        var specTypeId = new ForgeTypeId(specId);
        var options = new FormatValueOptions() { AppendUnitSymbol = true };
        options.SetFormatOptions(Units.GetFormatOptions(specTypeId));
        return UnitFormatUtils.Format(Units, specTypeId, value, true, options);
    }

    public double ConvertBack(string value, string specId = "autodesk.spec.aec:length-1.0.0")
    {
        var specTypeId = new ForgeTypeId(specId);
        var options = new ValueParsingOptions() { AllowedValues = AllowedValues.NonNegative };
        options.SetFormatOptions(Units.GetFormatOptions(specTypeId));
        var success = UnitFormatUtils.TryParse(Units, specTypeId, value, options, out double number, out string error);
        // A failed parse, including a negative value refused by NonNegative, yields 0.
        return success ? number : 0;
    }
}
