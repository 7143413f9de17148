// Stands in for the central licence server that LicenseClient posts to (JSON POST with an
// "action": trial, activate, validate, deactivate, admin_reset). It always refuses: every request
// gets ok false, no token, an error code and a message, in the reply shape LicenseClient reads
// ({ok, token, error, message}). It issues nothing and holds no key. Run: `license-server <port>`,
// then point the program at it with BELDERIA_LICENSE_URL=http://127.0.0.1:<port>/.
using System.Text.Json;

namespace BeldeRia.Stubs;

public static class LicenseServer
{
    public const string Error = "refused";
    public const string Message = "سيرفر التراخيص (بديل محلي) لا يصدر تراخيص — الطلب مرفوض";

    public static StubResponse Handle(StubRequest req)
        => new(403, JsonSerializer.Serialize(new { ok = false, token = (string?)null, error = Error, message = Message }));
}
