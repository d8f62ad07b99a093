namespace DalriVio.Core;

/// <summary>
/// The rebar styles offered in the views, with the values of RebarStyle.
/// </summary>
public enum RebarViewStyle
{
    Standard = RebarStyle.Standard,
    Stirrup = RebarStyle.StirrupTie
}
