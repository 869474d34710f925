/*
 * Provides a XAML markup value equal to a double application resource, looked up by key, plus a
 * fixed addition.
 */
using System;
using System.Windows;
using System.Windows.Markup;


namespace IcarosUICore.Converters {
    public class AddDoubleExtension : MarkupExtension {
        public AddDoubleExtension(string resourceName, double addition) {
            ResourceName = resourceName;
            Addition = addition;
        }

        [ConstructorArgument("resourceName")]
        public string ResourceName { get; set; }

        [ConstructorArgument("addition")]
        public double Addition { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider) {
            var value = Application.Current.Resources[ResourceName] as double?;
            // A missing or non-double resource makes value null, so the sum is null and only
            // Addition is returned: 10 plus 5 gives 15, missing gives 5.
            return value + Addition ?? Addition;
        }
    }
}
