namespace DalriVio.Core.ConstrainedRebar;

/// <summary>
/// The composer chosen for a bar end: attached to its target, of fixed length, or a closed loop.
/// </summary>
public enum ConstrainedShapeComposerType
{
    Target = 0,
    Fixed = 1,
    Loop = 2
}
