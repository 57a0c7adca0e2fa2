namespace CyreMex.Avalonia.Services;

/// <summary>Tells the user when the update feed offers a newer version.</summary>
public interface IUpdateService
{
    /// <summary>With Update.EnableAutoCheck, checks now and then every CheckIntervalHours.</summary>
    void StartUpdateLoop();
}
