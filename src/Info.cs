/// <summary>
/// Holds the application's display title and version as compile-time constants.
/// </summary>
public static class Info
{
   public const string Title = "PDF Form Editor";
   public const string Version = "1.0";
}
