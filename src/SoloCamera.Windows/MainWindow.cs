/*
 * Runs a WPF receiver window that takes up to four phone camera feeds, shows them as live previews
 * and routes them into OBS. Each of the four PhoneConnection slots is paired by QR code or by a
 * manual code, either over the network or through a USB port forward. A 33 ms dispatcher timer
 * polls each connection's latest JPEG frame, decodes it into that slot's preview image and
 * rewrites the status texts. LocalFeedServer serves the same connections at a URL, and its Mode
 * picks the 2 × 2 grid (-1) or one camera (0–3). An ObsBridge, connected by hand or rebuilt from
 * OBS's own WebSocket config, sets up scenes and starts or stops the virtual camera. Closing stops
 * that camera if this window started it, then disposes the bridge, server and connections and
 * removes the USB forwards.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SoloCamera.Windows;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Summary line of slot, picture and output state, rewritten by Refresh on each timer tick.
    /// </summary>
    private readonly TextBlock pipeline = new() { Foreground = new SolidColorBrush(Color.FromRgb(189, 244, 255)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), FontSize = 14 };
    /// <summary>
    /// Read by ConnectPhone at connect time, so ticking it only affects phones connected
    /// afterwards.
    /// </summary>
    private readonly CheckBox usb = new() { Content = "Use USB feed after QR pairing (USB debugging required)", Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Local ports opened by UsbForward.Open in ConnectPhone; each is removed when the window
    /// closes.
    /// </summary>
    private readonly List<int> usbPorts = [];
    /// <summary>
    /// Four connection slots, indexed 0–3; the feed server is built over this same array, so the UI
    /// and the server see the same connections.
    /// </summary>
    private readonly PhoneConnection[] cameras = Enumerable.Range(0, 4).Select(_ => new PhoneConnection()).ToArray();
    private readonly LocalFeedServer server;
    /// <summary>
    /// previews, statuses and sequences are parallel arrays indexed by slot, filled in by the
    /// constructor's card loop.
    /// </summary>
    private readonly Image[] previews = new Image[4];
    private readonly TextBlock[] statuses = new TextBlock[4];
    /// <summary>
    /// Sequence number of the last frame decoded per slot, so Refresh skips frames it has already
    /// shown.
    /// </summary>
    private readonly long[] sequences = new long[4];
    /// <summary>
    /// 33 ms gives roughly 30 refreshes per second.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private ObsBridge? obs;
    /// <summary>
    /// True only while this window has started the virtual camera; it decides whether closing must
    /// stop it first.
    /// </summary>
    private bool startedWebcam;
    private readonly TextBlock message = new() { Text = "Connect a phone, then set up OBS Virtual Camera.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    private readonly PasswordBox obsPassword = new() { Width = 200 };
    private readonly TextBox obsPort = new() { Text = "4455", Width = 65 };

    /// <summary>
    /// restoreObs runs RestoreObs once the window has loaded; pairOnOpen then opens the QR pairing
    /// dialog for the first slot.
    /// </summary>
    public MainWindow(bool pairOnOpen = false, bool restoreObs = false)
    {
        Title = "Solo Receiver · Live Monitor"; Width = 1100; Height = 850; MinWidth = 850; MinHeight = 650;
        Background = new SolidColorBrush(Color.FromRgb(17, 19, 22)); Foreground = Brushes.White;
        // Built before the dashboard because the button handlers below read server.Mode and
        // server.Url.
        server = new LocalFeedServer(cameras);
        // CreateDashboard also sets the window Content; root is the left monitor column, routing
        // the right column, launcher the sidebar.
        var (root, routing, launcher) = CreateDashboard();
        root.Children.Add(new TextBlock { Text = "Solo Receiver  /  Live Monitor", FontSize = 28, FontWeight = FontWeights.Bold });
        root.Children.Add(new TextBlock { Text = "Camera: open Webcam on your phone. Screen demo: enable Live screen demo in Screen recording, start, then Pair Windows. Scan this receiver’s Pair by QR code. Use the same Wi-Fi or hotspot. Grid audio comes from slot 1.", Margin = new Thickness(0, 8, 0, 16), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new Border { Child = pipeline, CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Color.FromRgb(38, 41, 46)) });
        routing.Children.Add(usb);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(grid);
        // Sidebar buttons either scroll a section into view or open a feed desk window.
        AddButton(launcher, "4-Camera Live Monitor", () => grid.BringIntoView());
        AddButton(launcher, "Single Feed Inspect", () => ShowFeedDesk(false));
        AddButton(launcher, "OBS & Virtual Cam", () => routing.BringIntoView());
        AddButton(launcher, "Phone Pairing & USB", () => usb.BringIntoView());
        AddButton(launcher, "Event Switcher", () => ShowFeedDesk(true));

        for (var index = 0; index < 4; index++)
        {
            // A per-iteration copy: the handlers run after the loop ends, when index is 4, so
            // capturing index directly would point past the arrays.
            var slot = index;
            var card = new StackPanel { Margin = new Thickness(10) };
            var border = new Border { Child = card, Background = new SolidColorBrush(Color.FromRgb(26, 28, 31)), CornerRadius = new CornerRadius(12), Margin = new Thickness(5) };
            // Column is index % 2 and row index / 2, so slot 0 is top left, 1 top right, 2 bottom
            // left and 3 bottom right.
            Grid.SetColumn(border, index % 2); Grid.SetRow(border, index / 2);
            grid.Children.Add(border);
            card.Children.Add(new TextBlock { Text = $"CAMERA {index + 1}", FontWeight = FontWeights.Bold });
            previews[index] = new Image { Height = 140, Stretch = Stretch.Uniform }; card.Children.Add(previews[index]);
            statuses[index] = new TextBlock { Text = "Not connected", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) }; card.Children.Add(statuses[index]);
            var advanced = new StackPanel();
            card.Children.Add(new Expander { Header = "Manual pairing", Foreground = Brushes.Silver, Content = advanced });
            var ip = new TextBox { ToolTip = "Phone IP address or complete solocamera pairing code", Margin = new Thickness(0, 3, 0, 3) };
            advanced.Children.Add(new TextBlock { Text = "Phone address / pairing code", FontSize = 12 }); advanced.Children.Add(ip);
            var key = new PasswordBox { ToolTip = "32-character key from Manual details" };
            advanced.Children.Add(new TextBlock { Text = "Pairing key", FontSize = 12 }); advanced.Children.Add(key);
            var buttons = new WrapPanel(); card.Children.Add(buttons);
            AddButton(buttons, "Pair by QR", () =>
            {
                // A slot holds one phone at a time; pairing is refused until the running
                // connection is disconnected.
                if (cameras[slot].Running)
                {
                    message.Text = "Disconnect this camera before pairing another phone.";
                    return;
                }
                // ShowDialog blocks until the pairing window closes; its callback connects this
                // slot, clears the key box and writes the paired host into the address box.
                new PairingWindow((host, secret) => { ConnectPhone(slot, host, secret); key.Clear(); ip.Text = host; }, slot + 1) { Owner = this }.ShowDialog();
            });
            AddButton(advanced, "Connect manually", () =>
            {
                try
                {
                    var host = ip.Text.Trim(); var secret = key.Password.Trim();
                    if (host.StartsWith("solocamera:1:"))
                    {
                        var parts = host.Split(':'); if (parts.Length != 4) throw new ArgumentException("Invalid pairing code");
                        host = parts[2]; secret = parts[3];
                    }
                    // ConnectPhone reports its own errors, so this catch mainly shows the invalid
                    // pairing code message.
                    ConnectPhone(slot, host, secret); key.Clear();
                }
                catch (Exception exception) { message.Text = exception.Message; }
            });
            AddButton(buttons, "Disconnect", () => cameras[slot].Disconnect());
        }
        var preview = new WrapPanel();
        root.Children.Add(preview);
        // Mode -1 selects the four-camera grid; 0–3 select one camera for the served feed.
        AddButton(preview, "▦ Four-camera grid", () => server.Mode = -1);
        for (var index = 0; index < 4; index++)
        {
            var input = index;
            // Copied per iteration for the same closure reason as slot above.
            AddButton(preview, $"Camera {index + 1}", () => server.Mode = input);
        }
        routing.Children.Add(new TextBlock { Text = "OBS integration", FontSize = 20, Margin = new Thickness(0, 12, 0, 4) });
        routing.Children.Add(new TextBlock { Text = "In OBS: Tools → WebSocket Server Settings → Enable WebSocket server. Enter its port and password below.", TextWrapping = TextWrapping.Wrap });
        var obsRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) }; routing.Children.Add(obsRow);
        obsRow.Children.Add(new TextBlock { Text = "Port ", VerticalAlignment = VerticalAlignment.Center }); obsRow.Children.Add(obsPort);
        obsRow.Children.Add(new TextBlock { Text = "  Password ", VerticalAlignment = VerticalAlignment.Center }); obsRow.Children.Add(obsPassword);
        AddAsyncButton(obsRow, "Connect OBS", async () =>
        {
            // The new bridge replaces an earlier one only once it has connected, so only one OBS
            // connection is held and a failed connect leaves the working one in place.
            var port = int.Parse(obsPort.Text);
            var bridge = new ObsBridge();
            try { await bridge.Connect(port, obsPassword.Password, 0); }
            catch { bridge.Dispose(); throw; }
            obs?.Dispose(); obs = bridge;
            obsPassword.Clear();
            message.Text = "OBS connected. Set up scenes, then start the webcam.";
        });
        var obsActions = new WrapPanel(); routing.Children.Add(obsActions);
        AddAsyncButton(obsActions, "Reconnect existing OBS feeds", RestoreObs);
        AddAsyncButton(obsActions, "Set up webcam scenes", async () =>
        {
            // The scenes are built around the local feed server's URL.
            await RequireObs().Setup(server.Url);
            message.Text = "Webcam scenes ready. Select Camera 1–4 or the grid above.";
        });
        AddAsyncButton(obsActions, "Start OBS Virtual Camera", async () => {
            await RequireObs().StartWebcam();
            startedWebcam = true; message.Text = "Webcam on. In OBS, Zoom or your browser, choose OBS Virtual Camera. Virtual Camera sends video only. Screen-demo sound stays in the OBS mixer; Zoom needs a separate audio input.";
        });
        // startedWebcam is cleared only after OBS accepts the stop, so a failed stop still counts
        // as running on close.
        AddAsyncButton(obsActions, "Stop OBS Virtual Camera", async () => { await RequireObs().Request("StopVirtualCam", null); startedWebcam = false; message.Text = "Webcam stopped."; });
        // Copies the same URL the OBS scenes use, for adding a Browser source by hand.
        AddButton(obsActions, "Copy clean feed URL", () => { Clipboard.SetText(server.Url); message.Text = "Copied. Add an OBS Browser source, enable Control audio via OBS, and set dimensions to your OBS canvas."; });
        routing.Children.Add(message);
        routing.Children.Add(new TextBlock { Text = "USB / HDMI cameras can be added as Video Capture Device sources in OBS. Each phone currently supports one monitor connection. Keep this receiver open while using its webcam feed.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Silver, Margin = new Thickness(8) });

        // OBS restore is awaited first, so any pairing dialog opens after the reconnection message
        // is set.
        Loaded += async (_, _) =>
        {
            if (restoreObs) await RestoreObs();
            if (pairOnOpen) new PairingWindow((host, secret) => ConnectPhone(0, host, secret), 1) { Owner = this }.ShowDialog();
        };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        Closing += async (_, closing) =>
        {
            timer.Stop();
            // The virtual camera is stopped only if this window started it. The close waits for
            // that: it is cancelled and made again once the stop is done. Errors are swallowed
            // so the remaining cleanup still runs.
            if (startedWebcam && obs is not null)
            {
                closing.Cancel = true; startedWebcam = false;
                try { await obs.Request("StopVirtualCam", null); } catch { }
                Close(); return;
            }
            // The second Close reaches this point because startedWebcam was cleared before the
            // await; USB forwards are removed after the connections using them are disposed.
            obs?.Dispose(); server.Dispose();
            foreach (var camera in cameras) camera.Dispose();
            foreach (var local in usbPorts) UsbForward.Remove(local);
        };
    }

    /// <summary>
    /// Builds a DockPanel with a top bar, a left sidebar and a content grid split 3:2 into a
    /// monitor column and a routing column, and returns the panels that the constructor fills. Each
    /// column sits in its own ScrollViewer so they scroll independently.
    /// </summary>
    private (StackPanel Root, StackPanel Routing, StackPanel Launcher) CreateDashboard()
    {
        var container = new DockPanel();
        var topBar = new TextBlock {
            Text = "SOLO RECEIVER   /   WINDOWS LIVE MONITOR",
            FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, Padding = new Thickness(18, 12, 18, 12)
        };
        DockPanel.SetDock(topBar, Dock.Top);
        container.Children.Add(topBar);
        var sidebar = new StackPanel { Width = 142, Margin = new Thickness(10) };
        sidebar.Children.Add(new TextBlock {
            Text = "MONITORING CONSOLE", FontSize = 10,
            Foreground = Brushes.Silver, Margin = new Thickness(3, 8, 3, 12)
        });
        DockPanel.SetDock(sidebar, Dock.Left);
        container.Children.Add(sidebar);

        var content = new Grid { Margin = new Thickness(4, 8, 14, 14) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

        var monitor = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        var routing = new StackPanel { Margin = new Thickness(12) };
        routing.Background = DashboardBrush(26, 28, 31);
        routing.Children.Add(new TextBlock {
            Text = "Output & Connectors", FontSize = 19, FontWeight = FontWeights.Bold,
            Foreground = DashboardBrush(189, 244, 255), Margin = new Thickness(0, 8, 0, 6)
        });
        foreach (var (host, column) in new[] { (monitor, 0), (routing, 1) })
        {
            var scroll = new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(scroll, column);
            content.Children.Add(scroll);
        }
        // Added last because a DockPanel fills its remaining space with the last child, so the
        // content grid takes everything beside the bar and sidebar.
        container.Children.Add(content);
        Content = container;
        return (monitor, routing, sidebar);
    }

    /// <summary>
    /// Opens a modeless window that shows frames copied from the main previews, so nothing is
    /// decoded twice. In inspect mode it shows one staged camera; in switching mode it adds a
    /// PROGRAM pane plus Take live and Program grid buttons that change the served feed.
    /// </summary>
    private void ShowFeedDesk(bool switching)
    {
        // Staging starts on the camera currently on air, or on camera 1 when the grid is on air:
        // Mode 2 stages 2, Mode -1 stages 0.
        var staged = server.Mode is >= 0 and < 4 ? server.Mode : 0;
        var window = new Window {
            Owner = this,
            Title = switching ? "Event Production Switcher" : "Single Feed Inspect",
            Width = 960, Height = 650, MinWidth = 620, MinHeight = 430,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = DashboardBrush(17, 19, 22), Foreground = Brushes.White
        };
        var root = new DockPanel { Margin = new Thickness(18) };
        window.Content = root;
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock { Text = window.Title, FontSize = 26, FontWeight = FontWeights.Bold });
        heading.Children.Add(new TextBlock {
            Text = switching
                ? "Stage a camera, then switch the receiver’s clean feed. OBS owns broadcast start and stop."
                : "Inspect any receiver slot without changing the selected output.",
            TextWrapping = TextWrapping.Wrap, Foreground = DashboardBrush(189, 244, 255),
            Margin = new Thickness(0, 6, 0, 14)
        });
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var panes = new Grid();
        panes.ColumnDefinitions.Add(new ColumnDefinition());
        // The second column exists only in switching mode, for the PROGRAM pane.
        if (switching) panes.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(panes);
        // Adds a titled pane to the given grid column and hands back its label and image so the
        // timer can update them.
        Border MakePane(string title, int column, out TextBlock state, out Image picture)
        {
            var panel = new DockPanel { Margin = new Thickness(10) };
            state = new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = DashboardBrush(189, 244, 255), Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(state, Dock.Top); panel.Children.Add(state);
            picture = new Image { Stretch = Stretch.Uniform }; panel.Children.Add(picture);
            var border = new Border { Child = panel, Background = DashboardBrush(26, 28, 31), CornerRadius = new CornerRadius(12), Margin = new Thickness(4) };
            Grid.SetColumn(border, column); panes.Children.Add(border);
            return border;
        }
        var preview = MakePane("PREVIEW", 0, out var previewLabel, out var previewPicture);
        Image? program = null; TextBlock? programLabel = null;
        if (switching) MakePane("PROGRAM", 1, out programLabel, out program);
        for (var index = 0; index < cameras.Length; index++)
        {
            var input = index;
            // staged is captured by these closures and the timer, so a click takes effect on the
            // next 80 ms tick.
            AddButton(actions, $"Camera {input + 1}", () => staged = input);
        }
        if (switching)
        {
            var take = new Button { Content = "Take live", Background = DashboardBrush(255, 107, 0), Foreground = Brushes.Black, Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(4) };
            // A camera goes on air only if its main preview has a picture, meaning Refresh saw a
            // frame no older than two seconds; otherwise the click is ignored.
            take.Click += (_, _) => { if (previews[staged].Source is not null) server.Mode = staged; };
            actions.Children.Add(take);
            AddButton(actions, "Program grid", () => server.Mode = -1);
        }
        void ShowFrame(Image target, int source) {
            target.Source = previews[source].Source;
            // Copying the transform keeps the frame's rotation in the desk panes.
            target.LayoutTransform = previews[source].LayoutTransform;
        }
        var update = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        update.Tick += (_, _) => {
            ShowFrame(previewPicture, staged);
            previewLabel.Text = $"PREVIEW · CAMERA {staged + 1} · {cameras[staged].Status}";
            // In inspect mode there is no program pane, so the tick ends after the preview.
            if (program is null || programLabel is null) return;
            var mode = server.Mode;
            // The grid is composed by the feed server, not held here, so the program pane is
            // blanked and only labelled.
            if (mode < 0) { program.Source = null; programLabel.Text = "PROGRAM · 2 × 2 grid"; }
            else { ShowFrame(program, mode); programLabel.Text = $"PROGRAM · CAMERA {mode + 1} · {cameras[mode].Status}"; }
        };
        // The desk's timer lives only as long as its window.
        window.Closed += (_, _) => update.Stop();
        window.Show(); update.Start();
    }

    /// <summary>
    /// Frozen brushes are read-only, which lets WPF skip change tracking and share them across
    /// threads.
    /// </summary>
    private static SolidColorBrush DashboardBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Reads OBS's obs-websocket config from the user's AppData, connects with its port and
    /// password, and repoints existing browser sources at this receiver's feed server. The new
    /// bridge replaces the current one only after everything succeeds; any failure is shown in the
    /// message and the half-built bridge is disposed in finally.
    /// </summary>
    private async Task RestoreObs()
    {
        ObsBridge? bridge = null;
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "obs-studio", "plugin_config", "obs-websocket", "config.json");
            using var config = JsonDocument.Parse(await File.ReadAllTextAsync(path));
            // A disabled server is reported as an error before any connection is tried.
            if (!config.RootElement.GetProperty("server_enabled").GetBoolean()) throw new IOException("Enable the OBS WebSocket server first.");
            bridge = new ObsBridge();
            await bridge.Connect(config.RootElement.GetProperty("server_port").GetInt32(), config.RootElement.GetProperty("server_password").GetString() ?? "", 0);
            // Reconnecting is refused while either recording or streaming is active.
            foreach (var operation in new[] { "GetRecordStatus", "GetStreamStatus" })
                if ((await bridge.Request(operation, null)).GetProperty("outputActive").GetBoolean())
                    throw new IOException("Stop OBS recording/streaming before reconnecting feeds.");
            var updated = 0;
            var inputs = (await bridge.Request("GetInputList", null)).GetProperty("inputs");
            foreach (var input in inputs.EnumerateArray())
            {
                if (input.GetProperty("inputKind").GetString() != "browser_source") continue;
                var name = input.GetProperty("inputName").GetString();
                var settings = (await bridge.Request("GetInputSettings", new { inputName = name })).GetProperty("inputSettings");
                if (settings.TryGetProperty("url", out var urlElement) &&
                    Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var url) &&
                    url.Host == "127.0.0.1" && Regex.IsMatch(url.AbsolutePath, "^/[a-f0-9]{48}/feed$"))
                {
                    // overlay = true merges these values into the source's existing settings
                    // instead of replacing them all.
                    await bridge.Request("SetInputSettings", new { inputName = name, inputSettings = new { url = server.Url + url.Query, reroute_audio = true, fps = 30, fps_custom = true, shutdown = true }, overlay = true });
                    updated++;
                }
            }
            // Setting bridge to null keeps the finally block from disposing the bridge now held in
            // obs.
            obs?.Dispose(); obs = bridge; bridge = null;
            message.Text = updated > 0 ? $"Reconnected {updated} OBS feeds. Pair your phone to go live."
                : "OBS connected. Click Set up webcam scenes to add the camera feed.";
        }
        catch (Exception exception) { message.Text = "OBS reconnection: " + exception.Message; }
        finally { bridge?.Dispose(); }
    }

    /// <summary>
    /// Used by the OBS action buttons; the thrown message reaches the user through AddAsyncButton.
    /// </summary>
    private ObsBridge RequireObs() => obs ?? throw new InvalidOperationException("Connect OBS first.");

    /// <summary>
    /// Over USB the secret may be "key:port"; "abcd:5000" connects with key abcd through a forward
    /// to device port 5000, while plain "abcd" uses port 48731. The typed host is ignored there and
    /// the camera connects to the local end of the forward. Over the network the whole secret is
    /// used with port 48731. Errors go to the message line.
    /// </summary>
    private void ConnectPhone(int slot, string host, string secret)
    {
        try
        {
            if (usb.IsChecked == true)
            {
                var parts = secret.Split(':');
                var devicePort = parts.Length == 2 ? int.Parse(parts[1]) : 48731;
                var (localHost, localPort) = UsbForward.Open(devicePort);
                usbPorts.Add(localPort);
                cameras[slot].Connect(localHost, parts[0], localPort);
            }
            else cameras[slot].Connect(host, secret, 48731);
        }
        catch (Exception exception) { message.Text = exception.Message; }
    }

    /// <summary>
    /// Runs on each timer tick. A frame counts as live when its At time is at most two seconds
    /// behind DateTime.UtcNow; older frames blank the preview.
    /// </summary>
    private void Refresh()
    {
        var active = cameras.Count(camera => camera.Running);
        var live = cameras.Count(camera => camera.Latest is { } frame && (DateTime.UtcNow - frame.At).TotalSeconds <= 2);
        var text = $"PHONE SLOTS  {active} active   |   RECEIVER PICTURE  {live} live   |   APP OUTPUT  " +
            (startedWebcam ? "OBS Virtual Camera started" : obs is null ? "Connect OBS" : "OBS connected");
        // Assigned only when changed, so an unchanged summary does not trigger a new text layout.
        if (pipeline.Text != text) pipeline.Text = text;
        for (var i = 0; i < 4; i++)
        {
            statuses[i].Text = cameras[i].Status;
            var frame = cameras[i].Latest;
            if (frame is null || (DateTime.UtcNow - frame.At).TotalSeconds > 2) { previews[i].Source = null; continue; }
            // Unchanged sequence means the frame is already shown, so the JPEG is not decoded
            // again.
            if (sequences[i] == frame.Sequence) continue;
            sequences[i] = frame.Sequence;
            try
            {
                using var stream = new MemoryStream(frame.Jpeg);
                var image = new BitmapImage();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                // right after; decoding at 480 pixels wide bounds memory, and Freeze makes the
                // bitmap read-only.
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 480; image.StreamSource = stream; image.EndInit(); image.Freeze();
                previews[i].Source = image;
                // A layout transform, unlike a render transform, lets the card size itself to the
                // rotated picture.
                previews[i].LayoutTransform = new RotateTransform(frame.Rotation);
            }
            catch { statuses[i].Text = "Unable to decode camera frame"; }
        }
    }

    /// <summary>
    /// Wires a synchronous action to a new button and appends it to the panel.
    /// </summary>
    private static void AddButton(Panel parent, string label, Action action)
    {
        var button = new Button { Content = label, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(3) };
        button.Click += (_, _) => action();
        parent.Children.Add(button);
    }

    /// <summary>
    /// The button is disabled while the action runs so repeat clicks cannot start it twice; any
    /// exception is shown in the message line and the button is re-enabled in finally.
    /// </summary>
    private void AddAsyncButton(Panel parent, string label, Func<Task> action)
    {
        var button = new Button { Content = label, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(3) };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception exception) { message.Text = exception.Message; }
            finally { button.IsEnabled = true; }
        };
        parent.Children.Add(button);
    }
}
