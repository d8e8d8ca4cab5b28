namespace ScreenshotApp;

/// <summary>The languages Loc holds texts for, in the order of its string arrays.</summary>
public enum AppLanguage
{
    Turkish,
    English,
    German
}
