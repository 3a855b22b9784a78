/*
 * Enumerates six registration states, implicitly numbered zero to five in declared order.
 */
namespace ConnectionManagerCore.ServiceState
{
    public enum RegistrationStatus
    {
        NotRegistered,
        RegisteredHome,
        Searching,
        RegistrationDenied,
        Unknown,
        /// <summary>
        /// Value five, so the two registered states aren't numerically adjacent.
        /// </summary>
        RegisteredRoaming
    }
}
