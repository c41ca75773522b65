/*
 * Hosts the extraction window, bound either to arbitrary preview data or to an `ExtractViewModel`,
 * and can swap between dark and light themes.
 */
using System.Windows;
using Obbeto.Civil.Infrastructure;

namespace CorridorSolids.Civil.UI;

public partial class ExtractWindow : Window
{
    public ExtractWindow(object previewData)
    {
        InitializeComponent();
        DataContext = previewData;
    }

    /// <summary>Запуск из плагина: своя модель представления.</summary>
    internal ExtractWindow(ExtractViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    public void ApplyTheme(bool dark)
    {
        var p = "/CorridorSolids.Civil;component/UI/Themes/" +
                (dark ? "Dark" : "Light") + ".xaml";
        // This replaces slot 0, so the window's XAML must declare a merged dictionary there to
        // hold the theme.
        Resources.MergedDictionaries[0] =
            (ResourceDictionary)Application.LoadComponent(new Uri(p, UriKind.Relative));
    }
}
