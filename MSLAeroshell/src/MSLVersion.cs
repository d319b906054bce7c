/// <summary>
/// Holds the version string that the dependency check writes to the log at the main menu.
/// </summary>
internal static class MSLVersion
{
    public const string Text = "1.0.1";
}
