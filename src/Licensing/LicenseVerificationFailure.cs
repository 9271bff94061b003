/*
 * Lists the reasons a license check can fail, with None meaning no failure. The values run from
 * token format and signature through payload, dates and device binding.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RetailManager.Desktop.Licensing;

public enum LicenseVerificationFailure
{
    None,
    MalformedToken,
    UnsupportedTokenVersion,
    UnsupportedLicenseVersion,
    UnknownKey,
    InvalidSignature,
    NonCanonicalPayload,
    InvalidPayload,
    WrongProduct,
    UnsupportedPlan,
    InvalidDates,
    NotYetValid,
    Expired,
    WrongDevice,
    DeviceIdentityUnavailable
}
