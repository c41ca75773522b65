using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows;

namespace PrilaRel.Shared.Ribbon;

/// <summary>
/// The "PrilaRel" ribbon tab shared by every PrilaRel plug-in: each adds its buttons to the panel
/// of its section, and the tab and panels are reused when another plug-in has made them.
/// </summary>
public static class PrilaRelRibbon
{
    private const string TabId = "PRILAREL_TAB";

    public enum Sections
    {
        Roads,
    }

    public sealed class ButtonSpec
    {
        /// <summary>Unique on the tab: a button whose Id is already there is not added again.</summary>
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        /// <summary>Command name run in the active document.</summary>
        public string Command { get; set; } = "";
        public string? ToolTipTitle { get; set; }
        public string? ToolTip { get; set; }
        public string? ToolTipExpanded { get; set; }
        public ImageSource? Image16 { get; set; }
        public ImageSource? Image32 { get; set; }
        public bool Large { get; set; }
    }

    /// <summary>
    /// The host builds its ribbon after plug-ins load, so with no ribbon yet the buttons are added
    /// on the first ItemInitialized that finds it.
    /// </summary>
    public static void Register(Sections section, ButtonSpec[] buttons)
    {
        if (ComponentManager.Ribbon != null)
        {
            Add(section, buttons);
            return;
        }
        // A local function with (object, EventArgs) fits the event whatever its EventArgs type.
        void Wait(object? sender, EventArgs e)
        {
            if (ComponentManager.Ribbon == null) return;
            ComponentManager.ItemInitialized -= Wait;
            Add(section, buttons);
        }
        ComponentManager.ItemInitialized += Wait;
    }

    private static string Title(Sections section) => section switch
    {
        Sections.Roads => "Дороги",
        _ => section.ToString(),
    };

    private static void Add(Sections section, ButtonSpec[] buttons)
    {
        var ribbon = ComponentManager.Ribbon;
        var tab = ribbon.FindTab(TabId);
        if (tab == null)
        {
            tab = new RibbonTab { Id = TabId, Title = "PrilaRel" };
            ribbon.Tabs.Add(tab);
        }
        var panelId = "PRILAREL_" + section.ToString().ToUpperInvariant();
        var panel = tab.Panels.FirstOrDefault(p => p.Source?.Id == panelId);
        if (panel == null)
        {
            panel = new RibbonPanel { Source = new RibbonPanelSource { Id = panelId, Title = Title(section) } };
            tab.Panels.Add(panel);
        }
        foreach (var b in buttons)
        {
            // The Id is looked up in every panel of the tab, so a button is never shown twice.
            if (tab.Panels.Any(p => p.Source != null && p.Source.Items.Any(i => i.Id == b.Id)))
                continue;
            panel.Source.Items.Add(new RibbonButton
            {
                Id = b.Id,
                Text = b.Text,
                ShowText = true,
                ShowImage = true,
                Image = b.Image16,
                LargeImage = b.Image32,
                Size = b.Large ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = b.Large ? Orientation.Vertical : Orientation.Horizontal,
                CommandHandler = Runner.Instance,
                CommandParameter = b.Command,
                ToolTip = new RibbonToolTip
                {
                    Title = b.ToolTipTitle ?? b.Text,
                    Content = b.ToolTip,
                    ExpandedContent = b.ToolTipExpanded,
                },
            });
        }
    }

    /// <summary>
    /// The host passes the clicked button to Execute; its CommandParameter names the command.
    /// </summary>
    private sealed class Runner : ICommand
    {
        public static readonly Runner Instance = new();

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            var command = (parameter as RibbonButton)?.CommandParameter as string ?? parameter as string;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The trailing space ends the command name as Enter would.
            if (doc != null && !string.IsNullOrEmpty(command))
                doc.SendStringToExecute(command + " ", true, false, true);
        }
    }
}
