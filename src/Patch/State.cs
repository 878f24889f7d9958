namespace RenriDex.Patch;

/// <summary>Everything the window can be showing. One field, one value — the window has exactly one idea of what is happening.</summary>
public enum State
{
    /// <summary>
    /// The window holds one of these at a time; adding a value means the window needs a display for
    /// it.
    /// </summary>
    Checking, Installing, Updating, Assembling, Ready, Offline, VerifyFailed, Refused, GameOpen, NoRoom, Repairing, PatcherUpdate, Error
}
