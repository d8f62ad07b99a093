/*
 * Helpers for ribbon panel lookup, TaskDialog creation and turning enum names into readable labels
 * and back. ConvertEnumToString spaces out the name and lowercases small joining words.
 * ConvertStringToEnum strips the spaces and parses without regard to case, so the two round-trip.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using DalriVio.Commands;

namespace DalriVio.RevitUI;

public static class UIUtils
{
    public static RibbonPanel GetPanel(UIApplication uiapp, string name)
    {
        RibbonPanel panel = null;
        // Scans every panel on the add-in's tab without stopping, so the last match wins when
        // names repeat; the result is null when none matches.
        foreach (RibbonPanel p in uiapp.GetRibbonPanels(App.AppShortName))
        {
            if (p.Name == name)
            {
                panel = p;
            }
        }
        return panel;
    }

    public static TaskDialog TaskDialogWithDetails(string mainInstruction, string mainContent)
    {
        return new TaskDialog("")
        {
            MainInstruction = mainInstruction,
            MainContent = mainContent,
            TitleAutoPrefix = true
        };
    }

    public static string ConvertEnumToString(object value)
    {
        var valueString = value.ToString();
        // Example: TopAndBottom becomes "Top And Bottom" and then "Top and Bottom".
        var result = AddSpacesToSentence(valueString);
        result = ExceptionWordsToLowerCase(result);
        return result;
    }

    public static T ConvertStringToEnum<T>(string str)
    {
        string cleanStr = new(str.ToCharArray()
            .Where(c => !Char.IsWhiteSpace(c))
            .ToArray());
        // Example: "Top and Bottom" becomes "TopandBottom", which matches TopAndBottom when case
        // is ignored; an unknown name makes Enum.Parse throw.
        return (T)Enum.Parse(typeof(T), cleanStr, true);
    }

    public static string AddSpacesToSentence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        StringBuilder newText = new(text.Length * 2);
        _ = newText.Append(text[0]);
        for (int i = 1; i < text.Length; i++)
        {
            // Consecutive capitals split too, so "XYZ" becomes "X Y Z".
            if (char.IsUpper(text[i]) && text[i - 1] != ' ') _ = newText.Append(' ');
            _ = newText.Append(text[i]);
        }
        return newText.ToString();
    }

    public static string ExceptionWordsToLowerCase(string text)
    {
        string[] words = text.Split();
        string[] lowerCaseWords = new string[] {
            "And", "The", "A", "An", "For", "To", "But", "At", "By", "With" };

        for (int i = 0; i < words.Length; i++)
        {
            // Matching is exact and case-sensitive on whitespace-split words, and it applies to
            // the first word as well.
            if (lowerCaseWords.Contains(words[i])) words[i] = words[i].ToLower();
        }
        return string.Join(" ", words);
    }
}
