// Stand-in for Revit's RevitAPIUI.dll TaskDialog: prints its title, texts and links, and answers with the next
// scripted answer (TaskDialog.Answers, host side), else its default button, else Cancel.
namespace Autodesk.Revit.UI;

public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

[Flags]
public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2, CommandLink3, CommandLink4 }

public class TaskDialog
{
    private readonly List<string> links = [];
    public TaskDialog(string title) { Title = title; }
    public static Queue<TaskDialogResult> Answers { get; } = new();
    public bool TitleAutoPrefix { get; set; } = true;
    public static List<string> Shown { get; } = [];
    public string Title { get; }
    public string MainInstruction { get; set; }
    public string MainContent { get; set; }
    public string ExpandedContent { get; set; }
    public TaskDialogIcon MainIcon { get; set; }
    public TaskDialogCommonButtons CommonButtons { get; set; }
    public TaskDialogResult DefaultButton { get; set; }
    public bool AllowCancellation { get; set; } = true;
    public void AddCommandLink(TaskDialogCommandLinkId id, string mainInstruction) => links.Add($"[{id}] {mainInstruction}");

    public TaskDialogResult Show()
    {
        // ExpandedContent is not printed, and TitleAutoPrefix is ignored, so the title appears
        // exactly as given.
        var text = string.Join(Environment.NewLine,
            new[] { $"TaskDialog \"{Title}\"", MainInstruction, MainContent }.Concat(links).Where(x => !string.IsNullOrEmpty(x)));
        Shown.Add(text);
        Console.WriteLine(text);
        // CommonButtons and AllowCancellation are never consulted, so a scripted answer naming a
        // button the dialog lacks is still returned; Revit can return only buttons the dialog
        // shows.
        return Answers.Count > 0 ? Answers.Dequeue() : DefaultButton != TaskDialogResult.None ? DefaultButton : TaskDialogResult.Cancel;
    }

    public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
}
