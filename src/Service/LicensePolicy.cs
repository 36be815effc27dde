using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DrataFen.Source.Service {
    /// <summary>
    /// The features a license turns off, as a validation answer spells them. An answer set
    /// during this run stands; until one is set, the answer on disk is read and read again
    /// after a few seconds. Immutable, so a reader on any thread meets a whole answer.
    /// </summary>
    internal sealed class LicensePolicy : IEquatable<LicensePolicy> {
        /// <summary>
        /// The notice shown when the license owner turned coding agents off.
        /// </summary>
        public const string AgentsOffMessage =
            "The license owner turned off coding agents for DrataFen on this PC. Contact your admin to unlock it.";

        /// <summary>
        /// The answer that stands, or none yet.
        /// </summary>
        private static LicensePolicy? inForce;

        /// <summary>
        /// Whether an answer has been set since start, as opposed to read from disk.
        /// </summary>
        private static bool isKept;

        /// <summary>When <see cref="inForce"/> was last read off the disk.</summary>
        private static long? readAt;

        public LicensePolicy(IReadOnlySet<LicenseFeature> disabled) {
            Disabled = disabled;
        }

        /// <summary>The features the license turns off.</summary>
        public IReadOnlySet<LicenseFeature> Disabled { get; }

        /// <summary>Whether this policy turns <paramref name="feature"/> off.</summary>
        public bool IsDisabled(LicenseFeature feature) => Disabled.Contains(feature);

        /// <summary>The answer in force, or none.</summary>
        public static LicensePolicy? Current {
            get {
                // One lock guards inForce, isKept and readAt together, so a reader never sees a
                // new answer with an old timestamp.
                using var scope = Gate.EnterScope();

                // An answer set this run is the one that stands. One read off the disk
                // stands only for a few seconds before it is read again.
                if (!isKept
                    && (!readAt.HasValue
                        || Stopwatch.GetElapsedTime(readAt.Value) > TimeSpan.FromSeconds(5))) {
                    // A disk read may return null, and that null stands for five seconds like any
                    // other answer.
                    inForce = LicenseFiles.PolicyInForce();
                    readAt = Stopwatch.GetTimestamp();
                }

                return inForce;
            }
        }

        /// <summary>Records the answer a validation just gave.</summary>
        /// <returns>
        /// Whether the answer now standing differs from the one it replaced, compared as
        /// <see cref="Equals(LicensePolicy?)"/> does, or whether none had been set yet.
        /// </returns>
        public static bool SetCurrent(LicensePolicy policy) {
            using var scope = Gate.EnterScope();
            // The first SetCurrent always reports a change, even if it matches what was read off
            // the disk.
            bool changed = !isKept || !Equals(inForce, policy);
            inForce = policy;
            isKept = true;
            return changed;
        }

        /// <summary>
        /// Whether <paramref name="feature"/> is off for the license in hand right now,
        /// checked off <see cref="Current"/>.
        /// </summary>
        public static bool IsOff(LicenseFeature feature) =>
            Current?.IsDisabled(feature) ?? false;

        /// <summary>
        /// The note a License page row shows for a feature the license keeps locked.
        /// </summary>
        public static string LockedNote => Locale.Localized("LicenseFeatureLocked");

        /// <summary>
        /// The features in the order the License page's rows stand in.
        /// </summary>
        public static readonly LicenseFeature[] Features = {
            LicenseFeature.Agents,
            LicenseFeature.FolderSharing,
            LicenseFeature.Clipboard,
            LicenseFeature.RemoteControl,
            LicenseFeature.CrashReport,
        };

        /// <summary>What a feature's name is when it travels the wire.</summary>
        public static string Name(LicenseFeature feature) => feature switch {
            LicenseFeature.Agents => "agents",
            LicenseFeature.FolderSharing => "folder_sharing",
            LicenseFeature.Clipboard => "clipboard",
            LicenseFeature.CrashReport => "crash_report",
            _ => "remote_control",
        };

        /// <summary>A feature's label in the current language.</summary>
        public static string Title(LicenseFeature feature) => feature switch {
            LicenseFeature.Agents => Locale.Localized("LicenseFeatureAgents"),
            LicenseFeature.FolderSharing => Locale.Localized("LicenseFeatureFolderSharing"),
            LicenseFeature.Clipboard => Locale.Localized("LicenseFeatureClipboard"),
            LicenseFeature.CrashReport => Locale.Localized("LicenseFeatureCrashReport"),
            _ => Locale.Localized("LicenseFeatureRemoteControl"),
        };

        /// <summary>
        /// Reads a policy off its name-to-switch map, back through <see cref="ToNode"/>'s spelling.
        /// A "sharing" switch turns off both folder sharing and the clipboard. A policy that
        /// turns nothing off reads as null.
        /// </summary>
        public static LicensePolicy? From(JsonNode? node) {
            if (node is not JsonObject policy || policy["disable_features"] is not JsonObject features) {
                return null;
            }

            // A missing name, a non-boolean value or false all count as not switched off.
            bool Switched(string? name) =>
                features[name!] is JsonValue value && value.TryGetValue(out bool off) && off;

            // Only names in Features are read; unknown names in the map are ignored.
            var disabled = Features.Where(feature => Switched(Name(feature))).ToHashSet();
            if (Switched("sharing")) {
                // "sharing" is read for compatibility only; ToNode never writes it, spelling the
                // two features out instead.
                disabled.UnionWith(new[] { LicenseFeature.FolderSharing, LicenseFeature.Clipboard });
            }

            // An empty set reads as null, so "turns nothing off" and "no policy" are one state to
            // callers.
            return disabled.Count == 0 ? null : new LicensePolicy(disabled);
        }

        /// <summary>
        /// Reads the <c>policy</c> field of a validation answer's data. True when the field
        /// is there and is null or an object; <paramref name="policy"/> is what it turns off,
        /// or null where it turns nothing off.
        /// </summary>
        public static bool InAnswer(JsonObject data, out LicensePolicy? policy) {
            policy = null;
            // An absent field returns false, meaning the answer says nothing about policy, unlike
            // an explicit null.
            if (!data.TryGetPropertyValue("policy", out JsonNode? node)) {
                return false;
            }

            if (node is null) {
                return true;
            }

            // A field that is neither null nor an object is treated as absent.
            if (node is not JsonObject) {
                return false;
            }

            policy = From(node);
            return true;
        }

        /// <summary>
        /// The policy spelled as the wire spells it: each turned-off feature's name set to true.
        /// </summary>
        public JsonObject ToNode() => new() {
            ["disable_features"] = new JsonObject(
                Features.Where(IsDisabled)
                    .Select(feature => KeyValuePair.Create(Name(feature), (JsonNode?)true))),
        };

        public bool Equals(LicensePolicy? other) =>
            other is not null && Disabled.SetEquals(other.Disabled);

        public override bool Equals(object? obj) => Equals(obj as LicensePolicy);

        /// <summary>
        /// Each feature sets one bit, so equal sets give equal hashes whatever their order; this
        /// assumes the enum values stay below 32.
        /// </summary>
        public override int GetHashCode() =>
            Disabled.Aggregate(0, (hash, feature) => hash | (1 << (int)feature));

        private static readonly Lock Gate = new();
    }
}
