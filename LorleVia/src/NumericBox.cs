/*
 * Limits a text box to digits by rejecting any typed text or paste that holds a non-digit.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorleVia
{
    /// <summary>
    /// A text box that takes digits only, typed or pasted.
    /// </summary>
    public class NumericBox : TextBox
    {
        public NumericBox()
        {
            DataObject.AddPastingHandler(this, OnPaste);
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
            base.OnPreviewTextInput(e);
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            string text = e.DataObject.GetData(typeof(string)) as string;
            // Non-text data, or text with any non-digit, cancels the whole paste instead of
            // filtering it.
            if (text == null || !text.All(char.IsDigit))
                e.CancelCommand();
        }
    }
}
