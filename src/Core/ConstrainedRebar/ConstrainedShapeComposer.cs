/*
 * Composers decide where each picked target goes in a model's ShapeTargets, which prompt the pick
 * shows, and which stored targets were actually picked by the user. The loop composer closes the
 * shape by wrapping duplicate targets around both ends. The open composer delegates its two ends
 * to attachers, and a ConstrainedShapeTargetAttacherFixed end adds an extra target plus a fixed
 * segment offset.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalriVio.Core.ConstrainedRebar
{
	internal abstract class ConstrainedShapeComposer
	{
		internal virtual int MinTargetCount { get; } = 3;
		internal virtual bool AllowsContinousSelection { get; } = true;

		internal abstract void AddFinish(ConstrainedRebarModel model, ConstraintTarget target);

		internal abstract string GetPickPrompt(bool isRebarCreated, int targetCount);

		internal abstract List<ConstraintTarget> GetPickedTargets(List<ConstraintTarget> shapeTargets);
	}

	internal class ConstrainedShapeComposerLoop : ConstrainedShapeComposer
	{
		internal override int MinTargetCount { get; } = 5;
		/// <summary>
		/// Has no initializer, so it is false for loops.
		/// </summary>
		internal override bool AllowsContinousSelection { get; }

		/// <summary>
		/// The first two picks are simply appended. The third turns [A,B] plus C into [C,A,B,C,A],
		/// which gives four nodes forming a closed triangle. Later picks rewrap the list: adding D
		/// gives [D,A,B,C,D,A].
		/// </summary>
		internal override void AddFinish(ConstrainedRebarModel model, ConstraintTarget target)
		{
			var targets = model.ShapeTargets;

			if (targets.Count < MinTargetCount - 3)
			{
				targets.Add(target);

				if (model.Plane == null)
				{
					model.TrySetDefaultRebarPlane();
				}
			}
			else if (targets.Count == MinTargetCount - 3)
			{
				targets.Add(target);
				targets.Add(targets[0]);
				targets.Insert(0, target);
			}
			else
			{
				targets[targets.Count - 1] = target;
				targets.Add(targets[1]);
				targets[0] = target;
			}
		}

		internal override string GetPickPrompt(bool isRebarCreated, int targetCount)
		{
			return (isRebarCreated ? "Esc to finish. " : "")
				+ "Select a target along the side of the " + (targetCount == 0 ? "first" : "next") + " segment.";
		}

		/// <summary>
		/// Strips the wrapping entries once the loop is closed: [C,A,B,C,A] returns [A,B,C].
		/// </summary>
		internal override List<ConstraintTarget> GetPickedTargets(List<ConstraintTarget> targets)
		{
			if (targets.Count > MinTargetCount - 3)
			{
				return targets.Skip(1).Take(targets.Count - 2).ToList();
			}

			return targets;
		}
	}

	internal class ConstrainedShapeComposerOpen : ConstrainedShapeComposer
	{
		private readonly ConstrainedShapeTargetAttacher attacher0;
		private readonly ConstrainedShapeTargetAttacher attacher1;

		/// <summary>
		/// Holds the same two attachers for indexed access.
		/// </summary>
		protected readonly ConstrainedShapeTargetAttacher[] attachers;

		public ConstrainedShapeComposerOpen(ConstrainedShapeTargetAttacher attacher0, ConstrainedShapeTargetAttacher attacher1)
		{
			this.attacher0 = attacher0;
			this.attacher1 = attacher1;
			attachers = new ConstrainedShapeTargetAttacher[] { attacher0, attacher1 };
		}

		/// <summary>
		/// The second pick puts the result of ConstraintTarget.Create(target) in front when the
		/// start attacher is fixed, and appends the target again when the finish attacher is fixed,
		/// before the finish attacher runs.
		/// </summary>
		internal override void AddFinish(ConstrainedRebarModel model, ConstraintTarget target)
		{
			var targets = model.ShapeTargets;

			if (targets.Count == 0)
			{
				targets.Add(target);
			}
			else if (targets.Count == 1)
			{
				if (attacher0 is ConstrainedShapeTargetAttacherFixed)
				{
					model.ShapeTargets.Insert(0, ConstraintTarget.Create(target));
				}

				if (attacher1 is ConstrainedShapeTargetAttacherFixed)
				{
					targets.Add(target);
				}

				attachers[1].AddFinish(model, target);
			}
			else
			{
				attachers[1].AddFinish(model, target);
			}

			if (model.Plane == null)
			{
				model.TrySetDefaultRebarPlane();
			}

			// With 3 or 4 targets, both fixed ends set their offsets, each told whether the other
			// end's Length is negative. With more targets, only the finish end is updated.
			if (targets.Count >= 3)
			{
				if (targets.Count <= 4)
				{
					var negativeMain = attacher0 is ConstrainedShapeTargetAttacherFixed fixed0 ?
						fixed0.Length < 0 : false;
					var negativeSecondary = attacher1 is ConstrainedShapeTargetAttacherFixed fixed1 ?
						fixed1.Length < 0 : false;

					(attacher0 as ConstrainedShapeTargetAttacherFixed)?.SetFixedSegmentOffset(model, false, negativeSecondary);
					(attacher1 as ConstrainedShapeTargetAttacherFixed)?.SetFixedSegmentOffset(model, true, negativeMain);
				}
				else
				{
					(attacher1 as ConstrainedShapeTargetAttacherFixed)?.SetFixedSegmentOffset(model, true, false);
				}
			}
		}

		internal override string GetPickPrompt(bool isRebarCreated, int targetCount)
		{
			string prompt = isRebarCreated ? "Esc to finish. Select a target " : "Select a target ";

			if (targetCount == 0)
			{
				if (attacher0 is ConstrainedShapeTargetAttacherFixed)
				{
					prompt += "along the side of the " + (targetCount == 0 ? "first" : "next") + " segment.";
				}
				else
				{
					prompt += "where the rebar starts";
				}
			}
			else
			{
				if (attacher1 is ConstrainedShapeTargetAttacherFixed)
				{
					prompt += "along the side of the next segment.";
				}
				else if (targetCount == 1)
				{
					prompt += "along the side of the first segment.";
				}
				else
				{
					prompt += "where the rebar ends";
				}
			}

			return prompt;
		}

		/// <summary>
		/// Drops the entries added by fixed ends on either side; lists of zero or one entry are
		/// returned as they are.
		/// </summary>
		internal override List<ConstraintTarget> GetPickedTargets(List<ConstraintTarget> targets)
		{
			if (targets.Count <= 1)
				return targets;

			var list = new List<ConstraintTarget>(targets);
			if (attacher0 is ConstrainedShapeTargetAttacherFixed)
			{
				list.RemoveAt(0);
			}

			if (attacher1 is ConstrainedShapeTargetAttacherFixed)
			{
				list.RemoveAt(list.Count - 1);
			}

			return list;
		}
	}

	/// <summary>
	/// The base attacher inserts start targets at the front and appends finish targets; subclasses
	/// may override either.
	/// </summary>
	internal class ConstrainedShapeTargetAttacher
	{
		public virtual void AddStart(ConstrainedRebarModel model, ConstraintTarget target)
		{
			model.ShapeTargets.Insert(0, target);
		}

		public virtual void AddFinish(ConstrainedRebarModel model, ConstraintTarget target)
		{
			model.ShapeTargets.Add(target);
		}
	}
}
