namespace DalriVio.ViewModels;

/// <summary>
///     Creates View Model for select window
/// </summary>
internal class SelectViewModel
{
    /// <summary>
    /// Holds the values chosen in the select window, one property per value type.
    /// </summary>
    internal string SelectedStringValue { get; set; }
    internal double SelectedDoubleValue { get; set; }
    internal long SelectedElementIdValue { get; set; }
    internal int SelectedBoolValue { get; set; }
}
