/*
 * Routes a ComboBox's SelectionChanged event to an ICommand set through the attached Command
 * value. Setting a command wires the handler, and clearing it to null unwires it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IcarosUICore.Behaviors
{
    public static class ComboBoxBehavior
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(ComboBoxBehavior),
                new PropertyMetadata(CommandChanged));

        public static ICommand GetCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(CommandProperty);
        }

        public static void SetCommand(DependencyObject obj, ICommand command)
        {
            obj.SetValue(CommandProperty, command);
        }

        public static void CommandChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ComboBox comboBox = target as ComboBox;

            if (comboBox != null)
            {
                // Removing before adding keeps one handler per combo box when the command is
                // replaced.
                comboBox.SelectionChanged -= SelectionChanged;
                if (e.NewValue != null)
                {
                    comboBox.SelectionChanged += SelectionChanged;
                }
            }
        }

        private static void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ICommand command = GetCommand(sender as ComboBox);
            if (command != null)
            {
                // The command receives a two-element object array holding the sender first and the
                // event args second, and CanExecute is never consulted.
                command.Execute(new object[] { sender, e});
            }
        }
    }
}
