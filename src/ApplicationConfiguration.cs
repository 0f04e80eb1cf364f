using System.Windows.Forms;

namespace BrisaBex;

// Avvio standard di Windows Forms (su net48 l'SDK non genera questa classe)
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Both calls must come before the first window is created; the second throws otherwise.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
