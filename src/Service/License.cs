/*
 * Holds a license's fields as an immutable record, each set only when it is created. Every string
 * starts empty rather than null, so one left unset reads as "". Policy is skipped by JSON, so
 * after reading it keeps its default.
 */
using System.Text.Json.Serialization;

namespace DrataFen.Source.Service {
    internal sealed record License {
        public string LicenseKey            { get; init; } = "";
        public string Sign                  { get; init; } = "";

        public string Email                 { get; init; } = "";
        public string DeviceID              { get; init; } = "";
        public string PurchasedAt           { get; init; } = "";

        public string UpdatesAvailableUntil { get; init; } = "";

        public bool ActivatedByKeyFile      { get; init; } = false;

        /// <summary>Not saved with the license.</summary>
        [JsonIgnore] public LicensePolicy Policy { get; init; }
    }
}
