/*
 * Connection states, written and read back by name by ServiceStateInfo, so renaming one breaks
 * parsing.
 */
namespace ConnectionManagerCore.ServiceState
{
    public enum ConnectionState
    {
        NotDefined,
        SettingUp,
        Started,
        StartFailed,
        UnexpectedReply,
        UnspecifiedGprsError
    }
}
