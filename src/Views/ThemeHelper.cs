using System.Windows;
using System.Windows.Media;

namespace AIPurchaseEntry.Views
{
    /// <summary>
    /// Gives the plug-in's windows the resources their markup and code look up.
    /// </summary>
    public static class ThemeHelper
    {
        public static void ApplyTheme(Window window)
        {
            if (window == null) return;
            // The scanner's drop zone and its drag handlers read this brush with FindResource,
            // which throws when it is missing.
            window.Resources["AiDropZoneBackground"] = new SolidColorBrush(Color.FromArgb(0x22, 0x00, 0xAD, 0xB5));
        }
    }
}
