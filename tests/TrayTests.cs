/*
 * Runs the tray form in-process with its data folder redirected to a temporary directory and its
 * API URL aimed at a closed port. Each test builds forms through Start, which pumps Windows Forms
 * messages until the startup update has finished. Tests read and change the form's and dialog's
 * private fields through reflection. Some tests launch a local Python HTTP server over a folder of
 * files. Parallel runs are disabled because every test shares the same environment variables and
 * data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaBex.Tests;

// Form1 come lo crea Program, con LocalApplicationData in una cartella temporanea vuota e l'API irraggiungibile
public class TrayTests : IDisposable
{
    /// <summary>
    /// The process id keeps separate test runs apart; the constructor deletes this folder so each
    /// test starts with no settings or wallpaper.
    /// </summary>
    static readonly string DataDir = Path.Combine(Path.GetTempPath(), $"brisabex-tests-{Process.GetCurrentProcess().Id}");
    static readonly string AppDir = Path.Combine(DataDir, "BrisaBex");
    static readonly string Images = Path.Combine(DataDir, "immagini");
    /// <summary>
    /// Tray text after a successful update, for example "ValviNor Wallpaper - 14:05".
    /// </summary>
    const string Updated = @"^ValviNor Wallpaper - \d\d:\d\d$";
    /// <summary>
    /// Every form made by Start, so Dispose can release each tray icon.
    /// </summary>
    readonly List<Form1> _forms = [];
    Process? _api;

    public TrayTests()
    {
        // Redirects LocalApplicationData under DataDir, which is why settings.json is expected in
        // AppDir.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        // The default URL points at a port nobody listens on, so the startup update fails unless a
        // test replaces it before Start.
        Environment.SetEnvironmentVariable("VALVINOR_API_URL", Unreachable());
        if (Directory.Exists(DataDir))
            Directory.Delete(DataDir, true);
    }

    // Le icone rimaste aperte verrebbero finalizzate a display X gia' chiuso
    public void Dispose()
    {
        // _api stays null in tests that never call StartApi.
        _api?.Kill();
        _forms.ForEach(form => Tray(form).Dispose());
    }

    [Fact]
    public void StartKeepsFormHiddenWithTrayIconAndMenu()
    {
        var form = Start();
        // Show is called on purpose: the form must stay hidden even when asked to appear.
        form.Show();
        Assert.False(form.Visible);
        var tray = Tray(form);
        Assert.True(tray.Visible);
        Assert.StartsWith("ValviNor Wallpaper", tray.Text);
        Assert.Equal(32, tray.Icon.Width);
        var items = tray.ContextMenuStrip.Items.Cast<ToolStripItem>().ToList();
        // The separator has no text, so null is mapped to "" for the comparison.
        Assert.Equal(["Aggiorna ora", "Impostazioni", "", "Esci"], items.Select(i => i.Text ?? ""));
        Assert.IsType<ToolStripSeparator>(items[2]);
    }

    [Fact]
    public void SettingsDialogShowsSavedValuesAndSavingDrivesTheTimer()
    {
        // Saved before Start, so the form reads these values when it is built.
        new AppSettings { ShowNotification = false, IntervalMinutes = 30 }.Save();
        var form = Start();
        var timer = Get<Timer>(form, "_timer");
        Assert.True(timer.Enabled);

        // The dialog shows the saved values and offers 6 intervals; option 0 saves IntervalMinutes
        // 0, which turns the timer off.
        Assert.Equal((false, "30 minuti", 6), SaveFromTray(form, true, 0));
        Assert.False(timer.Enabled);
        var saved = AppSettings.Load();
        Assert.Equal((true, 0), (saved.ShowNotification, saved.IntervalMinutes));
        Assert.True(File.Exists(Path.Combine(AppDir, "settings.json")));

        // Option 5 saves 360 minutes, and a nonzero interval turns the timer back on.
        SaveFromTray(form, false, 5);
        Assert.True(timer.Enabled);
        Assert.Equal(360, AppSettings.Load().IntervalMinutes);
    }

    // Apre "Impostazioni" dal tray; nel dialogo legge cosa mostra, sceglie le opzioni e preme "Salva"
    static (bool, string, int) SaveFromTray(Form1 form, bool notification, int option)
    {
        (bool, string, int) shown = default;
        // The test expects the click on "Impostazioni" to return only after the dialog closes, so
        // the dialog is driven from this timer, whose ticks arrive through the dialog's own
        // message loop.
        using var driver = new Timer { Interval = 50 };
        driver.Tick += (_, _) =>
        {
            // Polls every 50 ms until the dialog exists and is visible.
            if (Get<SettingsForm?>(form, "_settingsForm") is not { Visible: true } dialog) return;
            // Stopped first so the handler runs only once, even while the click on "Salva" pumps
            // more messages.
            driver.Stop();
            var checkBox = Get<CheckBox>(dialog, "_notificationCheckBox");
            var comboBox = Get<ComboBox>(dialog, "_intervalComboBox");
            shown = (checkBox.Checked, comboBox.Text, comboBox.Items.Count);
            checkBox.Checked = notification;
            comboBox.SelectedIndex = option;
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Salva").PerformClick();
        };
        driver.Start();
        Item(form, "Impostazioni").PerformClick();
        return shown;
    }

    [Fact]
    public void LoadGivesDefaultsWhenSettingsAreMissingOrInvalid()
    {
        // The first load happens with no folder at all, because the constructor deleted DataDir.
        var missing = AppSettings.Load();
        Directory.CreateDirectory(AppDir);
        File.WriteAllText(Path.Combine(AppDir, "settings.json"), "{ non e' json");
        Assert.All([missing, AppSettings.Load()], s => Assert.Equal((true, 15), (s.ShowNotification, s.IntervalMinutes)));
    }

    [Fact]
    public void EsciEndsRunAndClosingDisposesTheTrayIcon()
    {
        var form = Start();
        var disposed = false;
        Tray(form).Disposed += (_, _) => disposed = true;
        // Declared before assignment so the handler can unsubscribe itself.
        EventHandler? esci = null;
        esci = (_, _) =>
        {
            Application.Idle -= esci;
            Item(form, "Esci").PerformClick();
        };
        Application.Idle += esci;
        // Returns only when "Esci" closes the form; the assertions below then run on the closed
        // form.
        Application.Run(form);
        Assert.False(Tray(form).Visible);
        Assert.True(disposed);
    }

    [Fact]
    public void UpdateCachesTheServedImageAndSkipsTheDownloadForTheSameUrl()
    {
        var url = StartApi();
        // StartApi must come first because it creates the Images folder.
        File.WriteAllBytes(Path.Combine(Images, "mare.jpg"), [1, 2, 3]);
        Environment.SetEnvironmentVariable("VALVINOR_API_URL", url + "/api/random-wallpaper");
        var form = Start();
        var wallpaper = Path.Combine(AppDir, "wallpaper.jpg");
        Assert.Equal([1, 2, 3], File.ReadAllBytes(wallpaper));
        Assert.Equal(url + "/images/mare.jpg", File.ReadAllText(Path.Combine(AppDir, "wallpaper_url.txt")));
        Assert.Matches(Updated, Tray(form).Text);

        // The API still returns the same URL while the file now holds different bytes, so an
        // unchanged wallpaper proves the download was skipped.
        File.WriteAllBytes(Path.Combine(Images, "mare.jpg"), [9]);
        var firstUpdate = Get<DateTime>(form, "_lastUpdateTime");
        Item(form, "Aggiorna ora").PerformClick();
        // The second update has finished once its timestamp replaces the first one.
        Pump(() => Get<DateTime>(form, "_lastUpdateTime") != firstUpdate);
        Assert.Matches(Updated, Tray(form).Text);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(wallpaper));
    }

    [Fact]
    public void UpdateFailsWhenTheApiAnswersWithoutUrlOrCannotBeReached()
    {
        var url = StartApi();
        File.WriteAllText(Path.Combine(Images, "senza-url.json"), "{\"id\": 1}");
        // Two failures: a response with no url field, and a port with no listener.
        foreach (var apiUrl in new[] { url + "/images/senza-url.json", Unreachable() })
        {
            Environment.SetEnvironmentVariable("VALVINOR_API_URL", apiUrl);
            Assert.Equal("ValviNor Wallpaper - Errore", Tray(Start()).Text);
            Assert.False(File.Exists(Path.Combine(AppDir, "wallpaper.jpg")) || File.Exists(Path.Combine(AppDir, "wallpaper_url.txt")));
        }
    }

    [Fact]
    public void TimerTickUpdatesOnlyOnceTheIntervalHasPassed()
    {
        var form = Start();
        var timer = Get<Timer>(form, "_timer");
        // (interval, minutes since last update, update expected): 20 ≥ 15 updates, 5 < 15 does
        // not, and interval 0 never updates.
        foreach (var (minutes, minutesAgo, updates) in new[] { (15, 20, true), (15, 5, false), (0, 20, false) })
        {
            Get<AppSettings>(form, "_settings").IntervalMinutes = minutes;
            typeof(Form1).GetField("_lastUpdateTime", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(form, DateTime.Now.AddMinutes(-minutesAgo));
            // Resetting the text makes any change show that an update ran.
            Tray(form).Text = "ValviNor Wallpaper";
            // Calls the protected OnTick directly to raise Tick without waiting for the interval.
            typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(timer, [EventArgs.Empty]);
            Pump(() => !Busy(form));
            Assert.Equal(updates, Tray(form).Text != "ValviNor Wallpaper");
        }
    }

    Form1 Start()
    {
        var form = new Form1();
        _forms.Add(form);
        // The startup update finishes asynchronously; the tray text ends in "Aggiornamento..."
        // until then.
        Pump(() => !Busy(form));
        return form;
    }

    // Lo stand-in dell'API ValviNor (stubs/valvinor_api.py) su una porta libera, con la cartella Images
    string StartApi()
    {
        var port = FreePort();
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valvinor_api.py");
        Directory.CreateDirectory(Images);
        // The script receives the port and the folder it serves.
        _api = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{Images}\"") { UseShellExecute = false });
        // Waits until the server accepts TCP connections on the port.
        Pump(() =>
        {
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        });
        return $"http://127.0.0.1:{port}";
    }

    static string Unreachable() => $"http://127.0.0.1:{FreePort()}/api/random-wallpaper";

    static int FreePort()
    {
        // Port 0 lets the OS pick an unused port; stopping at once leaves it closed, free for the
        // server or unreachable.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A misspelled field name makes GetField return null, so the call fails with
    /// NullReferenceException.
    /// </summary>
    static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    static NotifyIcon Tray(Form1 form) => Get<NotifyIcon>(form, "_trayIcon");

    static ToolStripItem Item(Form1 form, string text) =>
        Tray(form).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    static bool Busy(Form1 form) => Tray(form).Text.EndsWith("Aggiornamento...");

    // Fa girare i messaggi finche' la condizione vale: le continuazioni async tornano sul thread dell'interfaccia
    static void Pump(Func<bool> done)
    {
        // Gives up after 20 seconds, sleeping 10 ms between checks.
        for (var end = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < end, "Tempo scaduto");
            Application.DoEvents();
        }
    }
}
