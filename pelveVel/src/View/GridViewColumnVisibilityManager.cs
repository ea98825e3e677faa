/*
 * Lets a GridView column be hidden through an attached bool property. Setting it false stores the
 * column's current width in a static dictionary keyed by column and sets the width to zero.
 * Setting it true again restores the stored width.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace pelveVel.View
{
    public class GridViewColumnVisibilityManager
    {
        /// <summary>
        /// The default is true, so columns start visible and the callback runs only when the value
        /// actually changes.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(GridViewColumnVisibilityManager), new UIPropertyMetadata(true, OnIsVisibleChanged));
        private static Dictionary<GridViewColumn, double> originalColumnWidths = new Dictionary<GridViewColumn, double>();
        public static bool GetIsVisible(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsVisibleProperty);
        }
        public static void SetIsVisible(DependencyObject obj, bool value)
        {
            obj.SetValue(IsVisibleProperty, value);
        }
        static void OnIsVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var column = d as System.Windows.Controls.GridViewColumn;
            if (column == null)
                return;
            if (!GetIsVisible(column))
            {
                originalColumnWidths[column] = column.Width;
                column.Width = 0;
            }
            else
            {
                // The width is restored only if it is still zero, so a width set while the column
                // was hidden is kept.
                if (column.Width == 0)
                    column.Width = originalColumnWidths[column];
            }
        }
    }
}
