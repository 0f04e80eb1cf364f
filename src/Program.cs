/*
 * Starts the tray application only if no other instance holds the named mutex; KeepAlive keeps the
 * mutex reachable until Run returns.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace BrisaBex;

static class Program
{
    static Mutex? _mutex;

    [STAThread]
    static void Main()
    {
        _mutex = new Mutex(true, "BrisaBex_SingleInstance", out bool createdNew);
        if (!createdNew) return;

        ApplicationConfiguration.Initialize();
        Application.Run(new Form1());
        GC.KeepAlive(_mutex);
    }
}
