/*
 * Runs post-install recovery in a fixed order, with terminal status written before the journal is
 * completed, and returns a bool rather than throwing. It does nothing while an installer is
 * active, and a failing step skips all later steps.
 */
namespace VelteTix.Updates;

/// <summary>Fail-closed update recovery sequence.</summary>
internal static class UpdateRecovery
{
    /// <summary>Apply authenticated status before deleting the committed journal.</summary>
    internal static bool Apply(
        bool interrupted, bool clearJournal, bool installerActive,
        Action restartServices, Action writeTerminalStatus, Action restartUi,
        Action completeJournal, Action<Exception> logFailure)
    {
        if (installerActive) return false;
        try
        {
            if (interrupted) restartServices();
            writeTerminalStatus();
            if (interrupted) restartUi();
            if (clearJournal) completeJournal();
            return true;
        }
        catch (Exception exception)
        {
            // A logger that throws is ignored so that false is still returned.
            try { logFailure(exception); } catch { }
            return false;
        }
    }
}
