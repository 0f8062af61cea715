// Stand-in for the DevExpress WPF controls the views use (DevExpress.Xpf.Core and DevExpress.Xpf.Editors):
// plain WPF controls under the DevExpress names, so that the views build.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]

namespace DevExpress.Xpf.Core
{
    public class ThemedWindow : Window
    {
    }

    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(messageBoxText, caption, button, icon);
        }
    }
}

namespace DevExpress.Xpf.Editors
{
    public class TextEdit : TextBox
    {
    }

    /// <summary>
    /// A text box holding a decimal between MinValue and MaxValue.
    /// </summary>
    public class SpinEdit : TextBox
    {
        public decimal MinValue { get; set; } = decimal.MinValue;
        public decimal MaxValue { get; set; } = decimal.MaxValue;
        public decimal Increment { get; set; } = 1m;

        public decimal Value
        {
            get
            {
                decimal.TryParse(Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal value);
                return System.Math.Min(MaxValue, System.Math.Max(MinValue, value));
            }
            set => Text = value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
