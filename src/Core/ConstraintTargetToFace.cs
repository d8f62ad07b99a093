/*
 * Planar host faces used as rebar constraint targets, plus the geometry built on them.
 * CreateFromReference resolves one picked face, while ProcessElement gathers the exposed planar
 * faces of a rebar host. Both store the instance-space PlanarFace, its reference, its stable
 * string form, the host and the face's cover type. GetPlane turns the face into an offset plane
 * that GetOffset measures against. GetCommonEdges finds shared straight edges, which
 * OrderByMatchingEdges uses to chain neighbouring faces into runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Xml.Serialization;

namespace DalriVio.Core
{
    /// <summary>
    /// Serialized under the element name Face.
    /// </summary>
    [XmlType(nameof(Face))]
    public class ConstraintTargetToFace : ConstraintTarget 
    {
        public ConstraintTargetToFace() { }

        [XmlIgnore]
        public PlanarFace? Face { get; private set; }
        /// <summary>
        /// Alias of the base IsClearSpacing, so the flag is written as the IsToCover attribute;
        /// true selects the ToCover constraint type.
        /// </summary>
        [XmlAttribute]
        public bool IsToCover { get => IsClearSpacing; set => IsClearSpacing = value; }
        [XmlIgnore]
        public RebarCoverType? RebarCoverType { get; private set; }
        [XmlIgnore]
        public RebarConstraintType ConstraintType => IsToCover ? RebarConstraintType.ToCover : RebarConstraintType.FixedDistanceToHostFace;
        [XmlIgnore]
        public override XYZ? CoverNormal => Face!.FaceNormal;

        /// <summary>
        /// Throws instead of returning null when the element is missing, cannot host rebar, or the
        /// referenced face is not planar once mapped to instance geometry. The cover type is read
        /// per face, so faces of one host can carry different covers.
        /// </summary>
        public static ConstraintTargetToFace? CreateFromReference(Document doc, Reference reference)
        {
            Element? element = doc.GetElement(reference);

            if (element == null) 
                throw new Exception("Cannot find the element behind the reference");

            RebarHostData? rebarHostData = RebarHostData.GetRebarHostData(element);
            if (rebarHostData == null) 
                throw new Exception("The element cannot host rebar.");

            if(InstanceGeomTools.GetInstanceFacesFromReferences(element,
                [reference],
                new Options() { ComputeReferences = true, IncludeNonVisibleObjects = false})
                .FirstOrDefault() is not PlanarFace instanceFace) 
                throw new Exception("Cannot find the instance face specified by the reference, or it is not a planar face");

            return new ConstraintTargetToFace 
            {
                Reference = reference, 
                StableRep = reference.ConvertToStableRepresentation(doc), 
                Host = new HostData(element), 
                RebarCoverType = rebarHostData.GetCoverType(reference), 
                Face = instanceFace 
            };
        }

        /// <summary>
        /// Throws if the element cannot host rebar. Family instances with modified geometry read
        /// planar faces from the element's own solids and keep those the host reports as exposed;
        /// other elements take the host's exposed-face list directly. Non-planar faces are skipped,
        /// so the result can be shorter than the reference list.
        /// </summary>
        internal static List<ConstraintTargetToFace> ProcessElement(Element element, Options options)
        {
            List<ConstraintTargetToFace> foundFaces = [];

            if (RebarHostData.GetRebarHostData(element) is not RebarHostData rebarHostData)
                throw new Exception("The element cannot host rebar.");

            //collecting faces
            List<Reference> faceReferences = [];

            //collecting to selectable references
            if (element is FamilyInstance fi && fi.HasModifiedGeometry())
                faceReferences.AddRange(
                    element.get_Geometry(options)
                        .OfType<Solid>()
                        .SelectMany(x => x.Faces
                            .OfType<PlanarFace>()
                            .Select(y => y.Reference)
                            .OfType<Reference>()
                            .Where(y => rebarHostData.IsFaceExposed(y))));
            else
                faceReferences = [.. rebarHostData.GetExposedFaces()];

            //collecting transformed faces
            var foundTransformedFaces = InstanceGeomTools.GetInstanceFacesFromReferences(
                element,
                faceReferences,
                options);

            // Each reference must map to exactly one instance face, so that index i in both lists
            // refers to the same face; a count mismatch throws.
            if (faceReferences.Count != foundTransformedFaces.Count())
                throw new Exception("The references are only partly of InstanceOfSymbolTokenizedStableRep type");

            for (int i = 0; i < faceReferences.Count; i++)
                if (foundTransformedFaces.ElementAt(i) is PlanarFace face)
                    foundFaces.Add(new ConstraintTargetToFace
                    {
                        Face = face,
                        Reference = faceReferences[i],
                        StableRep = faceReferences[i].ConvertToStableRepresentation(element.Document),
                        Host = new HostData(element),
                        RebarCoverType = rebarHostData.GetCoverType(faceReferences[i])
                    });

            return foundFaces;
        }

        /// <summary>
        /// Shifts the face along its normal by UserOffset plus plainOffset. Only for a to-cover
        /// target with a known cover type, it also adds clearOffset minus the cover distance.
        /// Example: UserOffset 0, plainOffset 0.1, cover 0.125 and clearOffset 0.05 give 0.1 +
        /// (0.05 - 0.125) = 0.025. The plane keeps the face's X and Y vectors.
        /// </summary>
        public override Plane GetPlane(double clearOffset, double plainOffset)
        {
            var offset = UserOffset
                + plainOffset
                + ((RebarCoverType != null && IsToCover ? 1 : 0) * (-(RebarCoverType?.CoverDistance ?? 0) + clearOffset));

            return Plane.CreateByOriginAndBasis(
                Face!.Origin + Face.FaceNormal * offset,
                Face.XVector,
                Face.YVector);
        }

        /// <summary>
        /// Casts a line from the point against the face normal onto the plane from GetPlane(0, 0),
        /// which still includes UserOffset and any cover shift. Returns the value
        /// IntersectLineWithPlane reports through its out parameter.
        /// </summary>
        public override double GetOffset(XYZ point)
        {
            ConstrainedRebarFactory.IntersectLineWithPlane(
                GetPlane(0, 0),
                Line.CreateUnbound(point, -Face!.FaceNormal),
                out double result);
            return result;
        }

        /// <summary>
        /// Compares every straight edge of this face with every straight edge of the other face,
        /// matching end points in either direction within IsAlmostEqualTo tolerance; curved edges
        /// never match. The returned edges belong to this face, and one edge appears again for each
        /// further edge it matches.
        /// </summary>
        public List<Edge> GetCommonEdges(ConstraintTargetToFace other)
        {
            List<Edge> commonEdges = [];
            foreach (EdgeArray? thisEdges in Face!.EdgeLoops)
            {
                foreach (Edge? thisCurveObject in thisEdges)
                    foreach (EdgeArray? otherEdges in other.Face!.EdgeLoops)
                        foreach (Edge? otherCurveObject in otherEdges)
                            if (thisCurveObject.AsCurve() is Line thisLine && otherCurveObject.AsCurve() is Line otherLine)
                            {
                                if (thisLine.GetEndPoint(0).IsAlmostEqualTo(otherLine.GetEndPoint(0))
                                && thisLine.GetEndPoint(1).IsAlmostEqualTo(otherLine.GetEndPoint(1)))
                                    commonEdges.Add(thisCurveObject);
                                else if (thisLine.GetEndPoint(0).IsAlmostEqualTo(otherLine.GetEndPoint(1))
                                && thisLine.GetEndPoint(1).IsAlmostEqualTo(otherLine.GetEndPoint(0)))
                                    commonEdges.Add(thisCurveObject);
                            }
            }
            return commonEdges;
        }

        /// <summary>
        /// Groups faces into chains in which each face shares a straight edge with its neighbour,
        /// then flattens the chains in the order they were made. The passed list is consumed as it
        /// works, so the caller's list ends up empty.
        /// </summary>
        public static IEnumerable<ConstraintTargetToFace> OrderByMatchingEdges(IList<ConstraintTargetToFace> disarray)
        {
            List<List<ConstraintTargetToFace>> unions = [];

            //create a union  with an arbitrary face that has something in common
            while (disarray.Count > 0)
            {
                int preMatchingFaces = disarray.Count;
                List<ConstraintTargetToFace> union = [disarray[0]];
                disarray.RemoveAt(0);

                // Repeats passes while the last pass removed a face. The first pass always runs,
                // because removing the seed already lowered the count.
                while (0 < disarray.Count && disarray.Count < preMatchingFaces)
                {
                    preMatchingFaces = disarray.Count;
                    for (int j = 0; j < disarray.Count; j++)
                    {
                        // Only the two chain ends are tested, so new faces attach at the front or
                        // back. Example: with seed A, C touches A giving [C, A], and on the next
                        // pass B touches C giving [B, C, A].
                        if (union.First().GetCommonEdges(disarray[j]).Count > 0)
                        {
                            union.Insert(0, disarray[j]);
                            disarray.RemoveAt(j);
                            // Steps back so the element that moved into slot j after the removal
                            // is not skipped.
                            j--;
                        }
                        else if (union.Last().GetCommonEdges(disarray[j]).Count > 0)
                        {
                            union.Add(disarray[j]);
                            disarray.RemoveAt(j);
                            j--;
                        }
                    }
                }

                unions.Add(union);
            }
            return unions.SelectMany(x => x);
        }
    }
}
