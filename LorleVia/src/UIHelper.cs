using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;

namespace LorleVia
{
    public static class UIHelper
    {
        /// <summary>
        /// Depth-first search that returns the first match, including parent itself. It descends
        /// through every child, so a match nested in a container of another type is found too.
        /// </summary>
        public static T FindChild<T>(this DependencyObject parent, Func<T, bool> predicate) where T : DependencyObject
        {
            if (parent == null)
                return null;
            if (parent is T && predicate((T)parent))
                return (T)parent;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                var d = FindChild(child, predicate);
                if (d != null)
                    return d;
            }

            return null;
        }

        public static Window GetParentWindow(this UserControl control)
        {
            DependencyObject p = control;
            // Stops at the first ancestor that is a Window; a control with no window above it
            // gives null.
            do
            {
                // The control's immediate parent is the first candidate.
                p = LogicalTreeHelper.GetParent(p);
            } while (p != null && !(p is Window));
            
            return p as Window;
        }

        /// <summary>
        /// The box's current text is the starting folder, and the text changes only when the user
        /// confirms with OK.
        /// </summary>
        public static void GetFolder(TextBox targetBox)
        {
            string output;
            var result = GetFolder(targetBox.Text, out output);
            if (result == System.Windows.Forms.DialogResult.OK)
                targetBox.Text = output;
        }
        
        public static System.Windows.Forms.DialogResult GetFolder(string defaultLocation, out string output)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            try
            {
                // Only a non-empty path to an existing folder is preselected; otherwise the dialog
                // opens at its default location.
                if (!String.IsNullOrEmpty(defaultLocation) && Directory.Exists(defaultLocation))
                    dlg.SelectedPath = defaultLocation;
            }
            catch { } //The message about incorrect parameter may be shown.
            var result = dlg.ShowDialog();
            // On Cancel or any other result, output is null.
            if (result == System.Windows.Forms.DialogResult.OK)
                output = dlg.SelectedPath;
            else
                output = null;
            dlg.Dispose();
            return result;
        }
    }
}
