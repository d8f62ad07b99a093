/*
 * Input binding whose gesture must be a MultiKeyGesture; strings set in XAML go through
 * MultiKeyGestureConverter.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace DalriVio.Views.Utils;

public class MultiKeyBinding : InputBinding
{
    [TypeConverter(typeof(MultiKeyGestureConverter))]
    public override InputGesture Gesture
    {
        // Yields null if the base holds any other gesture type.
        get => base.Gesture as MultiKeyGesture;
        set
        {
            // Null and every other gesture type fail this check and throw.
            if (value is not MultiKeyGesture)
            {
                throw new ArgumentException();
            }

            base.Gesture = value;
        }
    }
}
