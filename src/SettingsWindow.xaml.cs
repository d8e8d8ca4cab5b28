/*
 * Edits the recording folder and the language. A chosen folder is saved at once through
 * SettingsManager, while a chosen language goes to Loc.SetLanguage. The window's own texts, combo
 * items included, are rewritten on each Loc.LanguageChanged until it closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScreenshotApp;

public partial class SettingsWindow : Window
{
    // The codes Loc.SetLanguage stores, in the order of the combo box.
    private static readonly string[] LanguageCodes = ["auto", "tr", "en", "de"];

    public SettingsWindow()
    {
        InitializeComponent();
        FolderText.Text = SettingsManager.Current.RecordingFolder;
        // Items are added in LanguageCodes order, so an item's index is its code's index. A stored
        // "fr" gives IndexOf -1, and Math.Max turns that into 0, the automatic item.
        foreach (var code in LanguageCodes)
            LangCombo.Items.Add(new ComboBoxItem { Tag = code });
        // Any stored code other than tr/en/de is automatic, as in Loc.
        LangCombo.SelectedIndex = Math.Max(0, Array.IndexOf(LanguageCodes, SettingsManager.Current.Language));
        // Hooked after the first selection, so opening the window does not save the language again.
        LangCombo.SelectionChanged += LangCombo_SelectionChanged;

        ApplyLocalizedTexts();
        Loc.LanguageChanged += ApplyLocalizedTexts;
        // The handler is unhooked on close so the static event stops updating this window.
        Closed += (_, _) => Loc.LanguageChanged -= ApplyLocalizedTexts;
    }

    private void ApplyLocalizedTexts()
    {
        Title = Loc.T("st_title");
        FolderLabel.Text = Loc.T("st_folder_label");
        LangLabel.Text = Loc.T("st_lang_label");
        BtnClose.Content = Loc.T("st_close");
        BtnBrowse.ToolTip = Loc.T("st_browse_desc");
        // Each item's label comes from its code, such as st_lang_de, so the language names change
        // with the language too.
        foreach (ComboBoxItem item in LangCombo.Items)
            item.Content = Loc.T("st_lang_" + item.Tag);
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Loc.T("st_browse_desc"),
            UseDescriptionForTitle = true,
            SelectedPath = SettingsManager.Current.RecordingFolder
        };
        // Cancelling leaves the stored folder untouched.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        SettingsManager.Current.RecordingFolder = dialog.SelectedPath;
        SettingsManager.Save();
        FolderText.Text = dialog.SelectedPath;
    }

    private void LangCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        Loc.SetLanguage((string)((ComboBoxItem)LangCombo.SelectedItem).Tag);

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
