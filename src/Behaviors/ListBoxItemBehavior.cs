/*
 * Defines an IsHighlighted attached bool that any element can carry. It has no change callback, so
 * setting it has no effect by itself, and an unset value reads as false.
 */
using System.Windows;
using System.Windows.Controls;

namespace IcarosUICore.Behaviors
{
    public class ListBoxItemBehavior
    {
        public static readonly DependencyProperty IsHighlightedProperty =
                    DependencyProperty.RegisterAttached("IsHighlighted", typeof(bool), typeof(ListBoxItemBehavior),
                        new PropertyMetadata());

        public static bool GetIsHighlighted(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsHighlightedProperty);
        }

        public static void SetIsHighlighted(DependencyObject obj, bool isHighlighted)
        {
            obj.SetValue(IsHighlightedProperty, isHighlighted);
        }
    }
}
