// A plain stand-in for the host's ribbon API, holding only what PrilaRelRibbon calls.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>Null until the host has built its ribbon.</summary>
        public static RibbonControl Ribbon { get; set; }

#pragma warning disable CS0067 // raised by the host, which this stand-in has no part of
        public static event EventHandler ItemInitialized;
#pragma warning restore CS0067
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();

        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    /// <summary>
    /// These are plain properties with no change notification; the host's ribbon items raise
    /// PropertyChanged so that the shown ribbon updates when a value is set.
    /// </summary>
    public class RibbonItem
    {
        public string Id { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
    }

    public enum RibbonItemSize
    {
        Standard,
        Large,
    }
}
