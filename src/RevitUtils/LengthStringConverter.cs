using Autodesk.Revit.DB;

namespace DalriVio.RevitUtils;

/// <summary>
/// Class LengthStringConverter.
/// </summary>
public class LengthStringConverter
{
    #region Public Properties

    /// <summary>
    /// Gets or sets the units converter.
    /// </summary>
    /// <value>The units converter.</value>
    public Units Units { get; set; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Converts Length value to String.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>System.String.</returns>
    public string Convert(double value, string specId = "autodesk.spec.aec:length-1.0.0")
    {
        var typeId = new ForgeTypeId(specId);
        var formatOptions = new FormatValueOptions { AppendUnitSymbol = true };

        // Takes display precision and units from the document's Units for this spec.
        formatOptions.SetFormatOptions(Units.GetFormatOptions(typeId));

        // true formats the value for editing, so the text reads back through ConvertBack; the
        // input is in Revit internal units.
        return UnitFormatUtils.Format(Units, typeId, value,
            true, formatOptions);
    }

    /// <summary>
    /// Converts String value to Length.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <returns>System.Double.</returns>
    public double ConvertBack(string value, string specId = "autodesk.spec.aec:length-1.0.0")
    {
        var typeId = new ForgeTypeId(specId);
        // Any value is accepted, negatives included.
        var parsingOptions = new ValueParsingOptions { AllowedValues = AllowedValues.AnyValue };

        parsingOptions.SetFormatOptions(Units.GetFormatOptions(typeId));

        if (UnitFormatUtils.TryParse(
                Units,
                typeId,
                value,
                parsingOptions,
                out var numValue, out string errorMsg))
            return numValue;

        // A failed parse returns 0, which cannot be told apart from a real zero length.
        return 0;
    }

    #endregion
}
