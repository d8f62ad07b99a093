namespace DalriVio.Core.ConstrainedRebar
{
    using Autodesk.Revit.DB;
    using System;

    internal class ConstrainedShapeTargetAttacherFixed : ConstrainedShapeTargetAttacher
    {
        /// <summary>
        /// Create a new attachment strategy to attach a rebar to a target such that the
        /// resultant rebar segment has a given fixed length.
        /// </summary>
        /// <param name="length">The desired rebar segment length (signed)</param>
        public ConstrainedShapeTargetAttacherFixed(double length)
        {
            this.Length = length;
        }

        public double Length { get; }

        /// <summary>
        /// Replace the first target with the edge target
        /// Insert a copy of the second target in front of it
        /// </summary>
        public override void AddStart(ConstrainedRebarModel model, ConstraintTarget newEdgeTarget)
        {
            // ShapeTargets must hold at least two entries; index 1 is read before index 0 is
            // overwritten, so the copy is taken from the neighbour of the edge.
            ConstraintTarget oldTarget = model.ShapeTargets[1];
            model.ShapeTargets[0] = newEdgeTarget;

            ConstraintTarget copyTarget = ConstraintTarget.Create(oldTarget);
            // Inserting at 0 shifts the edge target to index 1, so the list grows by one and the
            // copy becomes the new outermost target whose offset sets the fixed length.
            model.ShapeTargets.Insert(0, copyTarget);
        }

        /// <summary>
        /// Replace the last target with the edge target
        /// Append a copy of the second to last target after it
        /// </summary>
        public override void AddFinish(ConstrainedRebarModel model, ConstraintTarget newEdgeTarget)
        {
            // Needs at least two targets; the second to last is read before the last slot is
            // replaced.
            ConstraintTarget oldTarget = model.ShapeTargets[model.ShapeTargets.Count - 2];
            model.ShapeTargets[model.ShapeTargets.Count - 1] = newEdgeTarget;

            // add a copy of the oldTarget for the fixed length
            ConstraintTarget copyTarget = ConstraintTarget.Create(oldTarget);
            // After the append the edge target sits at Count - 2 and the copy at Count - 1, which
            // is the layout SetFixedSegmentOffset expects.
            model.ShapeTargets.Add(copyTarget);
        }

        /// <summary>
        /// Sets the fixed length of the end of the rebar by altering the offsets of its targets
        /// </summary>
        /// <param name="end">Whether we set the start or end of the rebar</param>
        internal void SetFixedSegmentOffset(ConstrainedRebarModel model, bool end, bool isInnerEdgeReverse = false)
        {
            //Fixed length calculation. Take the desired end point of the inner constrained edge, and subtract or add the barDiameter and bendDiameter, depending on the
            //position of the edge and the direction of the inner normal. Then take the outer normal direction, and offset along that direction by the length
            //component of the last segment - for this, take the outer normal dot inner normal. Then, calculate the intersection of these two planes, the outer plane,
            //and the base plane.
            ConstraintTarget nextTarget = model.ShapeTargets[end ? model.ShapeTargets.Count - 2 : 1];
            // now we can calculate the offset for the last barPlane that we have changed
            // this will constrain the distance the rebar moves to create the second part
            ConstraintTarget innerTarget = model.ShapeTargets[end ? model.ShapeTargets.Count - 3 : 2];
            // Inner and next normals must not be parallel, or the cross product is zero and
            // Normalize gives no usable direction.
            XYZ crossDirection = innerTarget.Normal.CrossProduct(nextTarget.Normal).Normalize(); //crossDirection is in plane
            XYZ innerOffsetDirection = innerTarget.Normal.CrossProduct(crossDirection.Negate()).Normalize() *
                ((isInnerEdgeReverse == true) ? -1 : 1);
            // The sign of Length flips the segment direction, so a negative length builds the
            // segment on the opposite side.
            XYZ lengthSegmentDirection = nextTarget.Normal.CrossProduct(crossDirection.Negate()).Normalize() * Math.Sign(Length);
            XYZ outerOrigin;

            // Both planes are moved by minus half a bar diameter, so they pass through the bar
            // surface rather than the target face.
            Plane outerPlane = Plane.CreateByNormalAndOrigin(innerTarget.Normal * Math.Sign(Length),
                innerTarget.GetConstrainedBarPlane(-model.BarDiameter / 2).Origin);

            Plane nextPlane = Plane.CreateByNormalAndOrigin(nextTarget.Normal * ((isInnerEdgeReverse == true) ? -1 : 1),
                nextTarget.GetConstrainedBarPlane(-model.BarDiameter / 2).Origin);

            // An angle over 90 degrees means the segment runs against the inner offset side, so
            // the bend allowance must be taken off before stepping along the segment.
            if (lengthSegmentDirection.AngleTo(innerOffsetDirection) > Math.PI / 2)
            {
                //If edge direction is not pointing in the same plane direction as the offset
                IntersectionHelpers.Intersect3Planes(model.Plane,
                    Plane.CreateByNormalAndOrigin(outerPlane.Normal, outerPlane.Origin
                    - outerPlane.Normal * (model.BarDiameter / 2 + model.BendDiameter / 2)), //we subtract bar diameter for cover requirement
                    Plane.CreateByNormalAndOrigin(nextPlane.Normal, nextPlane.Origin//we add cover requirement so the end is exactly at
                    - nextPlane.Normal * (model.BarDiameter / 2 + model.BendDiameter / 2)), //the desired rebar edge end point
                    out outerOrigin);

                // Adds the bend allowance back along the next normal, then walks Abs(Length) minus
                // (bar diameter + half bend diameter); for example Length 1.0, bar 0.04, bend 0.2
                // gives a walk of 0.86.
                outerOrigin = outerOrigin + nextPlane.Normal * (model.BarDiameter / 2 +
                    model.BendDiameter / 2) + lengthSegmentDirection * (Math.Abs(Length) - (model.BarDiameter + model.BendDiameter / 2));
            }
            else
            {
                // Same-side case: intersect planes pushed out by half a bar diameter, with no bend
                // allowance.
                IntersectionHelpers.Intersect3Planes(model.Plane,
                    Plane.CreateByNormalAndOrigin(outerPlane.Normal, outerPlane.Origin
                    + outerPlane.Normal * (model.BarDiameter / 2)),
                    Plane.CreateByNormalAndOrigin(nextPlane.Normal, nextPlane.Origin
                    + nextPlane.Normal * model.BarDiameter / 2),
                    out outerOrigin);

                // Steps the full Abs(Length) along the segment and pulls back the half bar
                // diameter added to the next plane.
                outerOrigin = outerOrigin + lengthSegmentDirection * Math.Abs(Length)
                    - nextPlane.Normal * model.BarDiameter / 2;
            }

            //SET OFFSET OF BASE plane
            ConstraintTarget target = model.ShapeTargets[end ? model.ShapeTargets.Count - 1 : 0]; //0 gets set for the end, must reset
            // Offset is reset before measuring so the intersection is taken from the unshifted bar
            // plane, not one already moved by an earlier call.
            target.Offset = 0;
            double offset;
            IntersectionHelpers.IntersectLineWithPlane(target.GetConstrainedBarPlane(0), Line.CreateUnbound(outerOrigin, target.Normal
                ), out offset);
            // Offset is stored negated, which moves the outer bar plane through outerOrigin.
            target.Offset = -offset;
        }
    }
}
