// Stand-in for AdWindows.dll (Autodesk.Windows), the ribbon behind Revit's UI, written for DalriVio from its
// calls: tabs, panels and items in observable collections, buttons that raise PropertyChanged.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Autodesk.Windows;

public enum RibbonItemSize { Standard, Large }

public class RibbonItem : INotifyPropertyChanged
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Text { get; set; }
    public event PropertyChangedEventHandler PropertyChanged;
    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public class RibbonButton : RibbonItem
{
    private ICommand commandHandler;
    private RibbonItemSize size;
    private bool showText = true;
    public ICommand CommandHandler { get => commandHandler; set => Set(ref commandHandler, value); }
    public RibbonItemSize Size { get => size; set => Set(ref size, value); }
    public bool ShowText { get => showText; set => Set(ref showText, value); }
}

public class RibbonItemCollection : ObservableCollection<RibbonItem> { }

public class RibbonRowPanel : RibbonItem
{
    public RibbonItemCollection Items { get; } = [];
}

public class RibbonPanelSource
{
    public string Id { get; set; }
    public string Name { get; set; }
    public RibbonItemCollection Items { get; } = [];
}

public class RibbonPanel
{
    public RibbonPanelSource Source { get; set; } = new();
    public RibbonTab Tab { get; set; }
    public bool IsVisible { get; set; } = true;

    /// <summary>The item with the id among the panel's items, and with searchSubItems among the rows' items too.</summary>
    public RibbonItem FindItem(string id, bool searchSubItems)
    {
        foreach (var item in Source.Items)
        {
            if (item.Id == id) return item;
            if (searchSubItems && item is RibbonRowPanel row && row.Items.FirstOrDefault(x => x.Id == id) is { } found) return found;
        }
        return null;
    }
}

public class RibbonPanelCollection : ObservableCollection<RibbonPanel> { }

public class RibbonTab
{
    public string Id { get; set; }
    public string Title { get; set; }
    public RibbonPanelCollection Panels { get; } = [];
}

public class RibbonTabCollection : ObservableCollection<RibbonTab> { }

public class RibbonControl
{
    public RibbonTabCollection Tabs { get; } = [];
}

public static class ComponentManager
{
    /// <summary>The ribbon, with the host's own Modify tab.</summary>
    public static RibbonControl Ribbon { get; set; } = NewRibbon();

    public static RibbonControl NewRibbon()
    {
        var ribbon = new RibbonControl();
        // This stub's ribbon starts with only a Modify tab, whereas Revit's ribbon holds all of
        // its built-in tabs.
        ribbon.Tabs.Add(new RibbonTab { Id = "Modify", Title = "Modify" });
        return ribbon;
    }
}
