namespace DalriVio.Views.Utils;

/// <summary>
/// A key gesture that matches when its keys are pressed in sequence with the modifiers held.
/// </summary>
public class MultiKeyGesture : KeyGesture
{
    private readonly IList<Key> keys;
    private int currentKeyIndex;

    public MultiKeyGesture(IEnumerable<Key> keys, ModifierKeys modifiers)
        : base(keys.First(), modifiers)
    {
        this.keys = keys.ToList();
    }

    public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
    {
        if (inputEventArgs is not KeyEventArgs args || args.IsRepeat)
            return false;

        if (Keyboard.Modifiers != Modifiers || args.Key != keys[currentKeyIndex])
        {
            currentKeyIndex = 0;
            return false;
        }

        if (++currentKeyIndex < keys.Count)
        {
            args.Handled = true;
            return false;
        }

        currentKeyIndex = 0;
        return true;
    }
}
