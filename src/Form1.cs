/*
 * Runs as a hidden window that owns a tray icon and replaces the desktop wallpaper with an image
 * named by a web API. The constructor loads settings, builds the menu and icon, arms a 30-second
 * polling timer and starts a first update. OnTimerTick decides when an update is due.
 * UpdateWallpaperAsync downloads only when the image URL changed and then applies the file through
 * a Win32 call. The settings dialog edits the same AppSettings object, so changes take effect at
 * once.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrisaBex;

public partial class Form1 : Form
{
    /// <summary>
    /// When the environment variable is set, it replaces the built-in endpoint, and it is read
    /// again on every update.
    /// </summary>
    private static string WallpaperApiUrl => Environment.GetEnvironmentVariable("VALVINOR_API_URL") ?? "https://valvinor.example/api/random-wallpaper";

    private readonly NotifyIcon _trayIcon;
    private readonly HttpClient _httpClient = new();
    private readonly System.Windows.Forms.Timer _timer;
    private AppSettings _settings;
    private SettingsForm? _settingsForm;
    private DateTime _lastUpdateTime = DateTime.MinValue;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

    private const uint SPI_SETDESKWALLPAPER = 20;
    private const uint SPIF_UPDATEINIFILE = 1;
    private const uint SPIF_SENDWININICHANGE = 2;

    public Form1()
    {
        InitializeComponent();

        // Form nascosta, serve solo come contesto per il tray icon
        ShowInTaskbar = false;
        WindowState = FormWindowState.Minimized;
        Visible = false;

        // Carica impostazioni
        _settings = AppSettings.Load();

        // Context menu
        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("Aggiorna ora", null, async (_, _) => await UpdateWallpaperAsync());
        contextMenu.Items.Add("Impostazioni", null, OnOpenSettings);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Esci", null, (_, _) => Application.Exit());

        // Tray icon
        _trayIcon = new NotifyIcon
        {
            Icon = LoadEmbeddedIcon(),
            Text = "ValviNor Wallpaper",
            Visible = true,
            ContextMenuStrip = contextMenu
        };

        _trayIcon.DoubleClick += async (_, _) => await UpdateWallpaperAsync();

        // Timer del polling
        _timer = new System.Windows.Forms.Timer { Interval = 30_000 };
        _timer.Tick += OnTimerTick;
        // An interval of 0 leaves the timer stopped, so only the startup update and manual
        // requests run.
        if (_settings.IntervalMinutes > 0)
            _timer.Start();

        // Prima esecuzione
        _ = UpdateWallpaperAsync();
    }

    private void OnOpenSettings(object? sender, EventArgs e)
    {
        if (_settingsForm is not null && !_settingsForm.IsDisposed)
        {
            _settingsForm.Activate();
            return;
        }

        _settingsForm = new SettingsForm(_settings);
        if (_settingsForm.ShowDialog() == DialogResult.OK)
        {
            // The dialog already wrote into _settings, so only the timer state has to follow it;
            // any other close leaves the timer as it was.
            if (_settings.IntervalMinutes > 0)
                _timer.Start();
            else
                _timer.Stop();
        }
        _settingsForm = null;
    }

    private static Icon LoadEmbeddedIcon()
    {
        using var stream = typeof(Form1).Assembly
            .GetManifestResourceStream("BrisaBex.tray-icon.png")
            ?? throw new Exception("Icona tray non trovata nelle risorse embedded");
        using var bitmap = new Bitmap(stream);
        // GetHicon creates a separate icon handle, so the bitmap and the stream can be disposed on
        // return.
        return Icon.FromHandle(bitmap.GetHicon());
    }

    private async void OnTimerTick(object? sender, EventArgs e)
    {
        // Guards against a tick that arrives after the interval was set to 0.
        if (_settings.IntervalMinutes <= 0) return;
        // Time is measured from the last successful update, so failures are retried on later
        // ticks. With a 15-minute interval, a success at 10:00 and an error at 10:15, the next
        // attempt comes about 30 seconds later.
        if ((DateTime.Now - _lastUpdateTime).TotalMinutes >= _settings.IntervalMinutes)
            await UpdateWallpaperAsync();
    }

    private async Task UpdateWallpaperAsync()
    {
        try
        {
            _trayIcon.Text = "ValviNor Wallpaper - Aggiornamento...";

            // Chiama l'API per un nuovo wallpaper casuale
            var response = await _httpClient.GetStringAsync(WallpaperApiUrl);
            using var doc = JsonDocument.Parse(response);
            // The response must be a JSON object with a string "url"; if the property is missing,
            // GetProperty throws and the catch below reports it.
            string imageUrl = doc.RootElement.GetProperty("url").GetString()
                ?? throw new Exception("URL immagine non trovato nella risposta API");

            // Directory di cache per il wallpaper
            var cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrisaBex");
            var wallpaperPath = Path.Combine(cacheDir, "wallpaper.jpg");
            var cacheUrlPath = Path.Combine(cacheDir, "wallpaper_url.txt");

            Directory.CreateDirectory(cacheDir);

            // Evita di riscaricare se e' la stessa immagine
            string? cachedUrl = File.Exists(cacheUrlPath) ? await File.ReadAllTextAsync(cacheUrlPath) : null;

            // Downloads again when the API returns a different URL or the cached file is gone;
            // otherwise the existing file is reapplied.
            if (cachedUrl != imageUrl || !File.Exists(wallpaperPath))
            {
                var imageBytes = await _httpClient.GetByteArrayAsync(imageUrl);
                await File.WriteAllBytesAsync(wallpaperPath, imageBytes);
                // The URL is written after the image, so a failed image write keeps the old URL
                // and forces a download next time.
                await File.WriteAllTextAsync(cacheUrlPath, imageUrl);
            }

            // Imposta come sfondo desktop
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, wallpaperPath,
                SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);

            _lastUpdateTime = DateTime.Now;
            _trayIcon.Text = $"ValviNor Wallpaper - {_lastUpdateTime:HH:mm}";

            // Notifica
            if (_settings.ShowNotification)
            {
                _trayIcon.ShowBalloonTip(2000,
                    "ValviNor", "Wallpaper aggiornato!",
                    ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            // Network, JSON and file errors all end here, and the error balloon is shown
            // regardless of ShowNotification.
            _trayIcon.Text = "ValviNor Wallpaper - Errore";
            _trayIcon.ShowBalloonTip(3000,
                "ValviNor - Errore", ex.Message,
                ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// The first visible request lets the handle be created, which the timer and Exit need, and the
    /// base call that follows hides it again; every later show is forced to hidden.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Al primo Show il form si carica (su Mono timer ed Esci lo richiedono), poi resta nascosto
        if (value && !Created) base.SetVisibleCore(true);
        base.SetVisibleCore(false);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Hiding the icon first takes it out of the notification area right away.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _timer.Dispose();
        _httpClient.Dispose();
        base.OnFormClosing(e);
    }
}
