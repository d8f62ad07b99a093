namespace DalriVio.Core;

/// <summary>
/// How a bar end is shaped in the views.
/// </summary>
public enum RebarEndViewOption
{
    Simple,
    Hook,
    ExtraSegment,
    Loop
}
