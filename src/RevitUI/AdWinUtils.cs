/*
 * Finds tabs, panels and items in the live Revit ribbon through the Autodesk.Windows ribbon
 * objects, by matching the composed id strings that custom panels and items carry. Lookups chain
 * tab, then panel, then item, and return null at the first step that finds nothing.
 * SetStackButtonSize24AndHideText follows the same chain on the add-in's own tab to enlarge one
 * button and hide its text.
 */
using Autodesk.Revit.UI;
using System.Linq;

namespace DalriVio.RevitUI;

// ReSharper disable once InconsistentNaming
internal static class AdWinUtils
{
    // Gets ribbon tab by name
    internal static Autodesk.Windows.RibbonTab GetTab(string name)
    {
        Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
        // Null while no ribbon is available, so callers get a null tab instead of an exception.
        if (ribbon is null) return null;

        Autodesk.Windows.RibbonTabCollection tabs = ribbon.Tabs;
        if (tabs is null) return null;

        return tabs.FirstOrDefault(tab => tab.Id == name);
    }

    internal static Autodesk.Windows.RibbonPanel GetCustomPanel(Autodesk.Windows.RibbonTab tab, string id)
    {
        // Custom panels carry a composed id: tab "Tools" and panel "Modify" give
        // "CustomCtrl_%Tools%Modify".
        return tab.Panels.FirstOrDefault(panel => panel.Source.Id == "CustomCtrl_%" + tab.Id + "%" + id);
    }

    internal static Autodesk.Windows.RibbonPanel GetSystemPanel(Autodesk.Windows.RibbonTab tab, string id)
    {
        return tab.Panels.FirstOrDefault(panel => panel.Source.Id == id);
    }

    internal static Autodesk.Windows.RibbonItem GetCustomItem(Autodesk.Windows.RibbonPanel panel, string id)
    {
        return panel.Source.Items.FirstOrDefault(item => item.Id == GetRibbonItemId(panel.Tab.Id, panel.Source.Name, id));
    }

    internal static string GetRibbonItemId(string tabId, string panelId, string itemId)
    {
        // Item ids repeat the prefix: tab "Tools", panel "Modify" and item "Run" give
        // "CustomCtrl_%CustomCtrl_%Tools%Modify%Run".
        return "CustomCtrl_%CustomCtrl_%" + tabId + "%" + panelId + "%" + itemId;
    }

    internal static Autodesk.Windows.RibbonItem GetCustomItem(string tabId, string panelId, string itemId)
    {
        Autodesk.Windows.RibbonTab tab = GetTab(tabId);
        if (tab is null) return null;
        return GetCustomPanel(tab, panelId) is Autodesk.Windows.RibbonPanel panel ? GetCustomItem(panel, itemId) : null;
    }

    internal static void SetStackButtonSize24AndHideText(string panelId, string itemId)
    {
        Autodesk.Windows.RibbonTab tab = GetTab(App.AppShortName);
        Autodesk.Windows.RibbonPanel panel = GetCustomPanel(tab, panelId);
        if (panel is not null)
        {
            var button = panel.FindItem(GetRibbonItemId(tab.Id, panelId, itemId), true) as Autodesk.Windows.RibbonButton;
            if (button is not null)
            {
                // Large size with the text hidden leaves an icon-only button; a missing panel or
                // button leaves the ribbon unchanged.
                button.Size = Autodesk.Windows.RibbonItemSize.Large;
                button.ShowText = false;
            }
        }
    }
}
