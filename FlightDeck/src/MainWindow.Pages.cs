/*
 * Builds the shell's own pages in code inside page. ShowNative clears page and fills a scrollable
 * panel for the named page. Almost every change rebuilds the whole page by calling ShowNative
 * again, so the page shows the saved state without updating individual controls. Settings changes
 * are written to prefs and saved through SavePreferences. The edge, companion and checklist
 * sections each have a save helper that normalizes or rebuilds. The store page loads
 * asynchronously into a lens context kept in store, which the diagnostics page later reads for
 * rendering statistics.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace FlightDeck;

/// <summary>
/// The shell's own pages: 设置 (account, updates, edge strip, theme, alerts, announcer), 应用商店
/// (store packages and installed apps), 诊断中心 (log, export, feedback) and 全部应用 (every
/// installed app, recently used or by type).
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// The lens context of the last store page built. It is released before a new one replaces it
    /// and stays set after leaving the store.
    /// </summary>
    StoreLensContext? store;
    /// <summary>
    /// Incremented before each store scene render, so every render gets a new generation number.
    /// </summary>
    int sceneGeneration;
    /// <summary>
    /// The chosen All Apps order. It is kept in memory so the choice survives rebuilds of that
    /// page.
    /// </summary>
    string appOrder = "最近使用";

    void ShowNative(string name)
    {
        var panel = new StackPanel { Margin = new Thickness(32, 16, 32, 32), MaxWidth = 880 };
        panel.Children.Add(new TextBlock { Text = name, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The old page is removed before the new one is built, so the previous page's controls are
        // dropped on every rebuild.
        page.Children.Clear();
        page.Children.Add(scroll);
        switch (name)
        {
            case "设置": Settings(panel); break;
            // The store task is discarded, so the page appears at once and is filled in as the
            // catalog arrives. Any name not matched here shows the diagnostics page.
            case "应用商店": _ = Store(panel, scroll); break;
            case "全部应用": AllApps(panel); break;
            default: DiagnosticsPage(panel); break;
        }
    }

    static TextBlock Heading(string text) => new() { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 6) };
    static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = .8, Margin = new Thickness(0, 2, 0, 2) };

    /// <summary>A button whose action runs with the button disabled; failures are shown, not thrown.</summary>
    static Button Run(string text, Func<Task> action) =>
        Guard(new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left }, action);

    /// <summary>
    /// Delegates to App.Guard and returns the same button, so buttons can be built inline inside
    /// Children.Add and Row.
    /// </summary>
    static T Guard<T>(T button, Func<Task> action) where T : Button
    {
        App.Guard(button, action);
        return button;
    }

    /// <summary>One check box a setting; a click sets it and saves that section.</summary>
    static void CheckBoxes(StackPanel panel, Action save, params (string Label, Func<bool> Get, Action<bool> Set)[] settings)
    {
        foreach (var (label, get, set) in settings)
        {
            var box = new CheckBox { Content = label, IsChecked = get(), Margin = new Thickness(0, 3, 0, 3) };
            // The box's state is read after the click, so the setter receives the new value.
            box.Click += (_, _) => { set(box.IsChecked == true); save(); };
            panel.Children.Add(box);
        }
    }

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    // ---- 设置 ----

    void Settings(StackPanel panel)
    {
        // The page assumes a signed-in session, and the null-forgiving operator only silences the
        // compiler.
        var session = App.Session!;
        panel.Children.Add(Heading("账号"));
        panel.Children.Add(Note($"{session.User?.Username} · {session.User?.Email} · {session.NetworkStatus}"));
        foreach (var entitlement in session.Entitlements)
            panel.Children.Add(Note($"已开通 {entitlement.Sku}" + (entitlement.ExpiresUtc is { } expires ? $"，到期 {expires.ToLocalTime():yyyy-MM-dd}" : "")));
        // Each account action rebuilds the page afterwards so that it shows the refreshed account
        // state. When an action fails, the page is not rebuilt.
        panel.Children.Add(Run("刷新账号", async () => { await session.RefreshAccount(); ShowNative("设置"); }));
        var code = new TextBox { Width = 220, Margin = new Thickness(0, 4, 8, 4) };
        panel.Children.Add(Row(code, Run("激活", async () => { await session.Activate(code.Text.Trim()); ShowNative("设置"); })));
        var newName = new TextBox { Width = 160, Margin = new Thickness(0, 4, 8, 4) };
        var renamePassword = new PasswordBox { Width = 160, Margin = new Thickness(0, 4, 8, 4) };
        panel.Children.Add(Note("修改用户名（新用户名 / 当前密码）"));
        panel.Children.Add(Row(newName, renamePassword, Run("修改", async () => { await session.Rename(newName.Text.Trim(), renamePassword.Password); ShowNative("设置"); })));
        var currentPassword = new PasswordBox { Width = 160, Margin = new Thickness(0, 4, 8, 4) };
        var newPassword = new PasswordBox { Width = 160, Margin = new Thickness(0, 4, 8, 4) };
        panel.Children.Add(Note("修改密码（当前密码 / 新密码，" + ConsumerPassword.Requirements + "）"));
        panel.Children.Add(Row(currentPassword, newPassword, Run("修改密码", async () =>
        {
            // The new password is checked locally before any call is made. After a successful
            // change, the session ends and the application shuts down.
            if (!ConsumerPassword.IsValid(newPassword.Password)) throw new InvalidOperationException("新密码不符合要求：" + ConsumerPassword.Requirements);
            await session.ChangePassword(currentPassword.Password, newPassword.Password);
            EndSession("密码已修改，请重新启动并登录。");
        })));
        panel.Children.Add(Run("退出登录", async () => { await session.Logout(); EndSession("已退出登录，程序将关闭。"); }));

        panel.Children.Add(Heading("版本与更新"));
        panel.Children.Add(Note("当前版本 " + ProductVersion.Display));
        var channel = new ComboBox { Width = 160, ItemsSource = new[] { "stable", "preview" }, SelectedItem = HostUpdateService.Channel, Margin = new Thickness(0, 4, 8, 4) };
        channel.SelectionChanged += (_, _) =>
        {
            // Returns early when the selection already matches the channel. Resetting the
            // selection in the catch block fires this handler again, and this check stops that
            // second call.
            if ((string)channel.SelectedItem == HostUpdateService.Channel) return;
            try { HostUpdateService.SetChannel((string)channel.SelectedItem); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                MessageBox.Show(ex.Message, QuavanoBrand.WindowTitle);
                channel.SelectedItem = HostUpdateService.Channel;
            }
        };
        var updateStatus = Note("");
        panel.Children.Add(Row(channel, Run("检查更新", async () =>
        {
            var release = await HostUpdateService.CheckAsync();
            updateStatus.Text = release is null ? "所选渠道尚无发行版本。" : $"最新版本 {ProductVersion.DisplayFor(release.Version)} {release.Message}";
        }), Run("安装更新", async () =>
        {
            // A false result leaves the application running. Only a reported install shuts the
            // application down.
            if (!await HostUpdateService.InstallHostUpdateAsync(new Progress<string>(message => updateStatus.Text = message))) return;
            PermitApplicationShutdown();
            Application.Current.Shutdown();
        })));
        panel.Children.Add(updateStatus);

        panel.Children.Add(Heading("显示"));
        // The switch toggles the preference each time it is used. The arguments theme: true and
        // own: false are passed through to Switch as given.
        panel.Children.Add(Labelled("夜间模式", Switch(() => prefs.Night, () => prefs.Night = !prefs.Night, theme: true, own: false)));
        panel.Children.Add(Labelled("减弱动态效果", Switch(() => prefs.ReducedMotion, () => prefs.ReducedMotion = !prefs.ReducedMotion, own: false)));

        EdgeSettings(panel);
        CompanionSettings(panel);
        ChecklistSettings(panel);

        panel.Children.Add(Heading("语音广播"));
        panel.Children.Add(Note("语音包文件夹：" + AnnouncerPack.Folder));
        panel.Children.Add(Run("选择语音包文件夹", () =>
        {
            var dialog = new OpenFolderDialog { Title = "选择语音包文件夹" };
            if (dialog.ShowDialog(this) == true)
            {
                AnnouncerPack.Set(dialog.FolderName);
                // The announcer's sounds are remapped only when that module is currently open.
                // Otherwise only the stored folder changes.
                if (modules.TryGetValue("announcer", out var announcer)) announcer.MapSounds(AnnouncerPack.Folder);
                ShowNative("设置");
            }
            return Task.CompletedTask;
        }));

        panel.Children.Add(Heading("诊断与反馈"));
        panel.Children.Add(Run("打开诊断中心", () => { Open("诊断中心"); return Task.CompletedTask; }));
    }

    /// <summary>
    /// Shows the message modally before shutting down, so the user sees it before the window
    /// closes.
    /// </summary>
    void EndSession(string message)
    {
        MessageBox.Show(this, message, QuavanoBrand.WindowTitle);
        PermitApplicationShutdown();
        Application.Current.Shutdown();
    }

    void SaveEdge()
    {
        // The edge preferences are normalized before they are saved and the theme is applied. The
        // stored values and the live strip therefore always agree.
        prefs.Edge = EdgeInformation.Normalize(prefs.Edge);
        SavePreferences();
        ApplyTheme();
    }

    void EdgeSettings(StackPanel panel)
    {
        panel.Children.Add(Heading("边缘信息条"));
        panel.Children.Add(Note("将下方字段拖入预览条的左侧或右侧；在预览条内拖动可调整顺序。"));
        var preview = new EdgeInformationStripView { Preview = true, Preferences = prefs.Edge, Night = prefs.Night, Height = EdgeStripMetrics.Thickness(prefs.Edge, false), AllowDrop = true, Margin = new Thickness(0, 6, 0, 6) };
        // The preview takes the live strip's snapshot, so it shows current values.
        preview.Snapshot = strip.Snapshot;
        // Every drag movement updates the highlighted slot. Outside any slot, the drop effect is
        // None and the drop is refused.
        preview.DragOver += (_, e) => { preview.Highlight = preview.DropSlot(e.GetPosition(preview)); e.Effects = preview.Highlight is null ? DragDropEffects.None : DragDropEffects.Move; e.Handled = true; };
        preview.DragLeave += (_, _) => preview.Highlight = null;
        preview.Drop += (_, e) =>
        {
            var slot = preview.DropSlot(e.GetPosition(preview));
            preview.Highlight = null;
            if (slot is null || e.Data.GetData(typeof(string)) is not string field) return;
            // The page is saved and rebuilt only when Move reports a change.
            if (EdgeInformation.Move(prefs.Edge, field, slot.Right, slot.Position)) { SaveEdge(); ShowNative("设置"); }
        };
        preview.MouseMove += (_, e) =>
        {
            // Dragging with the left button held over a field in the preview carries that field's
            // key. The drop handler above then reorders it, and the remove target below deletes
            // it.
            if (e.LeftButton == MouseButtonState.Pressed && preview.FieldAt(e.GetPosition(preview)) is { } field)
                DragDrop.DoDragDrop(preview, field, DragDropEffects.Move);
        };
        panel.Children.Add(preview);
        var fields = new WrapPanel();
        foreach (var (key, label) in EdgeInformation.Fields)
        {
            var chip = new Border { Child = new TextBlock { Text = label }, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 6), BorderThickness = new Thickness(1), BorderBrush = TabletUi.Brush("#8BA6AD"), CornerRadius = new CornerRadius(10), Cursor = Cursors.Hand };
            // Each chip drags its field key as a string, the same format that both drop handlers
            // read.
            chip.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) DragDrop.DoDragDrop(chip, key, DragDropEffects.Move); };
            fields.Children.Add(chip);
        }
        panel.Children.Add(fields);
        // The transparent background makes the whole border hit-testable for drops, and not just
        // its text.
        var remove = new Border { Child = new TextBlock { Text = "拖到这里移除字段" }, Padding = new Thickness(8), AllowDrop = true, Background = Brushes.Transparent, BorderThickness = new Thickness(1), BorderBrush = TabletUi.Brush("#AB5260") };
        remove.Drop += (_, e) =>
        {
            if (e.Data.GetData(typeof(string)) is not string field) return;
            // The field is removed from both sides, since only one side holds it. Removing from
            // the other side has no effect.
            prefs.Edge.Left.Remove(field); prefs.Edge.Right.Remove(field);
            SaveEdge(); ShowNative("设置");
        };
        panel.Children.Add(remove);
        CheckBoxes(panel, SaveEdge,
            ("启用信息条", () => prefs.Edge.Enabled, v => prefs.Edge.Enabled = v),
            ("信息条显示航路进度", () => prefs.Edge.ShowFlightProgress, v => prefs.Edge.ShowFlightProgress = v),
            ("状态栏显示航路进度", () => prefs.Edge.ShowStatusProgress != false, v => prefs.Edge.ShowStatusProgress = v),
            ("显示飞行阶段", () => prefs.Edge.ShowFlightPhase, v => prefs.Edge.ShowFlightPhase = v));
        foreach (var (label, get, set) in new (string, Func<int>, Action<int>)[]
        {
            ("缩放 %", () => prefs.Edge.ScalePercent, v => prefs.Edge.ScalePercent = v),
            ("字号 %", () => prefs.Edge.FontPercent, v => prefs.Edge.FontPercent = v),
            ("密度 %", () => prefs.Edge.DensityPercent, v => prefs.Edge.DensityPercent = v),
        })
        {
            // The scale, font and density values range from 80 to 150 and snap to steps of 5.
            var slider = new Slider { Minimum = 80, Maximum = 150, Value = get(), Width = 240, IsSnapToTickEnabled = true, TickFrequency = 5 };
            // The value is saved when the mouse is released, not on every step of a drag. The page
            // is not rebuilt.
            slider.PreviewMouseUp += (_, _) => { set((int)slider.Value); SaveEdge(); };
            panel.Children.Add(Labelled(label, slider));
        }
        var phase = new ComboBox { Width = 160, ItemsSource = FlightPhaseTracker.Choices, DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = prefs.Edge.ManualPhase };
        // Clearing the selection stores "auto".
        phase.SelectionChanged += (_, _) => { prefs.Edge.ManualPhase = phase.SelectedValue as string ?? "auto"; SaveEdge(); };
        panel.Children.Add(Labelled("飞行阶段", phase));
        panel.Children.Add(Note("当前位置显示的层级"));
        var levels = new WrapPanel();
        foreach (var (key, label) in FlightLocation.Levels)
        {
            var box = new CheckBox { Content = label, IsChecked = prefs.Edge.LocationLevels.Contains(key), Margin = new Thickness(0, 0, 12, 4) };
            // Checking adds the level key and unchecking removes it. The edge settings are saved
            // after every click.
            box.Click += (_, _) => { if (box.IsChecked == true) prefs.Edge.LocationLevels.Add(key); else prefs.Edge.LocationLevels.Remove(key); SaveEdge(); };
            levels.Children.Add(box);
        }
        panel.Children.Add(levels);
    }

    void CompanionSettings(StackPanel panel)
    {
        panel.Children.Add(Heading("飞行提醒"));
        var companion = prefs.Companion;
        CheckBoxes(panel, SaveCompanion,
            ("启用提醒", () => companion.AlertsEnabled, v => companion.AlertsEnabled = v),
            ("空速范围", () => companion.SpeedEnabled, v => companion.SpeedEnabled = v),
            ("姿态限制", () => companion.AttitudeEnabled, v => companion.AttitudeEnabled = v),
            ("偏离航路", () => companion.RouteEnabled, v => companion.RouteEnabled = v),
            ("允许应用暂停模拟器", () => companion.PauseEnabled, v => companion.PauseEnabled = v));
        var numbers = new (string, Func<double>, Action<double>)[]
        {
            ("最小空速 kt", () => companion.MinimumIas, v => companion.MinimumIas = v),
            ("最大空速 kt", () => companion.MaximumIas, v => companion.MaximumIas = v),
            ("最大坡度 °", () => companion.MaximumBank, v => companion.MaximumBank = v),
            ("最大俯仰 °", () => companion.MaximumPitch, v => companion.MaximumPitch = v),
            ("航路偏离 nm", () => companion.MaximumRouteDeviationNm, v => companion.MaximumRouteDeviationNm = v),
        };
        foreach (var (label, get, set) in numbers)
        {
            // Values are shown and parsed with the invariant culture, so the decimal separator is
            // always a period.
            var box = new TextBox { Text = get().ToString(System.Globalization.CultureInfo.InvariantCulture), Width = 100 };
            box.LostFocus += (_, _) =>
            {
                // Unparsable text leaves the setting unchanged. For example, "12,5" fails to parse
                // and "12.5" sets 12.5. Either way the section is then normalized and saved.
                if (double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)) set(value);
                SaveCompanion();
                box.Text = get().ToString(System.Globalization.CultureInfo.InvariantCulture);
            };
            panel.Children.Add(Labelled(label, box));
        }
    }

    void ChecklistSettings(StackPanel panel)
    {
        var checklist = prefs.Checklist;
        panel.Children.Add(Heading("检查单"));
        // An empty PackageFolder stands for automatic lookup, which the second button restores by
        // clearing it.
        panel.Children.Add(Note("机模包文件夹：" + (checklist.PackageFolder.Length > 0 ? checklist.PackageFolder : "自动查找")));
        panel.Children.Add(Row(Run("选择文件夹", () =>
        {
            var dialog = new OpenFolderDialog { Title = "选择机模包文件夹" };
            if (dialog.ShowDialog(this) == true) { checklist.PackageFolder = dialog.FolderName; SaveChecklist(); }
            return Task.CompletedTask;
        }), Run("自动查找", () => { checklist.PackageFolder = ""; SaveChecklist(); return Task.CompletedTask; })));
        CheckBoxes(panel, SaveChecklist,
            ("按模拟器信号自动勾选", () => checklist.Automatic, v => checklist.Automatic = v),
            ("预览机型检查单", () => checklist.PreviewA32nx, v => checklist.PreviewA32nx = v));
        // Each preview entry is shown by its value's Name and stored by its key. A cleared
        // selection stores "".
        var model = new ComboBox { Width = 220, ItemsSource = ChecklistSources.Previews, DisplayMemberPath = "Value.Name", SelectedValuePath = "Key", SelectedValue = checklist.PreviewSource };
        model.SelectionChanged += (_, _) => { checklist.PreviewSource = model.SelectedValue as string ?? ""; SaveChecklist(); };
        panel.Children.Add(Labelled("预览机型", model));
    }

    void SaveChecklist()
    {
        SavePreferences();
        ShowNative("设置");
    }

    void SaveCompanion()
    {
        // Normalizes before saving, then rebuilds the page so that every box shows the normalized
        // values.
        prefs.Companion = CompanionPreferences.Normalize(prefs.Companion);
        SavePreferences();
        ShowNative("设置");
    }

    // ---- 应用商店 ----

    async Task Store(StackPanel panel, ScrollViewer scroll)
    {
        var session = App.Session!;
        // The previous lens context is released before the new one takes its place.
        store?.Release();
        store = new StoreLensContext { Root = scroll };
        // The sizes are clamped to at least 1 because the window can report zero before layout.
        // The new generation number is passed with the render.
        store.Configure(StoreScene.Render(null, new Size(Math.Max(1, ActualWidth), Math.Max(1, ActualHeight)), ++sceneGeneration),
            "liquid", prefs.Night, prefs.ReducedMotion, native: false);
        // The scene's sharp image fills the scroll background, and any scrolling invalidates the
        // lens.
        scroll.Background = new ImageBrush(store.Scene!.Sharp) { Stretch = Stretch.UniformToFill };
        scroll.ScrollChanged += (_, _) => store?.Invalidate();
        var status = Note("正在读取应用商店…");
        store.TrackLabel(status, secondary: true);
        panel.Children.Add(status);

        panel.Children.Add(Heading("已安装"));
        foreach (var app in catalog.Apps.Where(app => catalog.Installed(app.Name)))
        {
            var card = StoreCard($"{app.Name} · {app.Version}", app.Essential ? "系统应用" : app.Category);
            // Essential apps are labelled as system apps and get no remove button.
            if (!app.Essential)
                card.Children.Add(StoreButton("移除", () => { catalog.SetInstalled(app.Name, false); ShowNative("应用商店"); return Task.CompletedTask; }));
            panel.Children.Add(card);
        }
        // A removed app is listed for reinstall only if the catalog still knows the name and the
        // app has no preview SKU.
        foreach (var name in catalog.Removed.Where(name => catalog.Find(name) is not null && PreviewAppProducts.Sku(name) is null))
        {
            var card = StoreCard(name, "已移除");
            card.Children.Add(StoreButton("重新安装", () => { catalog.SetInstalled(name, true); ShowNative("应用商店"); return Task.CompletedTask; }));
            panel.Children.Add(card);
        }

        panel.Children.Add(Heading("应用商店"));
        StorePackage[] packages;
        // When the catalog fetch fails with one of these exceptions, the reason is shown in the
        // status line. The page then ends without store packages and without calling Flush.
        try { packages = await AppPackageManager.Catalog(); }
        catch (Exception ex) when (ex is PlatformException or HttpRequestException or InvalidDataException or InvalidOperationException or TaskCanceledException
            or System.Text.Json.JsonException or KeyNotFoundException)
        {
            status.Text = "应用商店暂不可用：" + ex.Message;
            return;
        }
        status.Text = session.NetworkStatus;
        foreach (var package in packages)
        {
            var card = StoreCard($"{package.Name} · {package.Version}", package.Sku);
            if (!package.DownloadAvailable) card.Children.Add(new TextBlock { Text = "暂无下载", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            else
                card.Children.Add(StoreButton(catalog.Installed(package.Name) ? "更新" : "安装", async () =>
                {
                    // The package is staged first and committed second. Download progress messages
                    // replace the status text.
                    var staged = await AppPackageManager.Prepare(package.Id, package.Version, new Progress<string>(message => status.Text = message));
                    await AppPackageManager.Commit(staged);
                    // An open view still shows the old page; the next open loads the new one.
                    CloseModule(package.Id);
                    // The catalog is reloaded before the app is marked as installed, so the
                    // reloaded catalog contains the new package.
                    catalog.Reload();
                    catalog.SetInstalled(package.Name, true);
                    status.Text = $"{package.Name} 已安装。";
                    ShowNative("应用商店");
                }));
            panel.Children.Add(card);
        }
        // Flush runs only after every card and button has been tracked.
        store.Flush();
    }

    StackPanel StoreCard(string title, string detail)
    {
        var text = new TextBlock { Text = title + "\n" + detail, Width = 360, VerticalAlignment = VerticalAlignment.Center };
        // Must be called only after Store has set store, because the label is tracked by that
        // context.
        store!.TrackLabel(text);
        return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) , Children = { text } };
    }

    StoreLensButton StoreButton(string text, Func<Task> action)
    {
        // Like StoreCard, this relies on store being set, and it tracks the button before wrapping
        // it in Guard.
        var button = new StoreLensButton(store!) { Content = text, Padding = new Thickness(14, 6, 14, 6), Optical = true, PreferWhite = true, Margin = new Thickness(8, 0, 0, 0) };
        store!.TrackControl(button);
        return Guard(button, action);
    }

    // ---- 全部应用 ----

    void AllApps(StackPanel panel)
    {
        var order = new ComboBox { Width = 160, ItemsSource = new[] { "最近使用", "按类型" }, SelectedItem = appOrder, HorizontalAlignment = HorizontalAlignment.Left };
        // Changing the order stores it and rebuilds the page.
        order.SelectionChanged += (_, _) => { appOrder = (string)order.SelectedItem; ShowNative("全部应用"); };
        panel.Children.Add(order);
        var apps = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The names are sorted by the chosen order, using the recently used list from prefs.
        foreach (var name in catalog.Sorted(appOrder, prefs.Recent)) apps.Children.Add(Tile(LauncherLayout.App(name)));
        panel.Children.Add(apps);
    }

    // ---- 诊断中心 ----

    void DiagnosticsPage(StackPanel panel)
    {
        var log = App.Log;
        panel.Children.Add(Labelled("详细诊断记录", Switch(() => log.DetailedEnabled, () => log.SetDetailed(!log.DetailedEnabled), own: false)));
        // The line falls back to "—" for the report code when it is missing or empty, and to 0 for
        // the counts when there is no report service.
        panel.Children.Add(Note($"最近一次自动错误报告编号：{(App.AutoReports?.LastCode is { Length: > 0 } code ? code : "—")}"
            + $"；待上传 {App.AutoReports?.PendingCount ?? 0} 条，已丢弃 {App.AutoReports?.DroppedCount ?? 0} 条"));
        panel.Children.Add(Note((log.Recovered ? "上次运行未正常退出。" : "上次运行正常退出。")
            + $"日志已丢弃 {log.DroppedCount} 条" + (log.LastWriteError is { } error ? "；最近写入错误：" + error : "；写入正常")));
        // Rendering statistics appear only after the store page has been opened in this run.
        if (store is not null) panel.Children.Add(Note("商店渲染统计：" + System.Text.Json.JsonSerializer.Serialize(store.Diagnostics)));
        panel.Children.Add(Run("导出诊断包", () =>
        {
            var dialog = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = "FlightDeck-diagnostics.zip" };
            if (dialog.ShowDialog(this) == true) MessageBox.Show(this, "已导出：" + log.Export(dialog.FileName), QuavanoBrand.WindowTitle);
            return Task.CompletedTask;
        }));

        panel.Children.Add(Heading("问题反馈"));
        var description = new TextBox { AcceptsReturn = true, Height = 100, TextWrapping = TextWrapping.Wrap };
        var includeLogs = new CheckBox { Content = "附带应用日志（已脱敏）", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
        var reviewed = new CheckBox { Content = "我已检查截图，并遮挡不宜分享的内容", Margin = new Thickness(0, 4, 0, 0) };
        // The attachment list belongs to this page build, so any rebuild of the page starts with
        // no attachments.
        var attachments = new List<SupportAttachment>();
        var attached = Note("未添加附件");
        panel.Children.Add(description);
        panel.Children.Add(includeLogs);
        panel.Children.Add(reviewed);
        panel.Children.Add(attached);
        panel.Children.Add(Run("添加附件", () =>
        {
            var dialog = new OpenFileDialog { Multiselect = true, Filter = "截图与日志 (*.png;*.jpg;*.jpeg;*.txt;*.log;*.jsonl)|*.png;*.jpg;*.jpeg;*.txt;*.log;*.jsonl" };
            if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
            foreach (var file in dialog.FileNames)
            {
                // The type is chosen by extension: .png, .jpg and .jpeg are screenshots, and every
                // other allowed type is a log.
                var kind = Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" ? SupportAttachmentKind.Screenshot : SupportAttachmentKind.Log;
                var attachment = new SupportAttachment(file, kind);
                // Each file is validated before the count check. A failure throws into the
                // button's guard, and files already added in this pick are kept.
                SupportReport.ValidateAttachment(attachment);
                if (attachments.Count >= SupportReport.MaximumAttachments) throw new InvalidOperationException("最多添加 6 个附件。");
                attachments.Add(attachment);
            }
            // The label lists every attachment collected so far, not just the files from this
            // pick.
            attached.Text = string.Join("\n", attachments.Select(a => Path.GetFileName(a.Path)));
            return Task.CompletedTask;
        }));
        panel.Children.Add(Run("保存反馈包", () =>
        {
            var dialog = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = "FlightDeck-feedback.zip" };
            if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
            // The request is built from the controls at the moment the button is pressed. It
            // includes the logs flag and the screenshot confirmation.
            var result = SupportReport.Create(dialog.FileName, new SupportReportRequest(description.Text, includeLogs.IsChecked == true, attachments, reviewed.IsChecked == true), log);
            MessageBox.Show(this, $"反馈包已保存：{result.Path}（附件 {result.AttachmentCount} 个）", QuavanoBrand.WindowTitle);
            return Task.CompletedTask;
        }));
        panel.Children.Add(Run("上传反馈", async () =>
        {
            // Upload builds the same request as saving, but sends the text and files through the
            // session's online call instead of writing a package.
            var (text, files) = SupportReport.Feedback(new SupportReportRequest(description.Text, includeLogs.IsChecked == true, attachments, reviewed.IsChecked == true), log);
            await App.Session!.OnlineCall((api, token) => api.UploadFeedback(text, files, token));
            MessageBox.Show(this, "反馈已上传。", QuavanoBrand.WindowTitle);
        }));

        panel.Children.Add(Heading("最近记录"));
        // The most recent log entries are listed at the end of the page, with times in local time.
        foreach (var entry in log.Recent())
            panel.Children.Add(Note($"{entry.Time.ToLocalTime():HH:mm:ss} {entry.Level} {entry.Area} · {entry.Message}"));
    }
}
