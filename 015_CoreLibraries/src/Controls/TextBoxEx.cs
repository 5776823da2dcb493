/*
 * Filters typed and pasted input by building the text that would result and refusing the edit when
 * it exceeds MaxLength or fails RegExp. The predicted text is the current text with the selection
 * replaced at the caret. A tap gesture focuses the box and empties it when the tap lands inside a
 * Button named ClearButton. A hold gesture focuses the box and selects everything. The paste
 * handler exists only between Loaded and Unloaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CoreLibraries.Common;
using CoreLibraries.Extensions;

namespace CoreLibraries.Controls
{
    public class TextBoxEx : TextBox, IDraggableControl
    {
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(TextBoxEx));
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public static readonly DependencyProperty NullValueProperty = DependencyProperty.Register(nameof(NullValue), typeof(string), typeof(TextBoxEx), new PropertyMetadata(null));
        public string NullValue
        {
            get { return (string)GetValue(NullValueProperty); }
            set { SetValue(NullValueProperty, value); }
        }

        /// <summary>
        /// Regex.IsMatch succeeds on a match anywhere in the text, so only a pattern anchored with
        /// ^ and $ constrains the whole value.
        /// </summary>
        public static readonly DependencyProperty RegExpProperty = DependencyProperty.Register(nameof(RegExp), typeof(string), typeof(TextBoxEx), new PropertyMetadata(null));
        public string RegExp
        {
            get { return (string)GetValue(RegExpProperty); }
            set { SetValue(RegExpProperty, value); }
        }

        public static readonly DependencyProperty ShowClearButtonProperty = DependencyProperty.Register(nameof(ShowClearButton), typeof(bool), typeof(TextBoxEx), new PropertyMetadata(false));
        public bool ShowClearButton
        {
            get { return (bool)GetValue(ShowClearButtonProperty); }
            set { SetValue(ShowClearButtonProperty, value); }
        }



        public TextBoxEx()
        {
            Gesture.SetIsTapEnabled(this, true);
            Gesture.AddTapHandler(this, new TapRoutedEventHandler(Tap));
            Gesture.SetIsHoldEnabled(this, true);
            Gesture.AddHoldHandler(this, new TapRoutedEventHandler(Hold));
            Loaded += TextBoxEx_Loaded;
            Unloaded += TextBoxEx_Unloaded;
            PreviewTextInput += TextBoxEx_PreviewTextInput;

        }

        private void TextBoxEx_Unloaded(object sender, RoutedEventArgs e)
        {
            DataObject.RemovePastingHandler(this, Control_Paste);
        }

        private void TextBoxEx_Loaded(object sender, RoutedEventArgs e)
        {
            DataObject.AddPastingHandler(this, Control_Paste);
        }

        /// <summary>
        /// Marking the event handled stops the typed characters from being inserted. The length
        /// check runs first, so an over-long edit is refused even when it would match.
        /// </summary>
        private void TextBoxEx_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string text = ModifiedText(e.Text);

            if (MaxLength > 0 && text.Length > MaxLength)
            {
                e.Handled = true;
                return;
            }

            if (!IsTextValid(text))
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Any paste without text data is cancelled. Text data goes through Converter.ToString and
        /// the same length and pattern checks as typing.
        /// </summary>
        private void Control_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string pastingText = Converter.ToString(e.DataObject.GetData(DataFormats.Text));
                string text = ModifiedText(pastingText);

                if (MaxLength > 0 && text.Length > MaxLength)
                {
                    e.CancelCommand();
                    return;
                }

                if (!IsTextValid(text))
                {
                    e.CancelCommand();
                    return;
                }
            }
            else
            {
                e.CancelCommand();
            }
        }


        #region Gestures
        /// <summary>
        /// The search walks up from the tapped element, so taps on the clear button's inner content
        /// also count.
        /// </summary>
        private void Tap(object sender, TapRoutedEventArgs e)
        {
            if (Focusable && !IsFocused) Focus();
            FrameworkElement originalSource = e.OriginalSource as FrameworkElement;
            Button clearBtn = originalSource?.FindRecursiveParent<Button>(b => b.Name == "ClearButton", true);
            if (clearBtn != null)
            {
                Text = null;
            }
        }

        private void Hold(object sender, TapRoutedEventArgs e)
        {
            if (Focusable && !IsFocused) Focus();
            SelectAll();
        }


        #endregion

        /// <summary>
        /// A null or empty RegExp accepts any text.
        /// </summary>
        private bool IsTextValid(string text)
        {
            if (!string.IsNullOrEmpty(RegExp))
            {
                return System.Text.RegularExpressions.Regex.IsMatch(text, RegExp);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Example: Text "abcd", caret 1 and selection "bc" remove two characters to give "ad",
        /// then inserting "X" gives "aXd". An empty Text returns the added text alone.
        /// </summary>
        private string ModifiedText(string addText)
        {
            int selectionCount = SelectedText.Length;
            int caretIndex = CaretIndex;
            string _text = Text;
            if (string.IsNullOrEmpty(_text))
            {
                return addText;
            }
            _text = _text.Remove(caretIndex, selectionCount);
            return _text.Insert(caretIndex, addText);
        }

        /// <summary>
        /// Read-only boxes report true; editable ones report false.
        /// </summary>
        public bool CanDrag()
        {
            return IsReadOnly;
        }
    }
}
