/*
 * Builds and runs a tabbed settings window for general options, voice, account, context profiles
 * and app info. Each simple option control writes straight into the shared AppSettings and then
 * calls the save callback. The profile editor keeps the profile being edited in `editing` and uses
 * a `dirty` flag to track unsaved edits. A `loading` flag stops change handlers from reacting
 * while controls are filled in code. Every discard, delete or close goes through ConfirmAsync.
 * Shortcut recording unregisters the global hotkey, captures a key press through a tunnelling
 * handler, and then registers either the new gesture or the saved one again.
 */
using System.Security;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TelsaVik.Context;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Settings;
using TelsaVik.Platform.Windows;
using TelsaVik.Presentation.Models;
using TelsaVik.Presentation.Platform;
using Avalonia.Interactivity;
using KeyModifiers = TelsaVik.Core.Settings.KeyModifiers;
using KeyGesture = TelsaVik.Core.Settings.KeyGesture;
namespace TelsaVik.App.Views;
sealed class SettingsWindow : Window
{
    readonly AppSettings settings;
    readonly QuickBarViewModel model;
    readonly ContextWorkspace context;
    readonly IStartupService startup;
    readonly IHotKeyService? hotkey;
    readonly Action save;
    readonly Action appearance;
    readonly Action<string> open;
    /// <summary>
    /// Set by any edit to a profile field or to the role, and cleared when a profile is loaded or
    /// saved.
    /// </summary>
    bool dirty;
    /// <summary>
    /// True while controls are filled in code, so their change handlers neither mark the profile
    /// dirty nor switch profiles.
    /// </summary>
    bool loading;
    /// <summary>
    /// True from a click on the shortcut button until a gesture is accepted or the saved one is
    /// registered again.
    /// </summary>
    bool recording;
    /// <summary>
    /// Lets the second Close call, made after the user confirms, pass through the Closing handler
    /// without a prompt.
    /// </summary>
    bool closingApproved;
    /// <summary>
    /// Set while a confirmation dialog is open, so that a second one is never stacked on top of it.
    /// </summary>
    bool dialog;
    /// <summary>
    /// Holds the user id whose profiles are shown, so RefreshAccount can detect a change of
    /// account.
    /// </summary>
    string? accountId;
    string T(string key) => model.L[key];
    readonly TextBlock accountText = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap };
    readonly Dictionary<string, TextBox> fields = new(StringComparer.Ordinal);
    readonly ComboBox profilePicker = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly StackPanel attachments = new() { Spacing = 6 };
    readonly Button shortcut = new();
    readonly TextBlock generalNotice = new() { TextWrapping = TextWrapping.Wrap };
    readonly ComboBox role = new() { MinWidth = 240 };
    /// <summary>
    /// May hold a blank profile that is not yet stored in the context; it is replaced by the stored
    /// copy after a save.
    /// </summary>
    ContextProfile editing = new();
    public SettingsWindow(AppSettings settings, QuickBarViewModel model, ContextWorkspace context,
        IStartupService startup, IHotKeyService? hotkey, Action save, Action appearance, Action<string> open)
    {
        this.settings = settings; this.model = model; this.context = context; this.startup = startup;
        this.hotkey = hotkey; this.save = save; this.appearance = appearance; this.open = open;
        // TrimEnd strips a trailing ellipsis from the menu label, so a label ending in "…" reads
        // cleanly in the title bar.
        Title = "AI Reply · " + T("menu.settings").TrimEnd('…');
        Width = 800; Height = 680; MinWidth = 620; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var tabs = new TabControl { Margin = new Thickness(20) };
        tabs.ItemsSource = new[]
        {
            Tab("settings.general", General()),
            Tab("settings.voice", Voice()),
            Tab("settings.account", Account()),
            Tab("profiles.title", ProfilesEditor()),
            Tab("settings.about", About())
        };
        Content = tabs;
        // When the user declines to discard edits, ReloadPicker selects the edited profile again.
        // Because it does this under the loading flag, this handler is not triggered a second
        // time.
        profilePicker.SelectionChanged += async (_, _) =>
        {
            if (loading || profilePicker.SelectedItem is not ProfileChoice choice) return;
            if (dirty && !await ConfirmAsync(T("profiles.discard")))
            {
                ReloadPicker(editing.Id);
                return;
            }
            // Falls back to a blank profile if the chosen id is no longer in the context.
            LoadProfile(context.Profiles.FirstOrDefault(p => p.Id == choice.Id) ?? new ContextProfile());
        };
        // Tunnel routing lets the window see each key press before the focused button does, so
        // RecordShortcut can capture it and mark it handled.
        AddHandler(KeyDownEvent, RecordShortcut, RoutingStrategies.Tunnel);
        shortcut.LostFocus += (_, _) => { if (recording) RestoreHotkey(); };
        Deactivated += (_, _) => { if (recording) RestoreHotkey(); };
        // e.Cancel is set before the first await, because the close decision is read once this
        // handler yields. If the user confirms, closingApproved lets the repeated Close go
        // through.
        Closing += async (_, e) =>
        {
            if (recording) RestoreHotkey();
            if (!dirty || closingApproved) return;
            e.Cancel = true;
            if (await ConfirmAsync(T("profiles.discard")))
            {
                closingApproved = true;
                Close();
            }
        };
        context.Changed += ContextChanged;
        // Unsubscribes on close, so later context changes no longer reach this window.
        Closed += (_, _) => context.Changed -= ContextChanged;
        // Runs before the initial LoadProfile. Otherwise its account-change reset to a blank
        // profile would replace the first stored profile loaded on the next line.
        RefreshAccount();
        LoadProfile(context.Profiles.Count > 0 ? context.Profiles[0] : new ContextProfile());
    }
    TabItem Tab(string key, Control content) => new() { Header = T(key), Content = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };
    static StackPanel Stack() => new() { Spacing = 14, Margin = new Thickness(4, 20, 12, 16) };
    TextBlock Label(string key) => new() { Text = T(key), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Disables the button while its action runs, which blocks double clicks. Import, IO, access,
    /// operation and argument failures are shown in the notice line: a ContextImportException
    /// supplies its own message key, and the others use a generic save-failed text. Any other
    /// exception is not caught here.
    /// </summary>
    Button Button(string key, Func<Task> action)
    {
        var button = new Button { Content = T(key) };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) when (ex is ContextImportException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { notice.Text = ex is ContextImportException c ? T(c.MessageKey) : T("bar.context.save_failed"); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }
    CheckBox Check(string key, bool value, Action<bool> change)
    {
        var box = new CheckBox { Content = T(key), IsChecked = value };
        // Applies the change and saves immediately. IO, access or security failures show a message
        // under the general tab instead of propagating.
        box.IsCheckedChanged += (_, _) => { try { change(box.IsChecked == true); save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { generalNotice.Text = T("issue.server"); } };
        return box;
    }
    ComboBox Select(string[] keys, int selected, Action<int> change)
    {
        // The selected index is used directly as an enum value, so the key arrays passed in must
        // stay in the same order as the enum members.
        var combo = new ComboBox { ItemsSource = keys.Select(T).ToArray(), SelectedIndex = selected, MinWidth = 240 };
        // Skips index -1, which is what the combo reports when it has no selection.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { change(combo.SelectedIndex); save(); } };
        return combo;
    }
    StackPanel General()
    {
        var stack = Stack();
        stack.Children.Add(Label("settings.shortcut"));
        shortcut.Content = HotKeyRules.Display(settings.Shortcut);
        // Without a hotkey service, recording cannot start and only a preview message is shown.
        // Otherwise the current hotkey is unregistered before capture, and RestoreHotkey or a
        // successful RecordShortcut ends the recording.
        shortcut.Click += (_, _) =>
        {
            if (hotkey is null) { shortcut.Content = T("app.platform_preview"); return; }
            hotkey.Unregister();
            recording = true;
            shortcut.Content = T("settings.shortcut.recording");
            shortcut.Focus();
        };
        stack.Children.Add(shortcut);
        // Appears when the registered hotkey differs from the saved shortcut, and shows both
        // gestures.
        if (hotkey?.Current is { } current && current != settings.Shortcut) stack.Children.Add(new TextBlock { Text = model.L.Format("settings.shortcut.fallback", HotKeyRules.Display(settings.Shortcut), HotKeyRules.Display(current)), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(Label("settings.placement"));
        // For example, choosing "remembered", the third item, stores (PanelPlacement)2.
        stack.Children.Add(Select(new[] { "settings.placement.top", "settings.placement.bottom", "settings.placement.remembered" }, (int)settings.Placement, i => settings.Placement = (PanelPlacement)i));
        stack.Children.Add(Label("settings.appearance"));
        stack.Children.Add(Select(new[] { "settings.appearance.system", "settings.appearance.light", "settings.appearance.dark" }, (int)settings.Appearance, i => { settings.Appearance = (AppearancePreference)i; appearance(); }));
        stack.Children.Add(Check("settings.offer_copied", settings.OfferCopiedText, v => settings.OfferCopiedText = v));
        stack.Children.Add(Check("settings.close_after_copy", settings.CloseAfterCopy, v => settings.CloseAfterCopy = v));
        stack.Children.Add(Check("settings.paste_after_copy", settings.PasteAfterCopy, v => settings.PasteAfterCopy = v));
        stack.Children.Add(Label("settings.paste_after_copy.footer"));
        // The startup service is changed first, and only then is the preference recorded; Check
        // saves afterwards.
        stack.Children.Add(Check("settings.login_item", startup.IsEnabled, v => { startup.SetEnabled(v); settings.LaunchAtStartup = v; }));
        if (OperatingSystem.IsWindows() && startup is WindowsStartupService { State: WindowsStartupState.Blocked })
            stack.Children.Add(Label("settings.login_item.approval"));
        // The list order must match the order of model.L.Language, because its value is cast to
        // the index. The switch below maps index 1 to "kk", 2 to "en" and any other index to "ru".
        var language = new ComboBox { ItemsSource = new[] { "Русский", "Қазақша", "English" }, SelectedIndex = (int)model.L.Language, MinWidth = 240 };
        language.SelectionChanged += (_, _) => { settings.InterfaceLanguage = language.SelectedIndex switch { 1 => "kk", 2 => "en", _ => "ru" }; save(); appearance(); };
        stack.Children.Add(language);
        stack.Children.Add(generalNotice);
        return stack;
    }
    StackPanel Voice()
    {
        var stack = Stack();
        stack.Children.Add(Label("settings.dictation_language"));
        // Index 0 is the automatic choice, and the remaining items follow the DictationLanguage
        // order, because the index is cast directly to that enum.
        var languages = new ComboBox { ItemsSource = new[] { T("language.auto"), "Русский", "Қазақша", "English" }, SelectedIndex = (int)settings.DictationLanguage, MinWidth = 240 };
        languages.SelectionChanged += (_, _) => { settings.DictationLanguage = (DictationLanguage)languages.SelectedIndex; save(); };
        stack.Children.Add(languages);
        stack.Children.Add(Label("settings.voice.footer"));
        stack.Children.Add(Button("settings.open_system_settings", () => {
            // Opens the Windows microphone privacy settings page. On other systems the button does
            // nothing.
            if (OperatingSystem.IsWindows()) new WindowsShell().OpenUri(new Uri("ms-settings:privacy-microphone"));
            return Task.CompletedTask;
        }));
        return stack;
    }

    StackPanel Account()
    {
        var stack = Stack();
        stack.Children.Add(accountText);
        stack.Children.Add(Button("settings.account.refresh", () => model.RefreshAccountAsync()));
        // The string ids are passed to the open callback supplied by the caller, which decides
        // what each one shows.
        stack.Children.Add(Button("settings.account.plans", () => { open("plans"); return Task.CompletedTask; }));
        stack.Children.Add(Button("settings.account.sign_out", () => model.SignOutAsync()));
        stack.Children.Add(Button("settings.account.delete", () => { open("delete"); return Task.CompletedTask; }));
        return stack;
    }
    public void RefreshAccount()
    {
        var account = model.Account;
        accountText.Text = account.SignedIn ? $"{T("settings.account.email")}: {account.Email}\n{account.Balance}" : T("settings.account.signed_out");
        // A change of user drops the editor's state and unsaved edits without asking, because the
        // previous account's profile must not stay on screen.
        if (accountId != account.UserId)
        {
            accountId = account.UserId;
            dirty = false;
            LoadProfile(new ContextProfile());
        }
    }

    StackPanel ProfilesEditor()
    {
        var stack = Stack();
        stack.Children.Add(profilePicker);
        stack.Children.Add(Label("context.profile.limits"));
        role.ItemsSource = new[] { T("bar.context.personal"), T("bar.context.business") };
        role.SelectedIndex = 0;
        role.SelectionChanged += (_, _) => { if (!loading) dirty = true; };
        stack.Children.Add(role);
        stack.Children.Add(Button("bar.context.new", async () =>
        {
            if (!dirty || await ConfirmAsync(T("profiles.discard")))
                LoadProfile(new ContextProfile());
        }));
        // Each first element must equal a ContextProfile property name. LoadProfile reads the
        // values by reflection with these names, and SaveProfileAsync looks the text boxes up by
        // the same keys.
        foreach (var (name, key, multiline) in new[]
        {
            ("Name", "bar.context.profile_name", false),
            ("PersonName", "bar.context.person", false),
            ("Occupation", "bar.context.occupation", false),
            ("Company", "bar.context.company", false),
            ("Industry", "bar.context.industry", false),
            ("CommunicationStyle", "bar.context.style", false),
            ("Instructions", "bar.context.profile_instructions", true),
            ("Policies", "bar.context.policies", true),
            ("Products", "bar.context.products", true),
            ("Services", "bar.context.services", true),
            ("Description", "bar.context.description", true)
        })
        {
            stack.Children.Add(Label(key));
            var box = new TextBox { AcceptsReturn = multiline, TextWrapping = TextWrapping.Wrap, MinHeight = multiline ? 64 : 32, MaxHeight = 160 };
            AutomationProperties.SetName(box, T(key));
            box.TextChanged += (_, _) => { if (!loading) dirty = true; };
            fields[name] = box;
            stack.Children.Add(box);
        }
        stack.Children.Add(Button("bar.context.save", SaveProfileAsync));
        stack.Children.Add(Label("bar.context.formats"));
        stack.Children.Add(attachments);
        stack.Children.Add(Button("bar.context.attach", async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = T("bar.context.attach"),
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Documents") { Patterns = ["*.xlsx", "*.csv", "*.pdf", "*.docx", "*.txt"] } }
            });
            if (files.Count == 0) return;
            // A profile not yet in the context is saved first, so the import has a stored profile
            // id to attach to.
            if (!context.Profiles.Any(p => p.Id == editing.Id)) await SaveProfileAsync();
            // Only local files are supported, and a picker result without a local path raises an
            // IOException, which Button turns into the save-failed notice.
            var path = files[0].TryGetLocalPath() ?? throw new IOException("Local file required.");
            notice.Text = T("bar.context.importing");
            await context.ImportAsync(editing.Id, path);
            notice.Text = T("profiles.saved");
            RefreshDocuments();
        }));
        stack.Children.Add(Button("bar.context.delete", async () => { if (await ConfirmAsync(T("profiles.confirm_delete"))) { await context.DeleteAsync(editing.Id); LoadProfile(new ContextProfile()); } }));
        stack.Children.Add(Button("profiles.delete_all", async () => { if (await ConfirmAsync(T("profiles.confirm_all"))) { await context.DeleteAllAsync(); LoadProfile(new ContextProfile()); } }));
        stack.Children.Add(notice);
        stack.Children.Add(Label("bar.context.privacy"));
        return stack;
    }
    async Task SaveProfileAsync()
    {
        // The `with` copy keeps the Id and any other properties of the loaded profile, and
        // replaces only the role and the text fields. A null text becomes "", and role index 1
        // maps to "business" while anything else maps to "personal".
        var saved = await context.SaveAsync(editing with
        {
            Role = role.SelectedIndex == 1 ? "business" : "personal",
            Name = fields["Name"].Text ?? "", PersonName = fields["PersonName"].Text ?? "",
            Occupation = fields["Occupation"].Text ?? "", Company = fields["Company"].Text ?? "", Industry = fields["Industry"].Text ?? "",
            CommunicationStyle = fields["CommunicationStyle"].Text ?? "", Instructions = fields["Instructions"].Text ?? "",
            Policies = fields["Policies"].Text ?? "", Products = fields["Products"].Text ?? "", Services = fields["Services"].Text ?? "",
            Description = fields["Description"].Text ?? ""
        });
        // Keeps the stored copy returned by the context, which becomes the basis for the picker
        // selection and the document list.
        editing = saved;
        dirty = false;
        notice.Text = T("profiles.saved");
        ReloadPicker(editing.Id);
        RefreshDocuments();
    }
    void LoadProfile(ContextProfile profile)
    {
        // The loading flag covers every assignment in this method, so filling the boxes does not
        // set dirty. dirty is cleared explicitly before the flag is lowered.
        loading = true;
        editing = profile;
        role.SelectedIndex = profile.Role == "business" ? 1 : 0;
        foreach (var pair in fields)
            pair.Value.Text = typeof(ContextProfile).GetProperty(pair.Key)?.GetValue(profile)?.ToString() ?? "";
        ReloadPicker(profile.Id);
        RefreshDocuments();
        dirty = false;
        loading = false;
    }
    /// <summary>
    /// Post queues the refresh onto the UI thread instead of touching controls on the thread that
    /// raised the event.
    /// </summary>
    void ContextChanged(object? sender, EventArgs e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        ReloadPicker(editing.Id);
        RefreshDocuments();
        // Reports a failed load whenever the context is in any state other than Ready after a
        // change.
        if (context.State != ContextStorageState.Ready) notice.Text = T("bar.context.load_failed");
    });
    void ReloadPicker(Guid? selected)
    {
        // Saves and restores the caller's loading value. During LoadProfile the flag stays raised,
        // and on its own this call lowers it again, so setting SelectedItem never fires the
        // profile switch.
        var restoring = loading;
        loading = true;
        var profiles = context.Profiles.Select(p => new ProfileChoice(p.Id, p.Name)).ToArray();
        profilePicker.ItemsSource = profiles;
        // A null or unknown id leaves the picker with no selection, which is the case for a blank,
        // unsaved profile.
        profilePicker.SelectedItem = profiles.FirstOrDefault(p => p.Id == selected);
        loading = restoring;
    }
    void RefreshDocuments()
    {
        attachments.Children.Clear();
        // Lists the documents of the stored copy of the profile from the context, so an unsaved
        // profile shows none.
        foreach (var document in context.Profiles.FirstOrDefault(p => p.Id == editing.Id)?.Attachments ?? Array.Empty<ContextAttachment>())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = document.Name, MaxWidth = 400, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center});
            // Built through Button so that removal failures get the same notice handling. The text
            // is then replaced by a cross, and the accessible name keeps the action and the
            // document name.
            var remove = Button("bar.context.remove_attachment", async () =>
            {
                if (await ConfirmAsync(T("profiles.confirm_document")))
                    await context.RemoveDocumentAsync(editing.Id, document.Id);
            });
            remove.Content = "✕";
            AutomationProperties.SetName(remove, T("bar.context.remove_attachment") + ": " + document.Name);
            row.Children.Add(remove);
            attachments.Children.Add(row);
        }
    }
    StackPanel About()
    {
        var stack = Stack();
        var info = AppInfo.Current();
        stack.Children.Add(new TextBlock { Text = "AI Reply", FontSize = 28, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new TextBlock { Text = model.L.Format("settings.about.version", info.Version, info.Build) });
        stack.Children.Add(Button("settings.about.support", () => { open("support"); return Task.CompletedTask; }));
        stack.Children.Add(Button("menu.updates", () => { open("updates"); return Task.CompletedTask; }));
        return stack;
    }
    /// <summary>
    /// A call made while a dialog is already open returns false at once, which counts as a cancel.
    /// Closing the dialog without pressing a button also yields false, the default of
    /// ShowDialog&lt;bool&gt;.
    /// </summary>
    async Task<bool> ConfirmAsync(string message)
    {
        if (dialog) return false;
        dialog = true;
        try
        {
        var window = new Window { Title = "AI Reply", Width = 420, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = T("bar.context.cancel") };
        cancel.Click += (_, _) => window.Close(false);
        var ok = new Button { Content = T("issue.action.ok") };
        ok.Click += (_, _) => window.Close(true);
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        window.Content = panel;
            return await window.ShowDialog<bool>(this);
        }
        finally { dialog = false; }
    }
    /// <summary>
    /// The Windows service registers the saved shortcut through RegisterSaved, and any other
    /// service uses Register. Either way, recording stops and the saved gesture is shown again.
    /// </summary>
    void RestoreHotkey()
    {
        if (OperatingSystem.IsWindows() && hotkey is WindowsHotKeyService windows) windows.RegisterSaved(settings.Shortcut);
        else hotkey?.Register(settings.Shortcut);
        recording = false; shortcut.Content = HotKeyRules.Display(settings.Shortcut);
    }
    void RecordShortcut(object? sender, KeyEventArgs e)
    {
        if (!recording) return;
        e.Handled = true;
        if (e.Key == Key.Escape) { RestoreHotkey(); return; }
        // Letters and digits become their ASCII codes and F keys count up from 112. For example,
        // Key.C gives 65 + 2 = 67, Key.D5 gives 48 + 5 = 53, and Key.F5 gives 112 + 4 = 116.
        var key = e.Key switch
        {
            >= Key.A and <= Key.Z => 65U + (uint)(e.Key - Key.A),
            >= Key.D0 and <= Key.D9 => 48U + (uint)(e.Key - Key.D0),
            >= Key.F1 and <= Key.F24 => 112U + (uint)(e.Key - Key.F1),
            Key.Space => KeyGesture.VkSpace,
            _ => 0U
        };
        // Unsupported keys, such as a modifier pressed alone, are swallowed and recording keeps
        // waiting for a usable key.
        if (key == 0) return;
        var modifiers = KeyModifiers.None;
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)) modifiers |= KeyModifiers.Control;
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)) modifiers |= KeyModifiers.Shift;
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Alt)) modifiers |= KeyModifiers.Alt;
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta)) modifiers |= KeyModifiers.Win;
        var gesture = new KeyGesture(key, modifiers);
        // Only a gesture the service registers successfully is stored and saved. Otherwise the old
        // shortcut is registered again and the invalid message replaces the label that
        // RestoreHotkey just set.
        if (hotkey?.Register(gesture) == HotKeyResult.Ok) { settings.Shortcut = gesture; save(); recording = false; shortcut.Content = HotKeyRules.Display(gesture); }
        else { RestoreHotkey(); shortcut.Content = T("shortcut.invalid"); }
    }
    string FieldText(string key) => fields[key].Text ?? "";
    /// <summary>
    /// The ToString override makes the picker show the profile name. Selection is found by matching
    /// Id against the freshly built array.
    /// </summary>
    sealed record ProfileChoice(Guid Id, string Name)
    {
        public override string ToString() => Name;
    }
}
