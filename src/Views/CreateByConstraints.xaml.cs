using Autodesk.Revit.DB;
using DalriVio.ViewModels.CreateByConstraints;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.Windows.Media;

namespace DalriVio.Views
{
    /// <summary>
    /// Interaction logic for CreateByConstraints.xaml
    /// </summary>
    public partial class CreateByConstraints : Window, IDisposable
    {
        private readonly List<ListBox> targetListBoxes = new List<ListBox>();

        public CreateByConstraints()
        {
            InitializeComponent();

            targetListBoxes = new List<ListBox>
            {
                AddStart,
                ShapeTargets,
                AddEnd,
                DistrTargets,
                LaceStartTargets,
                LaceEndTargets,
            };
        }

        /// <summary>
        /// Focus the selected item of the first target listBox with index != -1
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var listbox = targetListBoxes
                .FirstOrDefault(x => x.SelectedIndex != -1);

            if (listbox != null)
            {
                var listBoxItem = GetSelectedListboxItem(listbox);
                listBoxItem.Focus();
            }
        }

        /// <summary>
        /// Event method of <see cref="UIElement.PreviewKeyDown"/> event.
        /// <para>
        /// Works with target change and offset change.
        /// <list type="bullet">
        /// <item><term><see cref="Key.Up"/> / <see cref="Key.Down"/> / <see cref="Key.Space"/></term> sends current focus on listbox item to the next/previous</item>
        /// <item><term><see cref="Key.Delete"/></term> delete target</item>
        /// <item><term><see cref="Key.Back"/></term> clears target </item>
        /// </list>
        /// </para>
        /// <para>
        /// When focused on listboxItem, press a numeric key will focus automatically the offset.
        /// </para>
        /// </summary>
        /// <param name="sender"> <see cref="MainGrid"/> </param>
        /// <param name="e"> <see cref="KeyEventArgs"/> </param>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {            
            if (e.Key == Key.Space || e.Key == Key.Up || e.Key == Key.Down)
            {
                var listboxItem = FocusManager.GetFocusedElement(MainGrid) as ListBoxItem;
                if (listboxItem == null) return;

                var listBox = FindVisualParent<ListBox>(listboxItem);
                if (listBox == null) return;

                // && binds tighter than ||, so Up alone or Shift+Space moves back; plain Space and
                // Down fall to the forward branch.
                if (Keyboard.Modifiers == ModifierKeys.Shift && e.Key == Key.Space || e.Key == Key.Up)
                {
                    if (listBox.SelectedIndex == 0)
                    {
                        // From the first list, wrap back to the last list: LaceEndTargets when
                        // lace is used, else DistrTargets, skipping the lace lists.
                        var listBoxUp = listBox == targetListBoxes.First() 
                            ? MainViewModel.Instance.Choices.UseLace ? targetListBoxes.Last() : DistrTargets 
                            : targetListBoxes[targetListBoxes.IndexOf(listBox) - 1];
                        // Lands on the last item; an empty list gives index -1, and
                        // GetSelectedListboxItem then returns null, so focus stays.
                        listBoxUp.SelectedIndex = listBoxUp.Items.Count - 1;
                        GetSelectedListboxItem(listBoxUp)?.Focus();
                    }
                    else
                    {
                        // Focus follows the selection, so a typed digit edits the selected item.
                        listBox.SelectedIndex--;
                        GetSelectedListboxItem(listBox)?.Focus();
                    }
                }
                else
                {
                    if (listBox.SelectedIndex == listBox.Items.Count - 1)
                    {
                        // The forward wrap mirrors the backward one: DistrTargets is the end of
                        // the cycle when lace is off.
                        var listBoxDwn = listBox == LaceEndTargets || (listBox == DistrTargets && !MainViewModel.Instance.Choices.UseLace)
                            ? targetListBoxes.First()
                            : targetListBoxes[targetListBoxes.IndexOf(listBox) + 1];
                        
                        listBoxDwn.SelectedIndex = 0;
                        GetSelectedListboxItem(listBoxDwn)?.Focus();
                    }
                    else
                    {
                        listBox.SelectedIndex++;
                        GetSelectedListboxItem(listBox)?.Focus();
                    }
                }
                // Marked handled so the ListBox's own arrow and space handling does not move the
                // selection a second time.
                e.Handled = true;
            }
            // numeric value or Decimal or OemMinus or OemComma
            else if (e.Key >= Key.D0 && e.Key <= Key.D9
                || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9
                || e.Key == Key.Decimal || e.Key == Key.OemComma || e.Key ==  Key.OemMinus)
            {
                // Already typing in a TextBox, so the key must reach it unchanged.
                if (Keyboard.FocusedElement is TextBox) return;

                var listboxItem = Keyboard.FocusedElement as ListBoxItem;
                if (listboxItem == null) return;

                var presenter = FindVisualChild<ContentPresenter>(listboxItem);
                var template = presenter?.ContentTemplate;
                if (template == null) return;

                // The offset box lives inside the item's data template, so it is found by its name
                // against the template's presenter.
                var textBox = template.FindName("Offset", presenter) as TextBox;
                if (textBox == null) return;

                // Selecting all first makes the typed digit replace the old offset rather than
                // append to it.
                textBox.SelectAll();
                // focus on textBox will automatically assign the key pressed value on it.
                Keyboard.Focus(textBox);
            }
            else if (e.Key == Key.Return)
            {
                var textBox = Keyboard.FocusedElement as TextBox;
                if (textBox == null) return;

                var listboxItem = FindVisualParent<ListBoxItem>(textBox);
                if (listboxItem == null) return;

                // Return hands focus back to the item so arrow keys navigate lists again.
                Keyboard.Focus(listboxItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                var listboxItem = Keyboard.FocusedElement as ListBoxItem;
                if (listboxItem == null) return;

                var listbox = FindVisualParent<ListBox>(listboxItem);
                if (listbox == null) return;

                // The command acts on the view model's current target, not on the focused item;
                // focus is then restored to whatever the list selects afterwards.
                MainViewModel.Instance.DeleteTargetCommand.Execute(null);  
                Keyboard.Focus(GetSelectedListboxItem(listbox));
            }
            else if (e.Key == Key.Back)
            {
                var listboxItem = Keyboard.FocusedElement as ListBoxItem;
                if (listboxItem == null) return;

                var listbox = FindVisualParent<ListBox>(listboxItem);
                if (listbox == null) return;

                MainViewModel.Instance.BackSpaceTargetCommand.Execute(null);
                Keyboard.Focus(GetSelectedListboxItem(listbox));
            }
        }

        /// <summary>
        /// Returns the selected <see cref="ListBoxItem"/> of the passed <see cref="ListBox"/>
        /// </summary>
        /// <param name="listBox"><see cref="ListBox"/> to search <see cref="ListBoxItem"/> </param>
        /// <returns><see cref="ListBoxItem"/> at the selected index. If index out of bounds returns null</returns>
        private ListBoxItem GetSelectedListboxItem(ListBox listBox)
        {
            // Guards against -1 (no selection) and an index past the end left by a removal.
            if (-1 < listBox.SelectedIndex && listBox.SelectedIndex < listBox.Items.Count)
            {
                // Returns null when the item container has not been generated yet, such as for a
                // virtualized item off screen.
                return listBox.ItemContainerGenerator.ContainerFromIndex(listBox.SelectedIndex) as ListBoxItem;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search; returns the first match in child order, or null.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T) return (T)child;

                T childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null) return childOfChild;
            }
            return null;
        }

        /// <summary>
        /// Find visual parent of the passed child.
        /// </summary>
        /// <typeparam name="T"><see cref="ListBox"/> or <see cref="ListBoxItem"/></typeparam>
        /// <param name="child">Child <see cref="TextBox"/> or <see cref="ListBoxItem"/></param>
        /// <returns>Parent of type T. If not found returns null</returns>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Recurses up the visual tree; null when the root is reached without a match.
            var parentObj = VisualTreeHelper.GetParent(child);
            if (parentObj == null) return null;

            T parent = parentObj as T;
            if (parent == null) return FindVisualParent<T>(parentObj);

            return parent;
        }

        /// <summary>
        /// Set <see cref="ListBox.SelectedIndex"/> to -1 wtih every other listBox if focuses is set on this specific listbox
        /// </summary>
        /// <param name="sender"> <see cref="ListBox"/></param>
        /// <param name="e"> <see cref="KeyboardFocusChangedEventArgs"/></param>
        private void ListBox_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Keeps at most one list with a selection, which Window_Loaded and the key navigation
            // rely on to find the active list.
            var listbox = sender as ListBox;     
            if (listbox == null) return;

            // select all listboxes except itself then reset selectedIndex to -1            
            var unSelectListboxes = targetListBoxes.Except(new List<ListBox> { listbox });
            foreach (var uListBox in unSelectListboxes)
            {
                uListBox.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Makes TextBox.SelectAll() default if target is gotFocus by tab or gotKeyboardFocus
        /// </summary>
        /// <param name="sender"> <see cref="TextBox"/> </param>
        /// <param name="e"> <see cref="KeyboardFocusChangedEventArgs"/> </param>
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Only selects when nothing is selected, so a selection made by the user or by the
            // numeric-key path is kept.
            if (textBox.SelectionLength == 0)
            {
                textBox.SelectAll();               
            }
        }

        /// <summary>
        /// Makes TextBox.SelectAll() default if target is gotFocus by mouse
        /// </summary>
        /// <param name="sender"> <see cref="TextBox"/> </param>
        /// <param name="e"> <see cref="MouseEventArgs"/> </param>
        private void TextBox_LostMouseCapture(object sender, MouseEventArgs e) 
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            if (textBox.SelectionLength == 0)
            {
                textBox.SelectAll();
            }

            // Detached after one use so later clicks inside an already focused box can place the
            // caret normally.
            textBox.LostMouseCapture -= TextBox_LostMouseCapture; // detach event
        }

        /// <summary>
        /// Attach <see cref="TextBox.LostMouseCapture"/> event after LostKeyboardFocus because <see cref="TextBox.LostMouseCapture"/> fires first on mouse click than <see cref="TextBox.GotKeyboardFocus"/> so
        /// textBox.SelectAll set later the event is attached
        /// </summary>
        /// <param name="sender"> <see cref="TextBox"/> </param>
        /// <param name="e"> <see cref="KeyboardFocusChangedEventArgs"/> </param>
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Added on every focus loss; the handler removes itself, so at most one pending copy
            // is expected between clicks.
            textBox.LostMouseCapture += TextBox_LostMouseCapture;
        }

        /// <summary>
        /// Make textBox numeric only
        /// </summary>
        /// <param name="sender"> <see cref="TextBox"/> </param>
        /// <param name="e"> <see cref="TextCompositionEventArgs"/> </param>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {            
            // Handled is true when the text holds any non-digit, which blocks that input; digits
            // pass through.
            e.Handled = IsTextNonNumeric(e.Text);
        }

        private static bool IsTextNonNumeric(string str)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9]");
            return reg.IsMatch(str);
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the window background moves focus to the grid, taking it from any offset
            // box.
            MainGrid.Focus();
        }

        //-------------------------------------------------------------
        public void Dispose()
        {
            // Disposing the dialog closes the window.
            Close();
        }
    }
}
