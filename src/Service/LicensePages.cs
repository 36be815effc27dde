using System.ComponentModel;
using System.Diagnostics;

namespace DrataFen.Source.Service {
    /// <summary>
    /// The website pages these windows send people to — the plan picker, the order page
    /// for the key they hold, and the page that opens a customer into the license manager.
    /// </summary>
    internal static class LicensePages {
        /// <summary>The plans and what a seat of one costs.</summary>
        public const string Pricing = "https://shop.example/pricing";

        /// <summary>Opens a customer into the license manager.</summary>
        public const string Manager = "https://shop.example/license-manager/access-link";

        /// <summary>
        /// The order page for a license. The key is escaped, as it is everywhere a link is
        /// built from one.
        /// </summary>
        public static string Order(string page, string licenseKey) =>
            $"https://shop.example/order/{page}?license_key={Uri.EscapeDataString(licenseKey)}";

        /// <summary>
        /// Hands a page to the browser. A failure stays silent.
        /// </summary>
        public static void Open(string url) {
            try {
                // UseShellExecute hands the URL to the default browser; the returned process
                // handle, when any, is released at once.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
        }
    }
}
