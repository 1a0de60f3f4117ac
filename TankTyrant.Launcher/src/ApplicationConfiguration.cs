internal static class ApplicationConfiguration
{
    /// <summary>
    /// Call before any window is created, because the text-rendering default cannot be changed
    /// after that.
    /// </summary>
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // SetHighDpiMode came with .NET Core 3.0; .NET Framework 4.8 and Mono have no such call.
#if NETCOREAPP3_0_OR_GREATER
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
