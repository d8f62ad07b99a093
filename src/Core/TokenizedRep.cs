namespace DalriVio.Core
{
    /// <summary>
    /// Tokenized string representation of
    /// an element rerefence.
    /// </summary>
    public class TokenizedRep
    {
        /// <summary>
        /// The complete set of tokens.
        /// </summary>
        public string[] Tokens;

        /// <summary>
        /// Id of element.
        /// </summary>
        public string InstanceUniqueId { get; protected set; }

        /// <summary>
        /// Index with which to query the element for a specific sub-object.
        /// </summary>
        public int GeometryObjectIndex { get; protected set; }

        /// <summary>
        /// Type of reference.
        /// </summary>
        public Autodesk.Revit.DB.ElementReferenceType ReferenceType { get; protected set; }

        /// <summary>
        /// Construct a <see cref="TokenizedRep"/>
        /// from complete tokenized string array.
        /// </summary>
        /// <param name="tokens"></param>
        public TokenizedRep(string[] tokens)
        {
            // Expects at least two tokens: the first is the element id, the second an integer
            // index, the last a reference-type suffix. A shorter array or non-numeric index throws
            // here.
            Tokens = tokens;
            InstanceUniqueId = tokens[0];
            GeometryObjectIndex = int.Parse(tokens[1]);

            // TryParse ignores its result, so an unmatched last token leaves ReferenceType at the
            // enum's default value rather than throwing.
            System.Enum.TryParse<Autodesk.Revit.DB.ElementReferenceType>("REFERENCE_TYPE_" + tokens[tokens.Length - 1],
                out Autodesk.Revit.DB.ElementReferenceType refType);

            ReferenceType = refType;
        }

        /// <summary>
        /// Construct a <see cref="TokenizedRep"/>
        /// from element id.
        /// </summary>
        /// <param name="instanceUniqueId"></param>
        protected TokenizedRep(string instanceUniqueId)
        {
            // Only the id is set; Tokens stays null and the other properties keep their defaults.
            InstanceUniqueId = instanceUniqueId;
        }
    }
}
