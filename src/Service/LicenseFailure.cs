/*
 * Turns a licensing failure kind and an optional HTTP status into an exception with two texts:
 * Text, a localized message for a window to show, and Message, the plain kind name for logs.
 */
using System;

namespace DrataFen.Source.Service {
    /// <summary>A reason licensing failed, with its translated text, so a window (an activation dialog) can show it.</summary>
    internal sealed class LicenseFailure(LicenseFailureKind kind, int status = 0) : Exception {
        /// <summary>
        /// Zero, the default, means no HTTP status applies.
        /// </summary>
        private readonly int status = status;

        public LicenseFailureKind Kind { get; } = kind;

        /// <summary>
        /// Each listed kind maps to its own localized string, and CannotSaveShared also puts the
        /// shared license folder into it. Any other kind falls to the server text, with status
        /// formatted into it.
        /// </summary>
        public string Text => Kind switch {
            LicenseFailureKind.EmptyKey            => Locale.Localized("LicenseEmptyKey"),
            LicenseFailureKind.InvalidResponse     => Locale.Localized("LicenseInvalidResponse"),
            LicenseFailureKind.InvalidLicense      => Locale.Localized("LicenseInvalid"),
            LicenseFailureKind.Expired             => Locale.Localized("LicenseExpired"),
            LicenseFailureKind.OutOfSeats          => Locale.Localized("LicenseOutOfSeats"),
            LicenseFailureKind.UpdateRequired      => Locale.Localized("LicenseUpdateRequired"),
            LicenseFailureKind.DeviceUnavailable   => Locale.Localized("LicenseDeviceUnavailable"),
            LicenseFailureKind.Network             => Locale.Localized("LicenseNetwork"),
            LicenseFailureKind.CannotSave          => Locale.Localized("LicenseCannotSave"),
            LicenseFailureKind.CannotSaveShared    => string.Format(Locale.Localized("LicenseCannotSaveShared"), LicenseFiles.SharedFolder),
            _                                      => string.Format(Locale.Localized("LicenseServer"), status),
        };

        /// <summary>
        /// The status is appended only when it is positive. Expired with status 403 gives "Expired
        /// (HTTP 403)", and with the default status 0 it gives just "Expired".
        /// </summary>
        public override string Message => Kind + (status > 0 ? $" (HTTP {status})" : "");
    }
}
