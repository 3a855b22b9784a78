/*
 * Modem port states; ServiceStateInfo serializes them by name, so renaming breaks parsing.
 */
namespace ConnectionManagerCore.ServiceState
{
    public enum ModemPortState
    {
        NotDefined,
        NotPresent,
        PresentButClosed,
        Opened,
        OpenFailed
    }
}
