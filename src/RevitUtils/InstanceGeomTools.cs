/*
 * Resolves Revit references to faces and parses their stable representation strings into tokens.
 * Colon-separated strings with exactly six tokens become instance-of-symbol records, and any other
 * count becomes a plain record. For a family instance whose references are all in the six-token
 * form, each reference is rebuilt as a symbol-level representation. The matching face is then
 * found by walking the instance's geometry tree. Any other element or reference form goes straight
 * through GetGeometryObjectFromReference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DalriVio.RevitUtils;

public static class InstanceGeomTools
{
    /// <summary>
    /// Six tokens select the instance-of-symbol layout. Any other count goes to the base
    /// constructor, which needs at least two tokens with the second parsing as an integer, or it
    /// throws.
    /// </summary>
    public static TokenizedRep TokenizeRep(string stableRepresentation)
    {
        var tokens = stableRepresentation.Split(':');
        if (tokens.Length != 6)
            return new TokenizedRep(tokens);

        return new InstanceOfSymbolTokenizedStableRep(tokens);
    }

    internal static IEnumerable<Face> GetInstanceFacesFromReferences(Element element, IEnumerable<Reference> references, Options options)
    {
        if (element is FamilyInstance instance)
        {
            // Non-six-token references are dropped by OfType, so the count check below can spot a
            // mixed list.
            var instanceOfSymbolTokens = references
                .Select(x => TokenizeRep(x.ConvertToStableRepresentation(element.Document)))
                .OfType<InstanceOfSymbolTokenizedStableRep>().ToList();

            if (instanceOfSymbolTokens.Count > 0)
            {
                // The reference list must be all six-token or none of them. A mix throws instead
                // of returning only some faces.
                if(instanceOfSymbolTokens.Count != references.Count())
                    throw new Exception("The references are only partly InstanceOfSymbolTokenizedStableRep");

                // Family instances with modified geometry are refused here, before any face lookup
                // runs.
                if (instance.HasModifiedGeometry())
                    throw new Exception("The element is a family instance with modified geometry. It is not a good idea to use instance of symbol tokenized stable representations, because the only option is Id based lookup.");

                // Select is deferred, so geometry is fetched and searched only when the caller
                // enumerates. This happens once per reference and again on each further
                // enumeration.
                return instanceOfSymbolTokens
                    .Select(x => GetFace(element.get_Geometry(options), Reference.ParseFromStableRepresentation(element.Document, x.SymbolStableRep)));
            }
        }

        // A reference to something other than a face yields null in the sequence instead of
        // throwing.
        return references
            .Select(x => element.GetGeometryObjectFromReference(x) as Face);
    }

    /// <summary>
    /// Searches depth first. Nested GeometryInstance content is checked before the object's own
    /// solid faces. The first face whose reference is EqualTo the symbol reference is returned, or
    /// null if none matches.
    /// </summary>
    static Face GetFace(GeometryElement geometryElement, Reference symbolRef)
    {
        foreach (GeometryObject geometryObject in geometryElement)
        {
            if (geometryObject is GeometryInstance geometryInstance)
            {
                var foundFace = GetFace(geometryInstance.GetInstanceGeometry(), symbolRef);
                if (foundFace != null)
                    return foundFace;
            }

            if (geometryObject is Solid geometrySolid && !geometrySolid.Faces.IsEmpty)
                foreach (Face geometryObjectFace in geometrySolid.Faces)
                    if (symbolRef.EqualTo(geometryObjectFace.Reference))
                        return geometryObjectFace;
        }
        return null;
    }

    /// <summary>
    /// Same walk as the reference-based search, but it matches on the face Id instead of its
    /// reference.
    /// </summary>
    static Face GetFace(GeometryElement geometryElement, int id)
    {
        foreach (GeometryObject geometryObject in geometryElement)
        {
            if (geometryObject is GeometryInstance geometryInstance)
            {
                var foundFace = GetFace(geometryInstance.GetInstanceGeometry(), id);
                if (foundFace != null)
                    return foundFace;
            }

            if (geometryObject is Solid geometrySolid && !geometrySolid.Faces.IsEmpty)
                foreach (Face geometryObjectFace in geometrySolid.Faces)
                    if (geometryObjectFace.Id.Equals(id))
                        return geometryObjectFace;
        }
        return null;
    }
}

public class TokenizedRep
{
    public string[] Tokens;
    public string InstanceUniqueId { get; protected set; }
    public int GeometryObjectIndex { get; protected set; }
    public ElementReferenceType ReferenceType { get; protected set; }

    public TokenizedRep(string[] tokens)
    {
        Tokens = tokens;
        InstanceUniqueId = tokens[0];
        GeometryObjectIndex = int.Parse(tokens[1]);

        // If the last token does not name a reference type, TryParse fails silently and the
        // property keeps the enum's default value.
        Enum.TryParse("REFERENCE_TYPE_" + tokens[^1], out ElementReferenceType type);
        ReferenceType = type;
    }

    /// <summary>
    /// Sets only the unique id, so a subclass can fill the remaining fields from its own token
    /// layout.
    /// </summary>
    protected TokenizedRep(string instanceUniqueId)
    {
        InstanceUniqueId = instanceUniqueId;
    }
}

/// <summary>
/// Six-token layout: instance unique id, collection index, an "INSTANCE" marker, symbol unique id,
/// geometry object index and reference type.
/// </summary>
public class InstanceOfSymbolTokenizedStableRep : TokenizedRep
{
    public string SymbolUniqueId { get; protected set; }
    public int CollectionIndex { get; protected set; }
    public bool IsInstance { get; protected set; }
    /// <summary>
    /// Rebuilds a three-part stable representation by stripping the enum prefix. For example,
    /// tokens "a:0:INSTANCE:b:5:SURFACE" give "b:5:SURFACE".
    /// </summary>
    public string SymbolStableRep => string.Join(":", new string[] { SymbolUniqueId, GeometryObjectIndex.ToString(), ReferenceType.ToString().Substring("REFERENCE_TYPE_".Length) });
    public string InstanceStableRep => string.Join(":", new string[] { InstanceUniqueId, GeometryObjectIndex.ToString(), ReferenceType.ToString().Substring("REFERENCE_TYPE_".Length) });

    public InstanceOfSymbolTokenizedStableRep(string[] tokens) : base(tokens[0])
    {
        // Tokens is set here because the base constructor used leaves it unset.
        Tokens = tokens;
        CollectionIndex = int.Parse(tokens[1]);
        IsInstance = string.Equals("INSTANCE", tokens[2]);
        SymbolUniqueId = tokens[3];
        GeometryObjectIndex = int.Parse(tokens[4]);

        Enum.TryParse("REFERENCE_TYPE_" + tokens[5], out ElementReferenceType elementReferenceType);
        ReferenceType = elementReferenceType;
    }
}
