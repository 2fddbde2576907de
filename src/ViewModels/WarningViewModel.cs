namespace EFT_FPS_PLZ.ViewModels;

/// <summary>One row of the Warnings tab, its text resolved from an AppWarning.</summary>
public sealed class WarningViewModel
{
    public WarningViewModel(AppWarning warning)
    {
        Title = LocalizationManager.GetString(warning.TitleKey);
        Message = warning.MessageArgs is { Length: > 0 }
            ? string.Format(warning.MessageFormat, warning.MessageArgs)
            : warning.MessageFormat;
        Severity = warning.Severity;
    }

    public string Title { get; }
    public string Message { get; }
    public WarningSeverity Severity { get; }
}
