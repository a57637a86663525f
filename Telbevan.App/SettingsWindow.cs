/*
 * Builds a settings window where every control saves at once through the save callback. Switches
 * and word removals go through Change, which reads fresh settings, edits them and saves. AddWord
 * saves only when the dictionary accepts the word. After each change, the keep-word panel is
 * rebuilt from the current settings. The key picker gets the same callbacks and is stopped when
 * the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telbevan.Core;
using TextBox = System.Windows.Controls.TextBox;

namespace Telbevan.App;

/// <summary>
/// The settings window: the trigger key, the words to keep, and the switches. Every change
/// is saved through the callback at once; there is no OK button.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private readonly Func<AppSettings> get;
    private readonly Action<AppSettings> save;
    private readonly StackPanel words = new();
    private readonly TextBox newWord;
    private readonly TextBlock wordNote = Ui.Text("", "danger");

    public SettingsWindow(Func<AppSettings> get, Action<AppSettings> save, KeyboardHook? hook)
    {
        this.get = get;
        this.save = save;
        Ui.Frame(this, "Telbevan settings", 460, 620);

        var picker = new KeyPicker(get, save, hook);
        // The picker is stopped once the window is gone, so it does not keep running for a closed
        // window.
        Closed += (_, _) => picker.Stop();

        newWord = new TextBox
        {
            FontSize = Brand.Size("body"),
            Padding = new Thickness(6, 4, 6, 4),
            BorderBrush = Brand.Brush("field-line"),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Pressing Enter in the box does the same as the Add button.
        newWord.KeyDown += (_, e) => { if (e.Key == Key.Enter) { AddWord(); } };
        var add = Ui.Button("Add", AddWord);
        var addRow = new DockPanel();
        // The button is docked right and added first, so the text box, as the last child, fills
        // the rest of the row.
        DockPanel.SetDock(add, Dock.Right);
        addRow.Children.Add(add);
        addRow.Children.Add(newWord);

        // This copy is read only to set the switches' starting states. Each toggle goes through
        // Change, which fetches the settings again, so this copy is never saved.
        var s = get();
        var page = new StackPanel { Margin = new Thickness(24) };
        page.Children.Add(Ui.Heading("Settings"));
        page.Children.Add(Ui.Section("Your key"));
        page.Children.Add(picker);
        page.Children.Add(Ui.Section("Words to keep"));
        page.Children.Add(Ui.Text("Names and terms Telbevan leaves exactly as you wrote them.", "muted"));
        page.Children.Add(addRow);
        page.Children.Add(wordNote);
        page.Children.Add(words);
        page.Children.Add(Ui.Section("Fixing"));
        page.Children.Add(Ui.Switch("Show a pill when a fix went through", s.ShowStatus, on => Change(x => x.ShowStatus = on)));
        page.Children.Add(Ui.Switch("Add a missing full stop at the end", s.EndMarks, on => Change(x => x.EndMarks = on)));
        page.Children.Add(Ui.LoginSwitch(get, save));
        DrawWords();

        Content = new DockPanel
        {
            Children = { new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } }
        };
    }

    /// <summary>
    /// Every edit reads the settings anew, changes that object in place and hands it to save.
    /// </summary>
    private void Change(Action<AppSettings> edit)
    {
        var s = get();
        edit(s);
        save(s);
    }

    private void AddWord()
    {
        var word = newWord.Text;
        var s = get();
        // Add checks the word and inserts it into s.KeepWords, so on success the list in s is
        // already edited and only needs saving. The refusal reason is chosen in order: an invalid
        // word, then a full list, then a duplicate. A duplicate typed into a full list is
        // therefore reported as full.
        if (!PersonalDictionary.Add(s.KeepWords, word))
        {
            // Add refuses an invalid word, one already listed, and any word past the cap.
            wordNote.Text = !PersonalDictionary.IsValidEntry(word)
                ? $"A word to keep needs a letter or a digit, and at most {PersonalDictionary.MaxChars} characters."
                : s.KeepWords.Count >= PersonalDictionary.MaxEntries
                    ? $"The list is full at {PersonalDictionary.MaxEntries} words."
                    : "That word is already in the list.";
            return;
        }
        save(s);
        wordNote.Text = "";
        newWord.Clear();
        DrawWords();
    }

    private void DrawWords()
    {
        words.Children.Clear();
        // Each row's Remove button captures its own word, because foreach gives each pass a fresh
        // variable. It removes that word through Change and then redraws the whole list.
        foreach (var word in get().KeepWords)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var remove = Ui.Button("Remove", () => { Change(s => s.KeepWords.Remove(word)); DrawWords(); });
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(new TextBlock { Text = word, FontSize = Brand.Size("body"), Foreground = Brand.Brush("ink"), VerticalAlignment = VerticalAlignment.Center });
            words.Children.Add(row);
        }
    }
}
