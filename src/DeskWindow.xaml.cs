/*
 * Builds a WPF editor that draws one button per layout.json key on a canvas and keeps one Profile
 * in memory, whose per-layer keycodes, macros and lighting the user edits, saves or loads as JSON,
 * or reads from and writes to the keyboard through KeyboardDevice. Control events write into the
 * profile, and ShowProfile copies the profile back into the controls, with the loading flag
 * silencing the events this raises. Each time the profile is replaced (at start, on Open and on
 * Connect), ShowProfile follows. CheckEditor and SavePreview drive and render the window with no
 * keyboard attached.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DuckyManager;

public partial class DeskWindow : Window
{
    // Pixels per key unit of layout.json.
    private const double Unit = 52;

    /// <summary>
    /// Parsed from layout.json once; KeySpec.Index links each key to its button in keyButtons and
    /// to its slot in profile.Keys.
    /// </summary>
    private readonly KeySpec[] layout;
    private readonly KeyboardDevice device = new();
    private readonly Dictionary<int, Button> keyButtons = [];
    private Profile profile;
    /// <summary>
    /// Null until a key is clicked, and CodeChanged ignores the code box while it is null.
    /// </summary>
    private KeySpec? selected;
    // Set while the controls are filled from the profile, so their change events do not write
    // half-updated values back into it.
    private bool loading = true;

    public DeskWindow()
    {
        // A missing layout.json or unreadable JSON throws here, before any control exists.
        layout = JsonSerializer.Deserialize<KeySpec[]>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "layout.json")))!;
        profile = Profile.Default(layout);
        InitializeComponent();

        foreach (var key in layout)
        {
            // Each button is 4 px smaller than its slot to leave a gap; a key 1.5 units wide
            // becomes 1.5 * 52 - 4 = 74 px wide and 48 px high.
            var button = new Button { Width = key.Width * Unit - 4, Height = Unit - 4, Margin = new Thickness(0), Padding = new Thickness(1), FontSize = 9 };
            Canvas.SetLeft(button, key.X * Unit);
            Canvas.SetTop(button, key.Y * Unit);
            // The lambda captures this iteration's key, so each button selects its own key.
            button.Click += (_, _) => SelectKey(key);
            KeyCanvas.Children.Add(button);
            keyButtons[key.Index] = button;
        }
        // Rows are one unit tall, so the height is one unit below the lowest row's top; a
        // rightmost edge at X + Width = 15 gives 780 px of width.
        KeyCanvas.Width = layout.Max(key => key.X + key.Width) * Unit;
        KeyCanvas.Height = (layout.Max(key => key.Y) + 1) * Unit;

        LayerBox.ItemsSource = Enumerable.Range(0, Profile.Layers).ToList();
        CodeBox.ItemsSource = KeyCodes.Qmk.Keys.ToList();
        // Labels count from 1, but the list index, from 0, is the index into profile.Macros.
        MacroSlotBox.ItemsSource = Enumerable.Range(1, Profile.MacroCount).Select(slot => $"Macro {slot}").ToList();
        // Without a keyboard the effects have no names, only their numbers.
        EffectBox.ItemsSource = Enumerable.Range(0, 256).Select(effect => $"Effect {effect}").ToList();
        // Both indexes are set while loading is still true, so their SelectionChanged handlers
        // return without work and ShowProfile then reads slot 0 and layer 0.
        LayerBox.SelectedIndex = 0;
        MacroSlotBox.SelectedIndex = 0;
        ShowProfile();
        Status("Not connected. Choose a key to change its code.");
    }

    /// <summary>
    /// SelectedIndex is -1 with nothing chosen; clamping to 0 keeps Place from going below layer 0.
    /// </summary>
    private int Layer => Math.Max(0, LayerBox.SelectedIndex);

    /// <summary>
    /// A code with no name in Qmk falls back to hex, so 0x1234 is shown as "0x1234".
    /// </summary>
    private static string CodeName(ushort code) =>
        KeyCodes.Qmk.FirstOrDefault(pair => pair.Value == code).Key ?? $"0x{code:X4}";

    private void Status(string text) => StatusText.Text = text;

    // Where the key's code for the chosen layer is kept in the profile.
    private int Place(KeySpec key) => Layer * Profile.MatrixSize + key.Index;

    /// <summary>
    /// The caption is the keycap label over the current layer's code name; CheckEditor relies on
    /// the caption ending with that name.
    /// </summary>
    private void ShowKey(KeySpec key) =>
        keyButtons[key.Index].Content = $"{key.Label}\n{CodeName(profile.Keys[Place(key)])}";

    // Fills every control from the profile.
    private void ShowProfile()
    {
        // The setters below raise change events; with loading true those handlers return instead
        // of writing the half-filled controls back into the profile.
        loading = true;
        foreach (var key in layout) ShowKey(key);
        // With no key selected the code box is cleared.
        CodeBox.SelectedItem = selected == null ? null : CodeName(profile.Keys[Place(selected)]);
        MacroText.Text = profile.Macros[Math.Max(0, MacroSlotBox.SelectedIndex)];
        BrightnessSlider.Value = profile.Brightness;
        SpeedSlider.Value = profile.Speed;
        HueSlider.Value = profile.Hue;
        SaturationSlider.Value = profile.Saturation;
        // Setting the same list again changes nothing; a new connection brings a new list.
        if (device.Connected) EffectBox.ItemsSource = device.Effects;
        // An effect number past the end of the list, such as 5 when the keyboard names three
        // effects, shows no selection; LightingChanged then leaves profile.Effect as it was.
        EffectBox.SelectedIndex = profile.Effect < EffectBox.Items.Count ? profile.Effect : -1;
        loading = false;
    }

    private void SelectKey(KeySpec key)
    {
        // ClearValue drops the highlight so the old key returns to its styled background.
        if (selected != null) keyButtons[selected.Index].ClearValue(BackgroundProperty);
        selected = key;
        keyButtons[key.Index].Background = Brushes.LightSkyBlue;
        // Refreshes the code box so it shows the newly selected key's code on the current layer.
        ShowProfile();
        Status($"Key {key.Label} selected on layer {Layer}.");
    }

    private void LayerChanged(object sender, SelectionChangedEventArgs e)
    {
        // Redraws every caption and the code box for the newly chosen layer.
        if (!loading) ShowProfile();
    }

    private void CodeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the box has been cleared, since SelectedItem is then not a string.
        if (loading || selected == null || CodeBox.SelectedItem is not string name) return;
        // Only the chosen layer changes; the other layers keep their own code for this key.
        profile.Keys[Place(selected)] = KeyCodes.Qmk[name];
        ShowKey(selected);
    }

    private void MacroSlotChanged(object sender, SelectionChangedEventArgs e)
    {
        // Loads the chosen slot's text while loading is true, so MacroChanged does not store it
        // again.
        if (!loading) ShowProfile();
    }

    private void MacroChanged(object sender, TextChangedEventArgs e)
    {
        if (loading) return;
        var slot = MacroSlotBox.SelectedIndex;
        try
        {
            // The encoded bytes are discarded; the call only checks the text, throwing
            // InvalidDataException for unknown names such as {Ctrl+Nope}.
            MacroCodec.Encode(MacroText.Text);
            profile.Macros[slot] = MacroText.Text;
            Status($"Macro {slot + 1} stored.");
        }
        catch (InvalidDataException ex)
        {
            // Refused text stays in the box for correction, but the slot keeps its last valid macro.
            Status($"Macro {slot + 1} not stored: {ex.Message}");
        }
    }

    /// <summary>
    /// Every call rereads all four sliders; the byte casts truncate fractions, so 127.9 is stored
    /// as 127.
    /// </summary>
    private void LightingChanged(object sender, RoutedEventArgs e)
    {
        if (loading) return;
        profile.Brightness = (byte)BrightnessSlider.Value;
        profile.Speed = (byte)SpeedSlider.Value;
        profile.Hue = (byte)HueSlider.Value;
        profile.Saturation = (byte)SaturationSlider.Value;
        if (EffectBox.SelectedIndex >= 0) profile.Effect = (byte)EffectBox.SelectedIndex;
    }

    private void OpenProfile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Keyboard profile (*.json)|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Profile.Read throws before the assignment, so a rejected file leaves the current
            // profile in place.
            profile = Profile.Read(dialog.FileName);
            ShowProfile();
            Status($"Opened {dialog.FileName}.");
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Status($"Not opened: {ex.Message} The open profile is unchanged.");
        }
    }

    private void SaveProfile(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "Keyboard profile (*.json)|*.json", DefaultExt = ".json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            profile.Save(dialog.FileName);
            Status($"Saved {dialog.FileName}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status($"Not saved: {ex.Message}");
        }
    }

    private void ConnectKeyboard(object sender, RoutedEventArgs e)
    {
        try
        {
            device.Connect();
            // The keyboard's contents replace the profile being edited.
            profile = device.Read();
            ShowProfile();
            // When the flag is set, Read skipped decoding and every macro slot is empty.
            Status(profile.MacroUploadIncomplete
                ? "Connected. The keyboard's macros were cut off in an earlier write; applying a profile repairs them."
                : "Connected. Showing the profile read from the keyboard.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // Every IOException path through Connect and Read leaves the device disconnected.
            Status(ex.Message);
        }
    }

    private void ApplyProfile(object sender, RoutedEventArgs e)
    {
        // Checked before the backup path is built, so nothing is written or created.
        if (!device.Connected)
        {
            Status("Not connected: nothing was written. Connect the keyboard first.");
            return;
        }
        var backups = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DuckyManager", "Backups");
        try
        {
            // Apply packs the macros and saves a backup read from the keyboard before its first
            // write.
            device.Apply(profile, backups);
            Status($"Profile written to the keyboard. Its previous state is saved in {backups}.");
        }
        catch (IOException ex)
        {
            // An IOException from an exchange has already closed the connection inside
            // KeyboardDevice.
            Status($"Connection to the keyboard lost: {ex.Message} Connect again before writing.");
        }
        catch (InvalidDataException ex)
        {
            // This arises from steps that run before the first write, so the keyboard keeps its
            // contents.
            Status($"Nothing written: {ex.Message}");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closes the HID stream, if one is open.
        device.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Drives the window's controls as a user would, with no keyboard connected, and throws on the
    /// first check that fails.
    /// </summary>
    public void CheckEditor()
    {
        static void Check(bool ok, string name) { if (!ok) throw new Exception("FAIL: " + name); }
        // Raising ClickEvent runs the same handlers a real click would, without the window being
        // shown.
        void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

        // First throws if the layout has no key at matrix index 38.
        var key = layout.First(spec => spec.Index == 38);
        Click(keyButtons[key.Index]);
        Check(selected == key, "clicking a key selects it");
        LayerBox.SelectedIndex = 2;
        // A copy taken before the edit, so every other slot can be compared afterwards.
        var before = (ushort[])profile.Keys.Clone();
        CodeBox.SelectedItem = "KC_F5";
        // For key 38 on layer 2: 2 * 128 + 38 = 294.
        var place = 2 * Profile.MatrixSize + key.Index;
        Check(profile.Keys[place] == KeyCodes.Qmk["KC_F5"], "code assigned on layer 2");
        Check(profile.Keys.Select((code, index) => index == place || code == before[index]).All(same => same),
            "other layers unchanged");
        Check($"{keyButtons[key.Index].Content}".EndsWith("KC_F5"), "key caption follows its code");

        // Changing the slot loads Macro 4's text; the edits below then run MacroChanged with
        // loading false.
        MacroSlotBox.SelectedIndex = 3;
        MacroText.Text = "{Ctrl+C}";
        Check(profile.Macros[3] == "{Ctrl+C}", "valid macro stored");
        // The missing brace makes Encode throw, so slot 3 must still hold {Ctrl+C}.
        MacroText.Text = "{Ctrl+C";
        Check(profile.Macros[3] == "{Ctrl+C}" && StatusText.Text.Contains("not stored"), "refused macro not stored");

        BrightnessSlider.Value = 200;
        Check(profile.Brightness == 200, "brightness slider writes the profile");

        // With no device, ApplyProfile stops at its connection check.
        Click(ApplyButton);
        Check(!device.Connected && StatusText.Text.Contains("nothing was written"), "disconnected write gate");
    }

    /// <summary>Renders the window as it stands to a PNG file.</summary>
    public void SavePreview(string path)
    {
        var root = (FrameworkElement)Content;
        // Sizes are rounded up, so 800.4 units becomes 801 px; at 96 DPI one unit is one pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth), (int)Math.Ceiling(root.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
