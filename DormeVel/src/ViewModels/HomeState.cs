namespace DormeVel.ViewModels;

/// <summary>
/// The Home page's states.
/// </summary>
public enum HomeState
{
    /// <summary>
    /// Members take implicit values in declaration order, so reordering renumbers them.
    /// </summary>
    Waiting,
    Ready,
    Live,
    Recap,
}

public enum SyncState { Local, Pending, Synced, Failed }
