/*
 * Small UI helpers: find a ribbon panel by name, build a task dialog, and turn enum values into
 * readable words and back. ConvertEnumToString splits a PascalCase name at capitals and lowercases
 * short joining words. ConvertStringToEnum reverses this by removing all whitespace and parsing
 * case-insensitively.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using System.Text;

namespace DalriVio.RevitUtils;

public static class UIUtils
{
    /// <summary>
    /// Scans the panels under App.AppShortName and keeps the last panel with the exact name, or
    /// null if none matches.
    /// </summary>
    public static RibbonPanel GetPanel(UIApplication uiapp, string name)
    {
        RibbonPanel foundPanel = null;
        var appPanels = uiapp.GetRibbonPanels(App.AppShortName);
        foreach (RibbonPanel p in appPanels)
            if (p.Name == name)
                foundPanel = p;

        return foundPanel;
    }

    public static TaskDialog TaskDialogWithDetails(string mainInstruction, string mainContent)
    {
        // The title is empty and TitleAutoPrefix is set, so the shown title consists of the
        // automatic prefix.
        return new TaskDialog("")
        {
            MainInstruction = mainInstruction,
            MainContent = mainContent,
            TitleAutoPrefix = true
        };
    }

	public static string ConvertEnumToString(object value)
	{
		// For example, BeamAndColumn becomes "Beam And Column" and then "Beam and Column".
		return ExceptionWordsToLowerCase(AddSpacesToSentence(value.ToString()));
	}

	public static T ConvertStringToEnum<T>(string str)
    {
        // Removes every whitespace character so that spaced text like "Beam and Column" becomes
        // "BeamandColumn". The parse below ignores case, and it throws if no member matches.
        string enumTypeString = new string(str.ToCharArray()
            .Where(c => !char.IsWhiteSpace(c)).ToArray());
        return (T)System.Enum.Parse(typeof(T), enumTypeString, true);
    }

	public static string AddSpacesToSentence(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return "";
		// Adds a space before each capital not already preceded by a space. For example,
		// "HTTPServer" gives "H T T P Server".
		StringBuilder newText = new StringBuilder(text.Length * 2);
		newText.Append(text[0]);
		for (int i = 1; i < text.Length; i++)
		{
			if (char.IsUpper(text[i]) && text[i - 1] != ' ')
				newText.Append(' ');
			newText.Append(text[i]);
		}
		return newText.ToString();
	}

	public static string ExceptionWordsToLowerCase(string text)
	{
		string[] words = text.Split();

		// Lower all And, The, A, An, For, To
		string[] wordsToLower = { "And", "The", "A", "An", "For", "To", "But", "At", "By", "With" };

		for (int i = 0; i < words.Length; i++)
		{
			// Matching is exact and case-sensitive on whole words, and it applies to the first
			// word too.
			if (wordsToLower.Contains(words[i]))
			{
				words[i] = words[i].ToLower();
			}
		}

		return string.Join(" ", words);
	}
}
