/*
 * Dialog that edits the game's client options stored under a Config registry key obtained through
 * Core.Key. The constructor builds the controls, then reads each stored value with a default and
 * fits it into the matching control's range. SAVE writes every control back as a DWORD, together
 * with a fixed color depth and language, and closes the form on success. As the form's own label
 * says, the game must restart before changes apply.
 */
using System;

namespace Dorteto {
class Settings : System.Windows.Forms.Form {
    System.Windows.Forms.ComboBox resolution;
    System.Windows.Forms.CheckBox window, music, sound;
    System.Windows.Forms.TrackBar volume;
    public Settings() {
        Text = "DORTETO • Game settings";
        ClientSize = new System.Drawing.Size(400, 370);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        BackColor = System.Drawing.Color.FromArgb(20, 18, 25);
        ForeColor = System.Drawing.Color.WhiteSmoke;
        Font = new System.Drawing.Font("Segoe UI", 10f);

        Controls.Add(new System.Windows.Forms.Label { Text = "RESOLUTION", Bounds = new System.Drawing.Rectangle(25, 24, 350, 24) });
        resolution = new System.Windows.Forms.ComboBox {
            Bounds = new System.Drawing.Rectangle(25, 55, 350, 30),
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
        };
        // Item order matters: the registry stores Resolution as 1 to 4, and the combo index is
        // that value minus one.
        resolution.Items.AddRange(new object[] { "800 × 600", "1024 × 768", "1280 × 1024", "1600 × 1200" });
        Controls.Add(resolution);
        window = AddCheckBox("Windowed mode", 104);
        music = AddCheckBox("Music", 140);
        sound = AddCheckBox("Sound effects", 176);
        volume = new System.Windows.Forms.TrackBar { Bounds = new System.Drawing.Rectangle(22, 214, 350, 40), Minimum = 0, Maximum = 10 };
        Controls.Add(volume);
        Controls.Add(new System.Windows.Forms.Label { Text = "32-bit color • English • Restart game to apply", Bounds = new System.Drawing.Rectangle(25, 260, 350, 25), ForeColor = System.Drawing.Color.Silver });
        var save = new FlatButton("SAVE", 25, 302, 350, 43, false);
        save.Click += (s, e) => Save();
        Controls.Add(save);
        // The key is opened with a final argument of false, while Save passes true. ReadValue
        // returns defaults when the key is null, so the dialog still fills in when nothing is
        // stored.
        using (var k = Core.Key(false, @"SOFTWARE\WebZen\Mu\Config", false)) {
            int res = ReadValue(k, "Resolution", 2);
            // Stored values outside 1 to 4 fall back to 2. For example, a stored 5 becomes 2 and
            // selects index 1, "1024 × 768", the same as a missing value.
            resolution.SelectedIndex = (res < 1 || res > 4 ? 2 : res) - 1;
            window.Checked = ReadValue(k, "WindowMode", 1) == 1;
            music.Checked = ReadValue(k, "MusicOnOff", 0) == 1;
            sound.Checked = ReadValue(k, "SoundOnOff", 1) == 1;
            // The value is clamped to the TrackBar's 0 to 10, because setting Value outside that
            // range throws. A stored 15 shows as 10, and -3 shows as 0.
            volume.Value = Math.Max(volume.Minimum, Math.Min(volume.Maximum, ReadValue(k, "VolumeLevel", 5)));
        }
    }
    System.Windows.Forms.CheckBox AddCheckBox(string text, int y) {
        var c = new System.Windows.Forms.CheckBox { Text = text, Bounds = new System.Drawing.Rectangle(25, y, 350, 28) };
        Controls.Add(c);
        return c;
    }
    /// <summary>
    /// A null key returns def without any lookup. A missing name gets def through GetValue's
    /// default argument before conversion to int.
    /// </summary>
    int ReadValue(Microsoft.Win32.RegistryKey k, string name, int def) { return k == null ? def : Convert.ToInt32(k.GetValue(name, def)); }
    void Save() {
        try {
            using (var k = Core.Key(false, @"SOFTWARE\WebZen\Mu\Config", true)) {
                // ColorDepth is always 1 and LangSelection is always the string "Eng". Neither
                // comes from a control, which matches the fixed note shown on the form.
                k.SetValue("ColorDepth", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("Resolution", resolution.SelectedIndex + 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("WindowMode", window.Checked ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("MusicOnOff", music.Checked ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("SoundOnOff", sound.Checked ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("VolumeLevel", volume.Value, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("LangSelection", "Eng");
            }
            // Close runs only after every value has been written. An exception anywhere in the
            // block shows its message and leaves the dialog open with the user's choices intact.
            System.Windows.Forms.MessageBox.Show(this, "Settings saved. Close the game completely, then click PLAY to apply the new resolution.", "DORTETO", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            Close();
        } catch (Exception ex) { System.Windows.Forms.MessageBox.Show(this, ex.Message, "DORTETO"); }
    }
}
}
