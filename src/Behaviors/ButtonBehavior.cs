/*
 * Lets a Button open a web address: setting the attached UrlLink value on a Button hooks its Click
 * event, and each click reads the value back and starts it as an absolute URI. Setting it on any
 * other element does nothing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace IcarosUICore.Behaviors
{
    public class ButtonBehavior
    {
        public static readonly DependencyProperty UrlLinkProperty =
            DependencyProperty.RegisterAttached("UrlLink", typeof(string), typeof(ButtonBehavior),
                new PropertyMetadata(UrlLinkChanged));

        public static string GetUrlLink(DependencyObject obj)
        {
            return (string)obj.GetValue(UrlLinkProperty);
        }

        public static void SetUrlLink(DependencyObject obj, string url)
        {
            obj.SetValue(UrlLinkProperty, url);
        }

        public static void UrlLinkChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            Button button = target as Button;

            if (button != null)
            {
                // Detaching first keeps a single handler when the link is set again on the same
                // button, and a null value leaves it detached.
                button.Click -= UrlButtonClicked;
                if (e.NewValue != null)
                {
                    button.Click += UrlButtonClicked;
                }
            }
        }

        private static void UrlButtonClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            string navigationTarget = GetUrlLink(sender as DependencyObject);

            if (string.IsNullOrEmpty(navigationTarget))
            {
                return;
            }

            Uri uri = null;
            // Only absolute URIs launch; a relative string such as "docs/help" fails TryCreate and
            // the click does nothing.
            if (Uri.TryCreate(navigationTarget, UriKind.Absolute, out uri))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri));
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // If starting the URI directly throws Win32Exception, this retries by passing
                    // it as an argument to a named executable; an exception here is not caught.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("IExplore.exe", uri.AbsoluteUri));
                } 
            }
        }
    }
}
