/*
 * Fixed sign-in settings for the Microsoft identity platform client library; Authority is built
 * from TenantId when the type initializes, so its path ends in "organizations".
 */
using Microsoft.Identity.Client;

namespace MuseV3Viewer {
    class AzureAdB2C {

        public static string ClientId { get; } = "YOUR_CLIENT_ID";
        public static string TenantId { get; } = "organizations";

        public static string RedirectUri { get; } = "https://login.microsoftonline.com/common/oauth2/nativeclient";
        public static string Authority { get; } = $"https://login.microsoftonline.com/{TenantId}";
        public static string Scope { get; } = "user.read";

    }
}
