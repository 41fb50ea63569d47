namespace PcCleaner.Core.Startup;

/// <summary>Where an autostart entry is declared. Decides what rights removal needs.</summary>
public enum StartupSource
{
    /// <summary>HKCU\...\Run. The signed-in user removes it with no elevation.</summary>
    UserRegistry,
    /// <summary>HKLM\...\Run. Needs administrator rights.</summary>
    MachineRegistry,
    /// <summary>HKLM\...\Wow6432Node\...\Run. 32-bit programs on 64-bit Windows.</summary>
    MachineRegistry32,
    /// <summary>The user's Startup folder.</summary>
    UserFolder,
    /// <summary>The common Startup folder.</summary>
    CommonFolder,
    /// <summary>A logon-triggered scheduled task. Removed by deleting the task.</summary>
    ScheduledTask,
    /// <summary>A startup task declared inside an installed Store app.</summary>
    StoreApp
}
