/*
 * Shell lifecycle phases; TerminalHost reports Stopped whenever no transport exists.
 */
namespace Skunkworks.System
{
    public enum ShellState
    {
        NotStarted,
        Starting,
        Restarting,
        Running,
        Stopped,
        Exited,
        Failed
    }
}
