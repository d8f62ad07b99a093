using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DalriVio.Commands;

namespace DalriVio.RevitUI;

// Checks if a contextual panel is added to support target panels and moves matching
// custom commands to the corresponding panels.
// When a custom command is moved to a default Revit panel its CommandHandler is nullified.
// This class restores the handler after the panel gets removed.
internal class ContextPanelAgent
{
    /// <summary>
    /// Index i here pairs with item i of the add-in's "Modify" panel. The two lists shrink together
    /// as items are moved.
    /// </summary>
    readonly List<string> targetPanelIds;
    // Holds the matching between custom command buttons and their initial CommandHandler
    readonly Dictionary<RibbonButton, System.Windows.Input.ICommand> commandHandlers;

    public ContextPanelAgent(List<string> targetPanelIds)
    {
        this.targetPanelIds = targetPanelIds;
        commandHandlers = new Dictionary<RibbonButton, System.Windows.Input.ICommand>();
    }

    internal void Subscribe()
    {
        // Throws if the Modify tab cannot be found, so this must be called once the ribbon is
        // built.
        AdWinUtils.GetTab("Modify").Panels.CollectionChanged += AddButtonsOnModifyTabPanelsCollectionChanged;
    }

    internal void Unsubscribe()
    {
        var panels = AdWinUtils.GetTab("Modify")?.Panels;
        if (panels is not null)
        {
            panels.CollectionChanged -= AddButtonsOnModifyTabPanelsCollectionChanged;
            // Only handlers are detached. The saved entries stay in the dictionary.
            foreach (var commandHandler in commandHandlers.Keys)
            {
                commandHandler.PropertyChanged -= RestoreCommandHandlerOnPropertyChanged;
            }
        }
    }

    internal void AddButtonsOnModifyTabPanelsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Reacts only when panels are added and at least one of them is a target. Removals are
        // ignored.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add // contextual panels are added whenever a conditional task becomes available
            && e.NewItems.OfType<RibbonPanel>().Any(x => targetPanelIds.Contains(x.Source.Id))) // only targeting contextual task panels
        {
            var tab = AdWinUtils.GetTab(App.AppShortName);
            if (tab is null) return;

            var modifyPanel = AdWinUtils.GetCustomPanel(tab, "Modify");
            if (modifyPanel is null) return;

            var modifyTab = AdWinUtils.GetTab("Modify");
            if (modifyTab is null) return;

            foreach (RibbonPanel newPanel in e.NewItems)
            {
                // Same index as the matching item in the add-in's Modify panel, which is why both
                // lists are trimmed at that index below.
                var index = targetPanelIds.IndexOf(newPanel.Source.Id);
                if (index >= 0)
                {
                    // The item is added to the contextual panel before it is taken out of the
                    // source panel. Its handler is saved first, because the host clears it after
                    // the move.
                    newPanel.Source.Items.Add(modifyPanel.Source.Items[index]);
                    if (modifyPanel.Source.Items[index] is RibbonButton ribbonButton) // custom command is a simple button
                    {
                        // Add throws if the same button is recorded twice.
                        commandHandlers.Add(ribbonButton, ribbonButton.CommandHandler);
                        ribbonButton.PropertyChanged += RestoreCommandHandlerOnPropertyChanged;
                    }
                    else if (modifyPanel.Source.Items[index] is RibbonRowPanel rowPanel) // custom command is a push button + cmd button
                    {
                        foreach (var item in rowPanel.Items.OfType<RibbonButton>())
                        {
                            commandHandlers.Add(item, item.CommandHandler);
                            item.PropertyChanged += RestoreCommandHandlerOnPropertyChanged;
                        }
                    }
                    modifyPanel.Source.Items.RemoveAt(index);
                    targetPanelIds.RemoveAt(index);
                }
                // After every target has been handled, the agent unsubscribes itself from the
                // panel collection.
                if (targetPanelIds.Count == 0) // no more custom commands to move
                    (sender as RibbonPanelCollection).CollectionChanged -= AddButtonsOnModifyTabPanelsCollectionChanged;
            }
        }
    }

    // Reset the CommandHandler after the custom command panels are removed.
    // Otherwise, the buttons are lost forever. Gets a reference to the command handler when
    // the panels are added.
    private void RestoreCommandHandlerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Acts only when the handler has been cleared to null and an original handler was
        // recorded, so handlers set on purpose are left alone.
        if (e.PropertyName == "CommandHandler" && sender is RibbonButton rb
            && rb.CommandHandler is null
            && commandHandlers.ContainsKey(rb))
        {
            rb.CommandHandler = commandHandlers[rb];
        }
    }
}
