/*
 * The license outcomes the bridge can report: Valid, Disabled when its own config switches it off,
 * and six distinct reasons the license is refused.
 */
namespace SolviVel;

/// <summary>
/// The state of the machine's license, as the bridge learns it.
/// </summary>
public enum LicenseState
{
    Disabled,       // bridge disabled in its own config
    Valid,          // license present, genuine, current product, not expired, this machine
    Missing,        // no license file
    BadSignature,   // not signed by the vendor key
    WrongProduct,   // signed, but for a different product
    Expired,        // validUntil has passed
    WrongMachine,   // signed for another machine's fingerprint
    Unreadable      // open failed, etc.
}
