/*
 * Modem states; NotDefined is zero, so it is the default value.
 */
namespace ConnectionManagerCore.ServiceState
{
    public enum ModemState
    {
        NotDefined,
        Detecting,
        Detected,
        NotDetected,
        CommunicationFailure,
        Resetting
    }
}
