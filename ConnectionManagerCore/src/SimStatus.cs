/*
 * SIM card states; ServiceStateInfo writes the member name and reads it back with Enum.Parse, so
 * renaming a member breaks parsing of strings written earlier.
 */
namespace ConnectionManagerCore
{
    public enum SimStatus
    {
        NotDefined,
        Ready,
        PinRequired,
        Pin2Required,
        PukRequired,
        Puk2Required,
        PinNetRequired,
        PukNetRequired,
        PinSubNetRequired,
        PukSubNetRequired,
        PinSPRequired,
        PukSPRequired,
        PinCorpRequired,
        PukCorpRequired,
        NotInstalled,
        Error
    }
}
