/*
 * Builds the launcher window as one row of flag buttons, one per language in the localization
 * table, with the current language's flag marked as selected. A click stores that language in the
 * user preferences loaded here, saves them, and moves the selected mark to the clicked flag.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TankTyrant.Localization;

namespace TankTyrant.Launcher
{
    /// <summary>
    /// The launcher's window: a flag for each language. A click saves the choice to settings.txt,
    /// which the game reads at its start.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        public LauncherForm()
        {
            Text = "TankTyrant";
            BackColor = Color.FromArgb(8, 8, 20);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            Controls.Add(row);
            var prefs = UserPreferences.Load();
            // The saved language and the system's two-letter UI language both go to Resolve, and
            // only the flag equal to its result starts selected.
            string current = LocalizationTable.Resolve(prefs.Get(UserPreferences.LanguageKey),
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            foreach (string language in LocalizationTable.Languages)
            {
                var flag = new FlagButton(language)
                {
                    Size = new Size(72, 48),
                    Margin = new Padding(6),
                    AccessibleName = LocalizationTable.NativeName(language),
                    Selected = language == current,
                    Unavailable = LocalizationTable.IsPending(language),
                };
                // Every handler shares the one loaded preferences object and the row that holds
                // all the flags.
                flag.Click += (sender, e) => Choose(prefs, row, (FlagButton)sender, language);
                row.Controls.Add(flag);
            }
            // Each flag takes 72 pixels plus 6 pixels of margin on each side, so 84, and the row's
            // padding adds 12 on each side. For example, 5 languages give 5 × 84 + 24 = 444 pixels
            // wide, and the height is 48 + 12 + 24 = 84.
            ClientSize = new Size(LocalizationTable.Languages.Length * 84 + 24, 84);
        }

        private static void Choose(UserPreferences prefs, Control row, FlagButton chosen, string language)
        {
            prefs.Set(UserPreferences.LanguageKey, language);
            prefs.Save();
            // The row holds only flags, so the cast to FlagButton holds for every control in it.
            foreach (FlagButton flag in row.Controls)
            {
                flag.Selected = flag == chosen;
                flag.Invalidate();
            }
        }
    }
}
