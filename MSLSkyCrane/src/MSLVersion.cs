/// <summary>
/// Holds the release version as a compile-time constant string.
/// </summary>
internal static class MSLVersion
{
    public const string Text = "1.0.1";
}
