/*
 * Defines the single-entry target collections for the start and end of the lace bar. Each
 * constructor sets one default entry that stands for a target taken from the link bar.
 * UpdateHandles renames that entry's handle and builds its image name from the lace bar's current
 * end option and hook, read through MainViewModel.Instance.Choices, so Choices must be set before
 * it runs.
 */
using System.Collections.Generic;

namespace DalriVio.ViewModels
{
    public class LaceStartTargetObserveableCollection : TargetObserveableCollection
    {
        public LaceStartTargetObserveableCollection()
        {
            Defaults = new List<TargetViewModel>
            {
                new TargetViewModel
                {
                    HandleName = "Start of Bar",
                    TargetName = "<Same as Link Bar Plane>",
                    IsToCover = true,
                },
            };
        }
        public override void UpdateHandles()
        {
            if (Count == 0)
                return;
            var lace = CreateByConstraints.MainViewModel.Instance.Choices.Lace;
            // The hook is taken from the standard or stirrup hook list, depending on the lace
            // style, and its angle name becomes part of the image file name.
            string hookName = lace.Style.Type == Core.RebarViewStyle.Standard
                ? GetHookAngleName(lace.Ends.Start.StandardHook) : GetHookAngleName(lace.Ends.Start.StirrupHook);

            if (lace.Ends.Start.IsExtraSegment)
            {
                this[0].HandleName = "Segment 1";
                this[0].HandleImgName = $"LaceStartExtraHook{hookName}.png";
            }
            else
            {
                this[0].HandleName = "Start of Bar";
                this[0].HandleImgName = $"LaceStartSimpleHook{hookName}.png";
            }
        }
    }
    public class LaceEndTargetObserveableCollection : TargetObserveableCollection
    {
        public LaceEndTargetObserveableCollection()
        {
            Defaults = new List<TargetViewModel>
            {
                new TargetViewModel
                {
                    HandleName = "End of Bar",
                    TargetName = "<Same as Link Out of Plane Extent>",
                    IsToCover = true,
                },
            };
        }
        public override void UpdateHandles()
        {
            if (Count == 0)
                return;
            var lace = CreateByConstraints.MainViewModel.Instance.Choices.Lace;
            string hookName = lace.Style.Type == Core.RebarViewStyle.Standard
                ? GetHookAngleName(lace.Ends.End.StandardHook) : GetHookAngleName(lace.Ends.End.StirrupHook);

            if (lace.Ends.End.IsExtraSegment)
            {
                // When the start also has an extra segment, that segment is number 1, so the end
                // segment is number 3; otherwise the end segment is number 2.
                this[0].HandleName = $"Segment {(lace.Ends.Start.IsExtraSegment ? 3 : 2)}";
                this[0].HandleImgName = $"LaceEndExtraHook{hookName}.png";
            }
            else
            {
                this[0].HandleName = "End of Bar";
                this[0].HandleImgName = $"LaceEndSimpleHook{hookName}.png";
            }
        }
    }
}
