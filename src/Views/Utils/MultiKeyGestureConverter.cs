/*
 * Turns gesture text into a MultiKeyGesture, where the comma-separated parts give the key sequence
 * and modifiers are read only from the first part. For example, "Ctrl+K,D" yields Control with the
 * keys K then D.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Globalization;
using System.Windows;

namespace DalriVio.Views.Utils
{
    public class MultiKeyGestureConverter : TypeConverter
    {
        private readonly KeyConverter keyConverter = new KeyConverter();
        private readonly ModifierKeysConverter modifierKeysConverter = new ModifierKeysConverter();

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string[] parts = (value as string).Split(',');
            // In the first part the last '+'-separated name is the first key and all before it are
            // modifiers, e.g. "Ctrl+Shift+A".
            string[] firstPartNames = parts[0].Split('+');
            ModifierKeys modifiers = (ModifierKeys)modifierKeysConverter.ConvertFrom(string.Join("+", firstPartNames[..^1]));

            List<Key> keys = new List<Key> {(Key)keyConverter.ConvertFrom(firstPartNames[^1])};
            // Parts after the first are converted as single keys, with no modifier parsing.
            for (int i = 1; i < parts.Length; i++)
            {
                keys.Add((Key)keyConverter.ConvertFrom(parts[i]));
            }

            // Keys keep the order of the parts, starting with the first part's key.
            return new MultiKeyGesture(keys, modifiers);
        }
    }
}
