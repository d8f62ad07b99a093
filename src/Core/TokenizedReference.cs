/*
 * Splits a Revit stable reference string on colons and exposes its parts by position. Create
 * chooses the InstanceOfSymbolTokenizedStableRep subclass for six tokens and the base class for
 * three to five. The subclass can rebuild shorter stable strings for the symbol or the instance.
 */
using System;
using Autodesk.Revit.DB;

namespace DalriVio.Core;

/// <summary>
/// Represents a tokenized stable representation, and provides methods for extracting data.
/// </summary>
public class TokenizedReference {
    protected readonly string[] tokens;

    /// <summary>
    /// Creates a new instance from the given tokens.
    /// </summary>
    protected internal TokenizedReference(string[] tokens) {
        this.tokens = tokens;
        // If the last token does not name an ElementReferenceType, TryParse fails and
        // ReferenceType keeps the enum's default value.
        Enum.TryParse("REFERENCE_TYPE_" + tokens[tokens.Length - 1], out ElementReferenceType tryValue);
        ReferenceType = tryValue;
    }
    
    public string InstanceUniqueId => tokens[0];

    /// <summary>
    /// Uses the second-to-last token; int.Parse throws FormatException if that token is not
    /// numeric.
    /// </summary>
    public virtual int GeometryObjectIndex => int.Parse(tokens[tokens.Length - 2]);

    public ElementReferenceType ReferenceType { get; protected set; }

    /// <summary>
    /// Creates a TokenizedStableRepresentation.
    /// </summary>
    public static TokenizedReference Create(string stableRepresentation) {
        string[] toks = stableRepresentation.Split(':');

        if (toks.Length is 6) {
            return new InstanceOfSymbolTokenizedStableRep(toks);
        }

        if (toks.Length is >= 3 and < 6) {
            return new TokenizedReference(toks);
        }

        // Fewer than three or more than six tokens is rejected.
        throw new ArgumentException();
    }
}

public class InstanceOfSymbolTokenizedStableRep : TokenizedReference {
    protected internal InstanceOfSymbolTokenizedStableRep(string[] tokens) : base(tokens) {
    }

    public int CollectionIndex => int.Parse(tokens[1]);

    public bool IsInstance => string.Equals("INSTANCE", tokens[2]);

    public string SymbolUniqueId => tokens[3];

    /// <summary>
    /// For tokens a:0:INSTANCE:b:5:SURFACE, this gives "b:5:SURFACE", and InstanceStableRep gives
    /// "a:5:SURFACE".
    /// </summary>
    public string SymbolStableRep => string.Join(":",
        SymbolUniqueId, GeometryObjectIndex.ToString(), tokens[tokens.Length - 1]);

    public string InstanceStableRep => string.Join(":",
        InstanceUniqueId, GeometryObjectIndex.ToString(), tokens[tokens.Length - 1]);
}
