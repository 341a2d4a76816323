/*
 * Loads the service's settings after the window is shown, lays them out in FieldGrid as one label
 * and editor per field, and on Apply rebuilds a JSON object from the editable rows, deserializes
 * it into an apply request and hands it to the elevated coordinator. The editors dictionary links
 * the two halves: ShowSettings refills it, and OnApplyClick reads the editors and the value kind
 * recorded for each field. After a successful apply, the rows are redrawn from the settings the
 * result returns.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Prirelix.Edge.Contracts.Control;
using Prirelix.Edge.Host.Shell.ServiceConnection;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;

namespace Prirelix.Edge.Host.Shell.Settings;

/// <summary>
/// Shows the service's current settings, one row per field, and applies the editable ones through
/// the UAC-elevated helper.
/// </summary>
internal sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// The same options list the editable names and deserialize the apply request, so the row names
    /// and the names Deserialize accepts come from one source.
    /// </summary>
    private static readonly JsonSerializerOptions Options = JsonSerializerOptions.Strict;

    /// <summary>
    /// The JSON names of the apply request; every other row only shows the current value.
    /// </summary>
    private static readonly HashSet<string> EditableFields = Options
        .GetTypeInfo(typeof(RuntimeSettingsApplyRequestV1)).Properties
        .Select(property => property.Name)
        .ToHashSet(StringComparer.Ordinal);

    private readonly IEdgeServiceSettingsClient settingsClient = new EdgeServiceSettingsClient();
    private readonly IEdgeSettingsApplyCoordinator applyCoordinator;
    /// <summary>
    /// Keyed by JSON field name. The original value kind is kept because numbers and strings both
    /// use a TextBox, and Apply must know which text to turn back into a number.
    /// </summary>
    private readonly Dictionary<string, (JsonValueKind Kind, Control Editor)> editors = new(StringComparer.Ordinal);

    internal SettingsWindow()
    {
        // The coordinator gets the window's own settings client, so loading and applying go
        // through the same client.
        applyCoordinator = new ElevatedSettingsApplyCoordinator(settingsClient);
        InitializeComponent();
        Title = HostUiCatalog.Get("Settings.Title");
        ApplyButton.Content = HostUiCatalog.Get("Settings.Apply");
        // Settings are fetched on Loaded, after InitializeComponent has created FieldGrid and
        // OutcomeText.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            ShowSettings(await settingsClient.GetRuntimeSettingsAsync());
            // Apply is enabled here only once rows exist. On a connection failure the button is
            // left untouched and only the unavailable text is shown.
            ApplyButton.IsEnabled = true;
        }
        catch (EdgeServiceConnectionException)
        {
            OutcomeText.Text = HostUiCatalog.Get("Settings.Unavailable");
        }
    }

    private void ShowSettings(RuntimeSettingsPayloadV1 settings)
    {
        // The request uses the pos_core names; of the printer part only the instance id is applied.
        var fields = JsonSerializer.SerializeToNode(settings.PosCore, Options)!.AsObject();
        // These extra rows can overwrite a pos_core key with the same name. A row is editable only
        // if the request has a property with exactly that name.
        fields["windows_printers_instance_id"] = settings.WindowsPrinters.InstanceId;
        fields["windows_printers.mode"] = settings.WindowsPrinters.Mode;
        fields["windows_printers.core_address"] = settings.WindowsPrinters.CoreAddress;
        // All three are cleared together so that labels, grid rows and editors stay in step when
        // ShowSettings runs again after an apply.
        FieldGrid.Children.Clear();
        FieldGrid.RowDefinitions.Clear();
        editors.Clear();
        foreach (var (name, value) in fields)
        {
            // Booleans get a CheckBox. Every other kind, numbers included, is shown as its
            // ToString text.
            var kind = value!.GetValueKind();
            Control editor = kind is JsonValueKind.True or JsonValueKind.False
                ? new CheckBox { IsChecked = kind == JsonValueKind.True, VerticalAlignment = VerticalAlignment.Center }
                : new TextBox { Text = value.ToString() };
            // Read-only fields are disabled rather than left out, so every current value stays
            // visible.
            editor.IsEnabled = EditableFields.Contains(name);
            editor.Margin = new Thickness(0, 2, 0, 2);
            editors[name] = (kind, editor);
            // A TextBlock, because a Label would read the underscores in the names as access keys.
            var label = new TextBlock { Text = name, Margin = new Thickness(0, 2, 12, 2), VerticalAlignment = VerticalAlignment.Center };
            // Label and editor take the current row count as their row before the RowDefinition is
            // added, so the first field lands in row 0, the second in row 1, and so on.
            Grid.SetRow(label, FieldGrid.RowDefinitions.Count);
            Grid.SetRow(editor, FieldGrid.RowDefinitions.Count);
            Grid.SetColumn(editor, 1);
            FieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            FieldGrid.Children.Add(label);
            FieldGrid.Children.Add(editor);
        }
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e)
    {
        var fields = new JsonObject();
        // Disabled rows are still in editors but are filtered out here, so the request carries
        // only request properties.
        foreach (var (name, (kind, editor)) in editors.Where(entry => EditableFields.Contains(entry.Key)))
        {
            // Only int is parsed. For a number field, "30" becomes 30, while "30.5" or "abc" is
            // sent as a string.
            fields[name] = editor switch
            {
                CheckBox box => JsonValue.Create(box.IsChecked == true),
                TextBox box when kind == JsonValueKind.Number && int.TryParse(box.Text, out int number) => JsonValue.Create(number),
                _ => JsonValue.Create(((TextBox)editor).Text)
            };
        }

        RuntimeSettingsApplyRequestV1 request;
        try
        {
            // A number field holding text stays a string and fails here.
            request = fields.Deserialize<RuntimeSettingsApplyRequestV1>(Options)!;
        }
        catch (JsonException)
        {
            OutcomeText.Text = HostUiCatalog.Get("Settings.InvalidValue");
            return;
        }

        // Disabled for the whole round trip so a second click cannot start a concurrent apply. The
        // finally block turns it back on.
        ApplyButton.IsEnabled = false;
        OutcomeText.Text = HostUiCatalog.Get("Settings.Applying");
        try
        {
            // No token is passed, so an apply cannot be cancelled from this window once started.
            var result = await applyCoordinator.ApplyAsync(request, CancellationToken.None);
            // Redrawn from the settings the apply returned, not from the values the user typed.
            ShowSettings(result.Settings);
            OutcomeText.Text = HostUiCatalog.Get("Settings.Applied");
        }
        catch (SettingsElevationException exception)
        {
            // Settings.Cancelled, Settings.ApplyFailed or Settings.RestartFailed.
            OutcomeText.Text = HostUiCatalog.Get("Settings." + exception.Failure);
        }
        catch (EdgeServiceConnectionException)
        {
            // A connection failure during apply shows the same text as a failed load.
            OutcomeText.Text = HostUiCatalog.Get("Settings.Unavailable");
        }
        finally
        {
            ApplyButton.IsEnabled = true;
        }
    }
}
