/*
 * Returns for the success codes 0x90 and 0xA0, and otherwise records the code and throws a
 * MapSendException. Code 0xC3 gets a settings hint that differs between pbap and every other
 * profile. Other codes map to a short reason, unknown ones become rejected, and the error code is
 * the profile name followed by _rejected.
 */
namespace Continuum.Native;

/// <summary>
/// Translates authenticated OBEX status codes into service-specific recovery.
/// </summary>
internal static class ObexResponsePolicy
{
    internal static void RequireSuccess(byte code, string operation, string profile)
    {
        if (code is 0x90 or 0xA0)
        {
            return;
        }

        TransportDiagnostics.Record(profile, "protocol", $"obex_0x{code:X2}");
        // This pbap check must come before the general 0xC3 case, which would otherwise give
        // contact denials the notifications hint.
        if (code == 0xC3 && profile == "pbap")
        {
            throw new MapSendException(
                "pbap_contacts_disabled",
                "The iPhone denied contact access. Enable Sync Contacts if it is available in the iPhone Bluetooth settings for this PC, then try again.");
        }
        if (code == 0xC3)
        {
            throw new MapSendException(
                "map_notifications_disabled",
                "On your iPhone, open Settings → Bluetooth → tap ⓘ beside this PC → turn on Show Notifications, then try again.");
        }
        var reason = code switch
        {
            0xC0 => "bad request",
            0xC1 => "unauthorized",
            0xC4 => "not found",
            0xC6 => "not acceptable",
            0xD1 => "not implemented",
            0xD3 => "service unavailable",
            _ => "rejected",
        };
        throw new MapSendException(profile + "_rejected", $"The iPhone {reason} {operation} (OBEX 0x{code:X2}).");
    }
}
