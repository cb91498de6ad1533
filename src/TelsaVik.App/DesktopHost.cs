/*
 * Hosts a quick bar: a borderless, topmost window that shows on a hot key, tray click or
 * message-window request and hides again on deactivation, copy or close. The constructor builds
 * the window, and Start must run next to pick Windows or preview services, build the view model
 * and wire its events. ShowAsync, Hide and Place share the showing, hiding, dragging and anchor
 * flags, so that window events raised during a show, hide or drag do not recompute placement or
 * reenter. Native services are collected in owned and released in reverse order by Dispose.
 */
namespace TelsaVik.App
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.ApplicationLifetimes;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Platform;
    using Avalonia.Styling;
    using Avalonia.Threading;
    using TelsaVik.App.Views;
    using TelsaVik.Context;
    using TelsaVik.Core.Localization;
    using TelsaVik.Core.Accounts;
    using TelsaVik.Core.Installations;
    using TelsaVik.Core.Networking;
    using TelsaVik.Core.Resources;
    using TelsaVik.Core.Infrastructure;
    using TelsaVik.Core.Settings;
    using TelsaVik.Platform.Windows;
    using TelsaVik.Presentation.Layout;
    using TelsaVik.Presentation.Models;
    using TelsaVik.Presentation.Platform;

    /// <summary>Owns native services and coordinates the quick bar.</summary>
    internal sealed class DesktopHost : IDisposable
    {
        private readonly IClassicDesktopStyleApplicationLifetime desktop;
        /// <summary>
        /// Settings are loaded once in the constructor and then changed in place; SaveSettings
        /// writes this same instance back through the store.
        /// </summary>
        private readonly JsonSettingsStore settingsStore = new(JsonSettingsStore.DefaultPath());
        private readonly AppSettings settings;
        private readonly Window bar;
        private readonly QuickBarView view = new();
        /// <summary>
        /// Disposables in creation order; Dispose walks the list backwards, so each service is
        /// released before the services it was built on.
        /// </summary>
        private readonly List<IDisposable> owned = [];
        private readonly UiDispatcher dispatcher = new();

        /// <summary>
        /// These null-forgiving fields are assigned by Start, either from the Windows services or
        /// from one PreviewServices object; members that use them assume Start has run.
        /// </summary>
        private IClipboardService clipboard = null!;
        private IVoiceRecorder voice = null!;
        private IFocusTracker focus = null!;
        private IPasteService paste = null!;
        private IKeyboardLanguage keyboard = null!;
        private IStartupService startup = null!;
        private IShell shell = null!;
        /// <summary>
        /// Stays null outside the Windows path, and the settings window receives it as given.
        /// </summary>
        private IHotKeyService? hotkey;
        private IQuickBarBackend backend = null!;
        private QuickBarViewModel model = null!;
        private Localizer localizer;
        private AccountStore? account;
        private ApiClient? api;
        private CrashReporter? crash;
        private ContextWorkspace? context;
        private SettingsWindow? settingsWindow;
        private TrayIcon? tray;
        /// <summary>
        /// True only inside ShowAsync while the window is shown and placed, so SizeChanged and
        /// Activated do not repeat that work.
        /// </summary>
        private bool showing;
        private bool disposing;
        /// <summary>
        /// Guards Hide against reentry if hiding the window raises Deactivated, whose handler calls
        /// Hide again.
        /// </summary>
        private bool hiding;
        private bool dragging;
        /// <summary>
        /// Placement anchor for the current show: cleared on each show, on screen or display
        /// changes and when settings closes, so that Place recomputes it from settings.
        /// </summary>
        private BarAnchor? anchor;

        /// <summary>Creates the host using the desktop application lifetime.</summary>
        public DesktopHost(IClassicDesktopStyleApplicationLifetime desktop)
        {
            this.desktop = desktop;
            settings = settingsStore.Load();
            ContextStrings.Include();
            Localizer.Include(typeof(QuickBarViewModel).Assembly, "TelsaVik.Presentation.Localization.strings.json");
            localizer = MakeLocalizer();
            bar = new Window
            {
                Title = "AI Reply",
                Width = 680,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowDecorations = WindowDecorations.None,
                ShowInTaskbar = false,
                Topmost = true,
                Background = Brushes.Transparent,
                TransparencyLevelHint = [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Transparent],
                Content = new ScrollViewer { Content = view, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            // Closing the window only hides it and restores the previous window's focus; a real
            // close happens only once disposing is set by Quit or Dispose.
            bar.Closing += (_, e) =>
            {
                if (!disposing)
                {
                    e.Cancel = true;
                    Hide(true);
                }
            };
            // Losing activation hides without restoring focus, unless the model reports that its
            // panel must stay open.
            bar.Deactivated += (_, _) =>
            {
                if (!model.HoldsPanelOpen)
                {
                    Hide(false);
                }
            };
            // When content changes the height, the window is re-placed so it stays within the work
            // area, but not during ShowAsync (which places it itself) or during a drag.
            bar.SizeChanged += (_, _) =>
            {
                if (bar.IsVisible && !showing && !dragging)
                {
                    Place();
                }
            };
            if (OperatingSystem.IsWindows())
            {
                // On Windows the drag-end position and display changes come from window messages
                // in WindowMessage.
                Win32Properties.AddWndProcHookCallback(bar, WindowMessage);
            }
            view.FindControl<Grid>("DragHandle")!.PointerPressed += (_, e) =>
            {
                // Only a press on the handle's Grid or TextBlock starts a move, so controls placed
                // inside the handle keep their own clicks.
                if (e.Source is TextBlock or Grid && e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed)
                {
                    bar.BeginMoveDrag(e);
                    if (!OperatingSystem.IsWindows())
                    {
                        // Without the Windows message hook there is no drag-end signal, so the
                        // position is captured straight after BeginMoveDrag.
                        RememberPosition();
                    }
                }
            };
        }

        /// <summary>Wires real or preview services.</summary>
        public void Start(string[] args)
        {
            // --backend URL points the account services at another backend than the production one.
            var backendIndex = Array.IndexOf(args, "--backend");
            var backendUrl = backendIndex >= 0 && backendIndex + 1 < args.Length ? new Uri(args[backendIndex + 1]) : null;
            // Real services are used only on Windows and only without --preview; any other case
            // falls through to the preview implementation.
            if (OperatingSystem.IsWindows() && !args.Contains("--preview", StringComparer.Ordinal))
            {
                CreateWindowsServices(backendUrl);
            }
            else
            {
                // One PreviewServices instance stands in for every platform interface and for the
                // backend.
                var preview = new PreviewServices();
                clipboard = preview;
                voice = preview;
                focus = preview;
                paste = preview;
                keyboard = preview;
                startup = preview;
                shell = preview;
                backend = preview;
                // With a backend given, the preview platform runs against real account services.
                if (backendUrl is not null)
                {
                    // Secrets are kept in memory here, so a preview session does not persist its
                    // sign-in.
                    CreateBackendServices(new InMemorySecretStore(), backendUrl);
                }
            }
            // The model is created only after every service field is set, because it takes them in
            // its constructor.
            model = new QuickBarViewModel(backend, clipboard, voice, settings, localizer, dispatcher);
            // Re-activating an already visible bar refreshes the account; during ShowAsync the
            // refresh is skipped because OpenAsync follows.
            bar.Activated += (_, _) =>
            {
                if (!showing && !disposing)
                {
                    _ = model.RefreshAccountAsync();
                }
            };
            // Context profiles live in a "context" folder beside the settings file; each user's
            // data protector is built on demand, Windows protection with per-user entropy or an
            // ephemeral protector elsewhere.
            context = new ContextWorkspace(Path.Combine(Path.GetDirectoryName(JsonSettingsStore.DefaultPath())!, "context"), user => OperatingSystem.IsWindows()
                ? new WindowsDataProtector(ContextProfileStore.Entropy(user))
                : new EphemeralDataProtector());
            // Zero is passed as the window handle here, unlike ShowAsync, which asks about the
            // previously focused window.
            model.ReadInputLanguage = () => keyboard.CurrentInputLanguage(nint.Zero);
            model.BuildContext = () => context.Build(model.Source, model.Draft, model.CustomInstructions, model.IsReply);
            // After an account switch the context workspace loads that user's profiles before the
            // tray and settings window show the new account.
            model.AccountChanged += async (_, _) =>
            {
                await context.SwitchAccountAsync(model.Account.UserId);
                UpdateTray();
                settingsWindow?.RefreshAccount();
            };
            context.Changed += (_, _) => UpdateContextPicker();
            model.CopyCompleted += async (_, _) =>
            {
                // Target and both flags are read before the delay, so the paste goes to the window
                // that was in front when the bar opened.
                var target = focus.PreviousWindow;
                var shouldHide = settings.CloseAfterCopy || settings.PasteAfterCopy;
                var shouldPaste = settings.PasteAfterCopy;
                // Let the clipboard owner settle before another window may request it.
                await Task.Delay(700);
                // The user may already have chosen another window while copy settled.
                if (disposing || !bar.IsActive)
                {
                    return;
                }
                // Hide(true) restores the previous window before the paste, so the paste lands in
                // that window.
                if (shouldHide)
                {
                    Hide(true);
                }
                if (shouldPaste)
                {
                    await paste.PasteAsync(target);
                }
            };
            model.HideRequested += (_, _) => Hide(true);
            model.SourceFocusRequested += (_, _) => view.FindControl<TextBox>("SourceField")?.Focus();
            model.PropertyChanged += (_, e) =>
            {
                // Once a sign-in code has been sent the editor regains focus; the focus call is
                // posted so it runs after the binding update.
                if (e.PropertyName == nameof(QuickBarViewModel.CodeSent))
                {
                    Dispatcher.UIThread.Post(view.FocusEditor);
                }
                if (e.PropertyName == nameof(QuickBarViewModel.Recipient))
                {
                    SaveSettings();
                }
            };
            // Level events may arrive off the UI thread, so the progress bar update is marshalled
            // through the dispatcher.
            voice.Level += (_, level) => dispatcher.Post(() => view.FindControl<ProgressBar>("VoiceLevel")!.Value = level);
            view.DataContext = model;
            view.ActionRequested += async (_, action) => await HandleActionAsync(action);
            ApplyAppearance();
            UpdateContextPicker();
            UpdateTray();
            // A launch carrying the background mode argument initializes without showing the bar.
            _ = InitializeAsync(!args.Contains(AppGateway.BackgroundLaunchMode, StringComparer.Ordinal));
        }

        /// <summary>
        /// Windows-only services; every native object that needs release is added to owned in
        /// construction order.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private void CreateWindowsServices(Uri? backendUrl)
        {
            var messageWindow = new WindowsMessageWindow("production");
            owned.Add(messageWindow);
            var hotKey = new WindowsHotKeyService(messageWindow);
            owned.Add(hotKey);
            hotkey = hotKey;
            // The saved shortcut is registered before Pressed is subscribed; a press toggles the
            // bar between shown and hidden.
            hotKey.RegisterSaved(settings.Shortcut);
            hotKey.Pressed += (_, _) =>
            {
                if (bar.IsVisible)
                {
                    Hide(true);
                }
                else
                {
                    _ = ShowAsync();
                }
            };
            messageWindow.ShowRequested += (_, _) => _ = ShowAsync();
            // The model may still be null if these messages come before Start assigns it, hence
            // the null-conditional calls.
            messageWindow.SuspendOrLock += (_, _) => model?.OnSessionLocked();
            messageWindow.Resumed += (_, _) => _ = model?.OpenAsync(CopiedTextResult.None);
            var clipboardService = new WindowsClipboardService(messageWindow);
            clipboard = clipboardService;
            owned.Add(clipboardService);
            var focusTracker = new WindowsFocusTracker();
            focus = focusTracker;
            owned.Add(focusTracker);
            paste = new WindowsPasteService(focus);
            keyboard = new WindowsKeyboardLanguage();
            var startupService = new WindowsStartupService("production");
            // Startup repair is best effort: file, permission and security failures are only
            // traced, and startup continues.
            try
            {
                startupService.RepairCommandLine();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                Trace.TraceError("Startup repair: {0}", e.GetType().Name);
            }
            startup = startupService;
            shell = new WindowsShell();
            voice = new WindowsVoiceRecorder();
            CreateBackendServices(new WindowsSecretStore("production"), backendUrl);
        }

        /// <summary>Creates the account, generation and crash services against the given backend.</summary>
        private void CreateBackendServices(ISecretStore secrets, Uri? backendUrl)
        {
            // Registered in the order http, api, account, registrar, adapter, so reverse disposal
            // releases the adapter first and the HTTP client last.
            var http = ApiClient.CreateHttpClient();
            owned.Add(http);
            // The API reads the language code through a delegate, so a later ApplyAppearance that
            // swaps the localizer is picked up without rebuilding the client.
            api = new ApiClient(http, AppInfo.Current(backendUrl), secrets, () => localizer.LanguageCode);
            owned.Add(api);
            account = new AccountStore(api);
            owned.Add(account);
            var registrar = new InstallationRegistrar(api, account);
            owned.Add(registrar);
            var quickBar = new BackendAdapter(api, account, registrar, () => localizer);
            backend = quickBar;
            owned.Add(quickBar);
            // Crashes are queued in pending-crashes.json beside the settings file and sent by
            // InitializeAsync.
            crash = new CrashReporter(api, Path.Combine(Path.GetDirectoryName(JsonSettingsStore.DefaultPath())!, "pending-crashes.json"));
            AppDomain.CurrentDomain.UnhandledException += OnFatal;
        }

        /// <summary>
        /// Shows first when requested so the bar appears before model initialization finishes;
        /// pending crash reports are sent last, and only when backend services exist.
        /// </summary>
        private async Task InitializeAsync(bool show)
        {
            if (show)
            {
                await ShowAsync();
            }
            await model.InitializeAsync();
            if (show)
            {
                view.FocusEditor();
            }
            if (crash is not null)
            {
                await crash.SendPendingAsync();
            }
        }

        /// <summary>
        /// Only Exception objects are recorded; the reporter is null in preview mode without a
        /// backend, and then nothing is recorded.
        /// </summary>
        private void OnFatal(object? sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception error)
            {
                crash?.RecordFatal(error);
            }
        }

        private async Task ShowAsync()
        {
            // A second show request for a visible bar only brings it forward.
            if (bar.IsVisible)
            {
                bar.Activate();
                return;
            }
            // The foreground window is remembered before the bar takes focus; Hide and paste later
            // use it.
            focus.RememberForegroundWindow();
            if (OperatingSystem.IsWindows())
            {
                var cursor = WindowsDesktop.CursorPosition();
                // On Windows the bar first moves to the cursor's screen, since Place picks the
                // screen from the bar's current position.
                bar.Position = new PixelPoint(cursor.X, cursor.Y);
            }
            model.InputLanguage = keyboard.CurrentInputLanguage(focus.PreviousWindow);
            // Copied text is offered only when enabled and only if taken within the last ten
            // minutes.
            var copied = settings.OfferCopiedText
                ? clipboard.TakeFreshCopiedText(TimeSpan.FromMinutes(10))
                : CopiedTextResult.None;
            anchor = null;
            showing = true;
            bar.Show();
            bar.Activate();
            Place();
            showing = false;
            view.FocusEditor();
            await model.OpenAsync(copied);
        }

        /// <summary>
        /// restore is true for explicit hides (hot key, close, copy, hide action) and false when
        /// focus already moved elsewhere; focus is restored only if the bar was still active.
        /// </summary>
        private void Hide(bool restore)
        {
            if (!bar.IsVisible || hiding)
            {
                return;
            }
            hiding = true;
            try
            {
                if (restore && bar.IsActive)
                {
                    focus.RestorePreviousWindow();
                }
                bar.Hide();
                model.Close();
            }
            finally
            {
                hiding = false;
            }
        }

        /// <summary>
        /// Computes the anchor once per show from settings with a 24 margin, then reuses it so
        /// later size changes keep the bar pinned; a height below 160 is treated as 160. For
        /// example, at scaling 1.5 a layout width of 1020 pixels becomes 680 DIP.
        /// </summary>
        private void Place()
        {
            // Falls back to the primary screen when no screen contains the position, and does
            // nothing when neither exists.
            var screen = bar.Screens.ScreenFromPoint(bar.Position) ?? bar.Screens.Primary;
            if (screen is null)
            {
                return;
            }
            // Screen.WorkingArea is in physical pixels; positions, the saved rectangle and sizes must use one unit.
            var work = screen.WorkingArea;
            var workAreaPixels = new WorkAreaPixels(work.X, work.Y, work.Width, work.Height);
            anchor ??= WindowPlacement.ForShow(
                workAreaPixels,
                screen.Scaling,
                settings.Placement,
                settings.RememberedX,
                settings.RememberedY,
                24);
            var layout = WindowPlacement.Calculate(
                workAreaPixels,
                screen.Scaling,
                680,
                Math.Max(160, bar.Bounds.Height),
                anchor.Value);
            anchor = layout.Anchor;
            // Avalonia exposes 96-DPI logical sizes; physical positions stay in PixelPoint.
            bar.Width = layout.Width / screen.Scaling;
            bar.MaxHeight = layout.MaxHeightDip;
            bar.Position = new PixelPoint((int)Math.Round(layout.X), (int)Math.Round(layout.Y));
        }

        /// <summary>
        /// Returns 0 without setting handled, so every message still reaches the window's normal
        /// processing.
        /// </summary>
        private nint WindowMessage(nint window, uint message, nint wParam, nint lParam, ref bool handled)
        {
            if (message == 561)
            {
                // Message 561 marks a drag as started; SizeChanged and message 126 or 736 then
                // skip re-placement until message 562 arrives.
                dragging = true;
            }
            if (message == 562)
            {
                // On message 562 the work is posted to the UI thread, where the final position is
                // saved and the bar re-placed inside the work area.
                Dispatcher.UIThread.Post(() =>
                {
                    dragging = false;
                    RememberPosition();
                    Place();
                });
            }
            if ((message == 126 || message == 736) && !dragging)
            {
                // Messages 126 and 736 drop the anchor so placement is recomputed for the new
                // screen layout, but only while the bar is visible.
                Dispatcher.UIThread.Post(() =>
                {
                    if (!bar.IsVisible)
                    {
                        return;
                    }
                    anchor = null;
                    Place();
                });
            }
            return 0;
        }

        private void RememberPosition()
        {
            var screen = bar.Screens.ScreenFromWindow(bar);
            if (screen is null)
            {
                return;
            }
            var work = screen.WorkingArea;
            // The drag position is stored as fractions of the work area, so it still maps onto the
            // screen after resolution or scaling changes.
            var remembered = WindowPlacement.CaptureDrag(
                new WorkAreaPixels(work.X, work.Y, work.Width, work.Height),
                screen.Scaling,
                bar.Position.X,
                bar.Position.Y,
                bar.Bounds.Width,
                bar.Bounds.Height);
            // Dragging switches placement to the remembered mode, and the new anchor takes effect
            // at once.
            settings.Placement = PanelPlacement.Remembered;
            settings.RememberedX = remembered.XFraction;
            settings.RememberedY = remembered.YFraction;
            anchor = remembered.Anchor;
            SaveSettings();
        }

        private async Task HandleActionAsync(string action)
        {
            if (action == "hide")
            {
                Hide(true);
                return;
            }
            if (action == "settings")
            {
                ShowSettings();
                return;
            }
            // After sign-out the bar is shown so sign-in can start, unless it is already visible.
            if (action == "signin-again")
            {
                await model.SignOutAsync();
                if (bar.IsVisible)
                {
                    return;
                }
                await ShowAsync();
                return;
            }
            // The session generation is read before the plans link is awaited, so a session swap
            // during that await is detected.
            var sessionGeneration = api?.SessionGeneration;

            try
            {
                // Legal links from the account configuration are used only when SafeWebUri accepts
                // them, otherwise the site path is used; unknown actions, "updates" included, open
                // the Windows path.
                var uri = action switch
                {
                    "privacy" => AccountStore.SafeWebUri(account?.Config.Legal?.PrivacyUrl) ?? Website("privacy"),
                    "terms" => AccountStore.SafeWebUri(account?.Config.Legal?.TermsUrl) ?? Website("terms"),
                    "support" => AccountStore.SafeWebUri(account?.Config.Legal?.SupportUrl) ?? Website("support"),
                    "delete" => account?.AccountDeletionUri ?? Website(WebsitePaths.AccountDeletion),
                    "plans" => await backend.PlansUriAsync(),
                    _ => Website(WebsitePaths.Windows)
                };
                // Do not open a plan link obtained for a session that has since been replaced.
                if (action == "plans" && sessionGeneration != api?.SessionGeneration)
                {
                    throw new QuickBarException("issue.payment_unavailable", false);
                }
                // Quit may have begun during the await; nothing is opened then.
                if (disposing)
                {
                    return;
                }
                shell.OpenUri(uri);
                Hide(false);
            }
            catch (QuickBarException e)
            {
                // Expected failures bring the bar back so the issue text is visible.
                if (!bar.IsVisible)
                {
                    await ShowAsync();
                }
                model.ReportIssue(e.Key);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                model.ReportIssue("issue.server");
            }
        }

        /// <summary>
        /// Falls back to the production backend address when no API client exists, as in plain
        /// preview mode.
        /// </summary>
        private Uri Website(string path) => api?.WebsiteUri(path) ?? new Uri(AppInfo.ProductionBackend, path);

        private void ShowSettings()
        {
            // The quick bar's transient response panel must not remain visible behind the settings window.
            Hide(false);
            if (settingsWindow is null)
            {
                // The settings window is created once and reused until closed; it saves and
                // re-applies appearance through this host's callbacks.
                settingsWindow = new SettingsWindow(settings, model, context!, startup, hotkey, SaveSettings, ApplyAppearance, action => _ = HandleActionAsync(action));
                settingsWindow.Activated += (_, _) =>
                {
                    if (!disposing)
                    {
                        _ = model.RefreshAccountAsync();
                    }
                };
                // Closing forgets the window, clears the anchor for the next placement, and sets
                // the focus tracker's settings handle back to 0.
                settingsWindow.Closed += (_, _) =>
                {
                    settingsWindow = null;
                    anchor = null;
                    if (OperatingSystem.IsWindows() && focus is WindowsFocusTracker windowsFocus)
                    {
                        windowsFocus.SettingsWindow = 0;
                    }
                };
            }
            settingsWindow.Show();
            settingsWindow.Activate();
            if (OperatingSystem.IsWindows() && focus is WindowsFocusTracker focusTracker)
            {
                // The focus tracker is given the settings window's native handle, or 0 when it has
                // none.
                focusTracker.SettingsWindow = settingsWindow.TryGetPlatformHandle()?.Handle ?? 0;
            }
            _ = model.RefreshAccountAsync();
        }

        private void UpdateContextPicker()
        {
            if (context is null)
            {
                return;
            }
            // A "none" entry with a null Id comes first, so clearing the profile goes through the
            // same SelectAsync path as picking one.
            var choices = context.Profiles
                .Select(p => new ProfileChoice(p.Id, p.Name))
                .Prepend(new ProfileChoice(null, localizer["bar.context.none"]))
                .ToArray();
            // A new ComboBox replaces the old one on every call, so its handler always sees the
            // current profile list.
            var combo = new ComboBox
            {
                ItemsSource = choices,
                SelectedItem = choices.FirstOrDefault(c => c.Id == context.SelectedProfileId),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            combo.SelectionChanged += async (_, _) =>
            {
                // Ignores re-selection of the active profile, including the event raised by
                // setting SelectedItem at creation.
                if (combo.SelectedItem is not ProfileChoice choice || context.SelectedProfileId == choice.Id)
                {
                    return;
                }
                try
                {
                    await context.SelectAsync(choice.Id);
                }
                catch (Exception e) when (e is IOException or InvalidOperationException or System.Security.Cryptography.CryptographicException)
                {
                    model.ReportIssue("bar.context.load_failed");
                }
            };
            view.FindControl<ContentControl>("ContextHost")!.Content = combo;
        }

        /// <summary>
        /// ToString returns the name, so the ComboBox shows profile names without an item template.
        /// </summary>
        private sealed record ProfileChoice(Guid? Id, string Name)
        {
            public override string ToString() => Name;
        }

        /// <summary>
        /// The tray icon is created once; the menu is rebuilt on each call so labels, sign-in state
        /// and the dictation toggle match the model.
        /// </summary>
        private void UpdateTray()
        {
            if (tray is null)
            {
                tray = new TrayIcon
                {
                    ToolTipText = "AI Reply",
                    Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://AIReply/Assets/AIReply.ico"))),
                };
                tray.Clicked += (_, _) => _ = ShowAsync();
                TrayIcon.SetIcons(Avalonia.Application.Current!, [tray]);
            }
            var menu = new NativeMenu();
            MenuItem(localizer["menu.open"], () => _ = ShowAsync());
            MenuItem(localizer["menu.dictate"], async () =>
            {
                await ShowAsync();
                await model.ToggleVoiceAsync();
            }, model.CanRecord);
            menu.Add(new NativeMenuItemSeparator());
            if (model.Account.SignedIn)
            {
                // The email and balance items are disabled and do nothing; they only show account
                // state.
                MenuItem(model.Account.Email ?? "AI Reply", () => { }, false);
                MenuItem(model.Account.Balance, () => { }, false);
            }
            else
            {
                MenuItem(localizer["menu.sign_in"], () => _ = ShowAsync());
            }
            MenuItem(localizer["menu.plans"], () => _ = HandleActionAsync("plans"));
            menu.Add(new NativeMenuItemSeparator());
            MenuItem(localizer["menu.settings"], ShowSettings);
            MenuItem(localizer["menu.updates"], () => _ = HandleActionAsync("updates"));
            MenuItem(localizer["menu.quit"], () =>
            {
                // Sets disposing first, so the Closing handler lets the window close rather than
                // hiding it.
                disposing = true;
                desktop.Shutdown();
            });
            tray.Menu = menu;

            void MenuItem(string label, Action click, bool enabled = true)
            {
                var item = new NativeMenuItem(label) { IsEnabled = enabled };
                item.Click += (_, _) => click();
                menu.Add(item);
            }
        }

        private Localizer MakeLocalizer()
        {
            // Only "kk", "en" and "ru" are fixed choices; any other value, such as an empty
            // setting, follows the current UI culture.
            var language = settings.InterfaceLanguage switch
            {
                "kk" => UiLanguage.Kk,
                "en" => UiLanguage.En,
                "ru" => UiLanguage.Ru,
                _ => Localizer.FromCulture(System.Globalization.CultureInfo.CurrentUICulture),
            };
            return new Localizer(language);
        }

        private void SaveSettings()
        {
            try
            {
                // Save failures are recorded with the crash reporter rather than thrown; with no
                // reporter they are dropped.
                settingsStore.Save(settings);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                crash?.RecordFatal(e);
            }
        }

        private void ApplyAppearance()
        {
            var application = Avalonia.Application.Current!;
            application.RequestedThemeVariant = settings.Appearance switch
            {
                AppearancePreference.Light => ThemeVariant.Light,
                AppearancePreference.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
            // A language change needs a new localizer, which is then passed to the model, the
            // context picker and the tray menu.
            localizer = MakeLocalizer();
            model.ChangeLanguage(localizer);
            UpdateContextPicker();
            if (tray is not null)
            {
                // The tray is refreshed only if it exists; the first UpdateTray call in Start
                // creates it.
                UpdateTray();
            }
        }

        /// <summary>Releases native services.</summary>
        public void Dispose()
        {
            // Setting disposing first makes the Closing, Activated and copy handlers stand down
            // while teardown runs.
            disposing = true;
            AppDomain.CurrentDomain.UnhandledException -= OnFatal;
            if (OperatingSystem.IsWindows())
            {
                Win32Properties.RemoveWndProcHookCallback(bar, WindowMessage);
            }
            // Recording is cancelled before the model is disposed; the async disposal of the
            // recorder is started and not awaited.
            voice.Cancel();
            model.Dispose();
            tray?.Dispose();
            context?.Dispose();
            _ = voice.DisposeAsync().AsTask();
            for (var index = owned.Count - 1; index >= 0; index--)
            {
                owned[index].Dispose();
            }
        }
    }
}
