internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Must run before any form is created, so Main calls it first.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
