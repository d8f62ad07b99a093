using Autodesk.Revit.DB;

namespace DalriVio.Core;

/// <summary>
/// Finds faces on family instances, whose references may point to symbol geometry rather than
/// instance geometry.
/// </summary>
public static class InstanceGeomTools {
    /// <summary>
    /// Gets the face from the element for the supplied stable representation of the face.
    /// </summary>
    internal static Face GetInstanceFaceFromReference(Element element, Reference reference) {
        // Get a tokenized stable representation of the reference.
        TokenizedReference tokenizedReference =
            TokenizedReference.Create(reference.ConvertToStableRepresentation(element.Document));

        // If the reference refers to an instance of a symbol geometry object.
        if (tokenizedReference is InstanceOfSymbolTokenizedStableRep ss) {
            // If the element for which the reference is made is a family instance.
            if (element is FamilyInstance familyInstance) {
                // If the instance geometry has been modified through operations such as scaling, the Reference of the
                // geometry object of the instance definition will not retain enough information to be able to
                // locate the corresponding geometry in such an instance. Must find the face on the instance geometry
                // that corresponds to the reference instead.
                if (familyInstance.HasModifiedGeometry()) {
                    // Get the untransformed geometry of the family instance.
                    GeometryElement geometryObjects = familyInstance
                        .GetOriginalGeometry(new Options { ComputeReferences = false });
                    // Get the transformed geometry of the instance, apply the transform.
                    // This allows us to reference the position of the object in the current context (the instance)
                    // instead of the context in which the instance was created and then positioned.
                    return GetFace(geometryObjects.GetTransformed(familyInstance.GetTransform()),
                        ss.GeometryObjectIndex);
                }

                // If there is no modified geometry, find the geometry in the instance using its stable representation.
                return GetFace(element.get_Geometry(new Options { ComputeReferences = true }),
                    Reference.ParseFromStableRepresentation(element.Document, ss.SymbolStableRep));
            }
        }

        // In all other cases, such as where the reference is to the instance geometry itself, simply retrieve the
        // geometry reference from the element's geometry object that corresponds to the reference.
        return element.GetGeometryObjectFromReference(reference) as Face;
    }

    internal static IEnumerable<Face> GetInstanceFacesFromReferences(Element element, IEnumerable<Reference> references, Options options) {
        return references.Select(x => GetInstanceFaceFromReference(element, x));
    }

    /// <summary>
    /// Searches for the Face representation by reference on the GeometryElement.
    /// </summary>
    /// <param name="geometryElement">GeometryElement object associated with Element.</param>
    /// <param name="symbolRef">The face geometry associated with a symbol, or the instance geometry object itself.</param>
    private static Face GetFace(GeometryElement geometryElement, Reference symbolRef) {
        // Searches nested GeometryInstances depth first and returns the first face whose reference
        // equals symbolRef, or null.
        foreach (GeometryObject geomObj in geometryElement) {
            if (geomObj is GeometryInstance ins) {
                Face face = GetFace(ins.GetInstanceGeometry(), symbolRef);
                if (face is not null) {
                    return face;
                }
            }

            // Only solids are searched; curves, meshes and empty solids are skipped.
            if (geomObj is Solid solid && !solid.Faces.IsEmpty) {
                foreach (Face face in solid.Faces) {
                    if (symbolRef.EqualTo(face.Reference)) {
                        return face;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Searches for the face representation with specified integer ID among items in the element.
    /// </summary>
    /// <param name="geometryElement">GeometryElement object associated with Element.</param>
    /// <param name="id">An integer used as ID.</param>
    private static Face GetFace(GeometryElement geometryElement, int id) {
        // Same walk as the reference overload, but matches the face by its integer Id; used for
        // instances with modified geometry, where no references are computed.
        foreach (GeometryObject geomObj in geometryElement) {
            if (geomObj is GeometryInstance ins) {
                Face face = GetFace(ins.GetInstanceGeometry(), id);
                if (face is not null) {
                    return face;
                }
            }

            if (geomObj is Solid solid && !solid.Faces.IsEmpty) {
                foreach (Face face in solid.Faces) {
                    if (face.Id.Equals(id)) {
                        return face;
                    }
                }
            }
        }

        return null;
    }
}
