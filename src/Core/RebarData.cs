/*
 * Serializable description of a rebar set, grouped under RebarData: bar type, view style, layout
 * rule and end treatment. Each wrapper keeps the live Revit object out of XML and stores a name or
 * plain value instead, so loading yields names rather than objects. Layout and end variants are
 * separate subclasses registered with XmlInclude, and the subclass chosen carries the meaning.
 */
using Autodesk.Revit.DB.Structure;
using DalriVio.ViewModels;
using System.Xml.Serialization;

namespace DalriVio.Core
{
    public class RebarData
    {
        public RebarBarTypeData? Bar { get; set; }
        public RebarStyleData? Style { get; set; }
        public RebarLayoutData? Layout { get; set; }
        public RebarEndsData? Ends { get; set; }
    }

    public class RebarBarTypeData
    {
        public RebarBarTypeData() { }
        public RebarBarTypeData(RebarBarType type)
        {
            Type = type;
            Name = type.Name;
        }

        [XmlIgnore]
        public RebarBarType? Type { get; set; }
        [XmlAttribute]
        public string? Name { get; set; }
    }

    public class RebarStyleData
    {
        public RebarStyleData() { }
        public RebarStyleData(RebarViewStyle style)
        {
            Type = style;
        }

        [XmlAttribute]
        public RebarViewStyle Type { get; set; }
    }

    [XmlInclude(typeof(RebarLayoutSingle))]
    [XmlInclude(typeof(RebarLayoutFixedNumber))]
    [XmlInclude(typeof(RebarLayoutMaximumSpacing))]
    [XmlInclude(typeof(RebarLayoutNumberWithSpacing))]
    [XmlInclude(typeof(RebarLayoutMinimumClearSpacing))]
    public class RebarLayoutData
    {
        public RebarLayoutData() { }

        /// <summary>
        /// Set only by each subclass constructor and never serialized, so after loading the rule
        /// follows from which subclass was read.
        /// </summary>
        [XmlIgnore]
        public RebarLayoutRule Rule { get; protected set; }
    }

    public class RebarLayoutSingle : RebarLayoutData
    {
        public RebarLayoutSingle()
        {
            Rule = RebarLayoutRule.Single;
        }

        /// <summary>
        /// Static, so XmlSerializer does not write it; a single layout always means one bar.
        /// </summary>
        public static readonly int Number = 1;
    }

    public class RebarLayoutFixedNumber : RebarLayoutData
    {
        public RebarLayoutFixedNumber() 
        {
            Rule = RebarLayoutRule.FixedNumber;
        }

        public int Number;
    }

    public class RebarLayoutMaximumSpacing : RebarLayoutData
    {
        public RebarLayoutMaximumSpacing()
        {
            Rule = RebarLayoutRule.MaximumSpacing;
        }

        public double Spacing;
    }

    public class RebarLayoutNumberWithSpacing : RebarLayoutData
    {
        public RebarLayoutNumberWithSpacing()
        {
            Rule = RebarLayoutRule.NumberWithSpacing;
        }

        public int Number;
        public double Spacing;
    }

    public class RebarLayoutMinimumClearSpacing : RebarLayoutData
    {
        public RebarLayoutMinimumClearSpacing()
        {
            Rule = RebarLayoutRule.MinimumClearSpacing;
        }

        public double Spacing;
    }


    [XmlInclude(typeof(RebarEndsLoopData))]
    public class RebarEndsData
    {
        public RebarEndsData() { }

        public RebarEndData? Start;
        public RebarEndData? End;
    }

    /// <summary>
    /// Adds no members; only its type marks the ends as a loop.
    /// </summary>
    public class RebarEndsLoopData : RebarEndsData
    {
        public RebarEndsLoopData() { }
    }

    [XmlInclude(typeof(RebarEndExtraSegmentData))]
    public class RebarEndData
    {
        public RebarEndData() { }

        public RebarHookTypeData? Hook;
    }

    [XmlType("ExtraSegment")]
    public class RebarEndExtraSegmentData : RebarEndData
    {
        public RebarEndExtraSegmentData() { }

        [XmlAttribute]
        public double Length;
    }

    public class RebarHookTypeData {
        public RebarHookTypeData() { }
        public RebarHookTypeData(RebarHookType type)
        {
            Type = type;
            Name = type.Name;
            // Converts the hook angle from radians to degrees, so π/2 becomes 90. It is not
            // written to XML, so it is set only when built from a live hook type.
            Angle = type.HookAngle * 180 / Math.PI;
        }

        [XmlIgnore]
        public RebarHookType? Type { get; set; }
        [XmlAttribute]
        public string? Name { get; set; }
        [XmlIgnore]
        public double Angle { get; set; }
    }
}
