/*
 * License states numbered implicitly from zero, with None as the default.
 */
namespace BeldeRia.Core.Licensing;

public enum LicenseState
{
    None, Trial, Licensed, TrialExpired, LicenseExpired, NeedsOnlineCheck, Revoked, ClockTampered
}
