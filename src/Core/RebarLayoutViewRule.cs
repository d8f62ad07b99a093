namespace DalriVio.Core;

/// <summary>
/// The layout rules offered in the views, with the values of RebarLayoutRule.
/// </summary>
public enum RebarLayoutViewRule
{
    Single = RebarLayoutRule.Single,
    FixedNumber = RebarLayoutRule.FixedNumber,
    MaximumSpacing = RebarLayoutRule.MaximumSpacing,
    NumberWithSpacing = RebarLayoutRule.NumberWithSpacing,
    MinimumClearSpacing = RebarLayoutRule.MinimumClearSpacing
}
