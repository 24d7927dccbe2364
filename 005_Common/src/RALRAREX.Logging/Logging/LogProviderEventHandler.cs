namespace RALRAREX.Logging.Logging
{
    // Event handler
    public delegate void LogProviderEventHandler(object sender, LogProviderEventArgs args);
}
