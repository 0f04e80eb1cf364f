/*
 * Modal dialog that edits an AppSettings object in place. The constructor copies the current
 * values into a checkbox and a combo box, and OnSave writes them back, saves to disk and closes
 * with OK. Closing it any other way leaves the object unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrisaBex;

public class SettingsForm : Form
{
    private readonly AppSettings _settings;
    private readonly CheckBox _notificationCheckBox;
    private readonly ComboBox _intervalComboBox;

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;

        Text = "ValviNor - Impostazioni";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        Size = new Size(380, 220);
        ShowInTaskbar = true;
        TopMost = true;

        // Notifiche sezione
        var notifHeader = new Label
        {
            Text = "Notifiche",
            Font = new Font(Font.FontFamily, 9.5f, FontStyle.Bold),
            Location = new Point(20, 15),
            AutoSize = true
        };
        Controls.Add(notifHeader);

        _notificationCheckBox = new CheckBox
        {
            Text = "Mostra notifica quando lo sfondo viene aggiornato",
            Checked = settings.ShowNotification,
            Location = new Point(20, 40),
            AutoSize = true
        };
        Controls.Add(_notificationCheckBox);

        // Aggiornamento sezione
        var updateHeader = new Label
        {
            Text = "Frequenza aggiornamento",
            Font = new Font(Font.FontFamily, 9.5f, FontStyle.Bold),
            Location = new Point(20, 75),
            AutoSize = true
        };
        Controls.Add(updateHeader);

        _intervalComboBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(20, 100),
            Width = 320
        };

        // An interval that is not among the options, such as 45 from a hand-edited file, selects
        // the first option, and saving then stores 0.
        int selectedIndex = 0;
        for (int i = 0; i < AppSettings.IntervalOptions.Length; i++)
        {
            _intervalComboBox.Items.Add(AppSettings.IntervalOptions[i].Label);
            if (AppSettings.IntervalOptions[i].Value == settings.IntervalMinutes)
                selectedIndex = i;
        }
        // DropDownList with a set index keeps SelectedIndex valid when OnSave reads it.
        _intervalComboBox.SelectedIndex = selectedIndex;
        Controls.Add(_intervalComboBox);

        // Pulsanti
        var okButton = new Button
        {
            Text = "Salva",
            Size = new Size(90, 30),
            Location = new Point(250, 140)
        };
        okButton.Click += OnSave;
        Controls.Add(okButton);
        // Enter triggers the same save.
        AcceptButton = okButton;
    }

    private void OnSave(object? sender, EventArgs e)
    {
        _settings.ShowNotification = _notificationCheckBox.Checked;
        // Items were added in IntervalOptions order, so the index maps straight to minutes; for
        // example, index 2 gives 30.
        _settings.IntervalMinutes = AppSettings.IntervalOptions[_intervalComboBox.SelectedIndex].Value;
        _settings.Save();
        // This makes ShowDialog in the caller return OK, which restarts or stops the timer.
        DialogResult = DialogResult.OK;
        Close();
    }
}
