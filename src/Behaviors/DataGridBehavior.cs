/*
 * Adds two attached values for DataGrid. ScrollToItem scrolls the grid to whatever item it is set
 * to. ItemsSelected forwards each selection change to an ICommand along with the grid's
 * SelectedItems. Both values are ignored on targets that are not a DataGrid. The command handler
 * is wired or unwired in the property-changed callback, depending on whether the old and new
 * values are null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IcarosUICore.Behaviors
{
    public class DataGridBehavior
    {
        public static readonly DependencyProperty ScrollToItemProperty =
            DependencyProperty.RegisterAttached("ScrollToItem", typeof(object), typeof(DataGridBehavior),
                new PropertyMetadata(ScrollToItemChanged));

        public static object GetScrollToItem(DependencyObject obj)
        {
            return (obj.GetValue(ScrollToItemProperty));
        }

        public static void SetScrollToItem(DependencyObject obj, object item)
        {
            obj.SetValue(ScrollToItemProperty, item);
        }

        public static void ScrollToItemChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            DataGrid datagrid = target as DataGrid;

            if (datagrid != null && e.NewValue != null)
            {
                // Scrolling happens only when the value changes, so setting the same item again
                // does not re-scroll, and a null value is ignored.
                datagrid.ScrollIntoView(e.NewValue);
            }
        }

        #region Items Selected

        public static readonly DependencyProperty ItemsSelectedProperty =
            DependencyProperty.RegisterAttached("ItemsSelected", typeof(ICommand), typeof(DataGridBehavior),
                new PropertyMetadata(DataGridSelectionChangedEvent));

        public static ICommand GetItemsSelected(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(ItemsSelectedProperty);
        }

        public static void SetItemsSelected(DependencyObject obj, ICommand value)
        {
            obj.SetValue(ItemsSelectedProperty, value);
        }

        public static void DataGridSelectionChangedEvent(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            DataGrid datagrid = target as DataGrid;

            if (datagrid != null)
            {
                // Hooking only on a null-to-command change and unhooking only on a command-to-null
                // change keeps one handler per grid. Swapping one command for another leaves the
                // existing handler in place, and it reads the current command on each event.
                if (e.OldValue == null && e.NewValue != null)
                {
                    datagrid.SelectionChanged += ExecuteDataGridSelectionChanged;
                }
                else if (e.OldValue != null && e.NewValue == null)
                {
                    datagrid.SelectionChanged -= ExecuteDataGridSelectionChanged;
                }
            }
        }

        private static void ExecuteDataGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid datagrid = sender as DataGrid;
            ICommand command = (ICommand)datagrid.GetValue(ItemsSelectedProperty);
            // SelectedItems goes to both CanExecute and Execute, so the command sees every
            // selected row, not just SelectedItem.
            if (command != null && command.CanExecute(datagrid.SelectedItems))
            {
                command.Execute(datagrid.SelectedItems);
            }
        } 

        #endregion
    }
}
