namespace DrataFen.Source.Service {
    /// <summary>
    /// A license key file's parsed contents.
    /// </summary>
    /// <param name="Key">The license key the file holds. Empty only in a managed file that requires a key but names none.</param>
    /// <param name="IsRequired">Only the managed folder's file asks to require one.</param>
    /// <param name="IsManaged">Whether the file is the managed folder's file rather than a plain key file.</param>
    internal sealed record LicenseKeyFile(string Key, bool IsRequired, bool IsManaged) {
        /// <summary>
        /// Parses a license key file. Blank lines and <c>#</c> comments are ignored; a line
        /// without a colon or equals sign is a bare key, and named lines read like:
        ///   key: XXXX-XXXX-XXXX
        ///   require: true
        /// Only the managed folder's file may require a key.
        /// </summary>
        /// <param name="text">The file's contents.</param>
        /// <param name="isManaged">Whether the file is the managed folder's file rather than a plain key file.</param>
        /// <param name="log">Takes a note on what it made of the file.</param>
        public static LicenseKeyFileState Parse(string text, bool isManaged, Action<string> log) {
            string? key = null;
            bool required = false;
            bool named = false;

            // All three line-ending styles split, so files edited on any platform read alike.
            string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            foreach (string raw in lines) {
                // A byte order mark left at the start of the first line is stripped, with
                // whitespace on both sides of it.
                string line = raw.Trim().Trim('\uFEFF').Trim();
                if (line.Length == 0 || line.StartsWith('#')) {
                    continue;
                }

                // The first colon or equals sign splits, so a value may itself contain either
                // character.
                int split = line.IndexOfAny(new[] { ':', '=' });
                if (split < 0) {
                    // A bare key, for when hand editing sounds easier than "key: "
                    key ??= line;
                    continue;
                }

                named = true;
                string name = line[..split].Trim().ToLowerInvariant();
                string value = line[(split + 1)..].Trim();

                switch (name) {
                    case "key":
                        // An empty "key:" line does not claim the key, so a later key can still
                        // fill it.
                        if (key is null && value.Length > 0) {
                            key = value;
                        }
                        break;

                    case "require":
                        if (IsOn(value, log)) {
                            required = true;
                        }

                        break;

                    default:
                        log($"License key file: unknown field {name}");
                        break;
                }
            }

            // The line is still parsed in a plain file, but it is dropped from the result below.
            if (!isManaged && required) {
                log($"License key file: require is ignored outside {LicenseFiles.SharedFolder}");
            }

            // A managed file that requires a key but names none still stands, so the
            // requirement is not lost.
            if (key is null) {
                if (isManaged && required) {
                    return LicenseKeyFileState.Of(new LicenseKeyFile("", true, true));
                }

                // A file with only comments or blanks reads as removed, while named fields without
                // a key read as unreadable.
                if (!named) {
                    return LicenseKeyFileState.Removed;
                }
                return LicenseKeyFileState.Unreadable;
            }
            // IsRequired is masked by isManaged, so a plain file never requires a key.
            return LicenseKeyFileState.Of(new LicenseKeyFile(key, isManaged && required, isManaged));
        }

        /// <summary>
        /// Reads a switch: on and off spelled several ways, and anything else read as on,
        /// so a require line cannot be missed by being spelled oddly.
        /// </summary>
        private static bool IsOn(string value, Action<string> log) {
            switch (value.ToLowerInvariant()) {
                case "false":
                case "no":
                case "off":
                case "0":
                    return false;
                case "on":
                case "yes":
                case "true":
                case "1":
                    return true;
                default:
                    log($"License key file: require {value} is read as true");
                    return true;
            }
        }

        /// <summary>Whether two keys, as read off a file and off a license, name the same key.</summary>
        public static bool IsSameKey(string? key, string? other) {
            // Keys compare trimmed and case-insensitively; an empty or null key never matches, not
            // even another empty one.
            var spelled = (key ?? "").Trim().ToUpperInvariant();
            return spelled.Length > 0 && spelled == (other ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>How a key is shown in the log. Never enough to use the key by.</summary>
        public static string Masked(string key) =>
            $"****{(key.Length > 4 ? key[^4..] : key)}";

        /// <summary>Whether two files ask the same license management.</summary>
        /// <param name="other">The other file's parsed contents.</param>
        public bool AsksSame(LicenseKeyFile other) =>
            IsRequired == other.IsRequired
            && IsManaged == other.IsManaged
            && (IsSameKey(Key, other.Key) || (Key.Length == 0 && other.Key.Length == 0));
    }

    /// <summary>
    /// The outcome of reading a license key file.
    /// </summary>
    /// <param name="Kind">What the read turned up.</param>
    /// <param name="File">The parsed contents, when the read succeeded.</param>
    internal readonly record struct LicenseKeyFileState(
        LicenseKeyFileKind Kind,
        LicenseKeyFile? File) {
        /// <summary>The file holds neither a key nor a named line.</summary>
        public static LicenseKeyFileState Removed { get; } =
            new(LicenseKeyFileKind.Removed, null);

        /// <summary>The file names fields but no usable key.</summary>
        public static LicenseKeyFileState Unreadable { get; } =
            new(LicenseKeyFileKind.Unreadable, null);

        /// <summary>The file as it parsed.</summary>
        public static LicenseKeyFileState Of(LicenseKeyFile file) =>
            new(LicenseKeyFileKind.Key, file);
    }

    /// <summary>
    /// A license key a key file offers, and the folder it was read from.
    /// </summary>
    /// <param name="Location">The folder the key was read from.</param>
    /// <param name="Key">The key the folder offered.</param>
    internal sealed record PreinstalledLicenseKey(LicenseLocation Location, string Key);

    /// <summary>
    /// The rules deciding which keys to offer, whether a license still matches its key file,
    /// and what a launch still has to do — pure functions, so they can be checked without
    /// windows or a server.
    /// </summary>
    internal static class LicenseKeyRules {
        /// <summary>
        /// The keys the key files offer, shared folder first, without repeats. A managed
        /// file's key is the only one offered.
        /// </summary>
        public static List<PreinstalledLicenseKey> PreinstalledKeys(
            LicenseKeyFileState shared,
            LicenseKeyFileState user
        ) {
            var keys = new List<PreinstalledLicenseKey>();
            foreach ((LicenseLocation location, LicenseKeyFileState state) in
                     new[] { (LicenseLocation.Shared, shared), (LicenseLocation.User, user) }) {
                // Removed and unreadable states carry no file and offer nothing.
                if (state.File is not { } file) {
                    continue;
                }

                // A managed file discards any keys gathered so far and ends the scan, even when
                // its key is empty.
                if (file.IsManaged) {
                    return new List<PreinstalledLicenseKey> { new(location, file.Key!) };
                }

                // The shared folder is read first, so a repeated key keeps its shared location.
                if (!keys.Any(key => LicenseKeyFile.IsSameKey(key.Key, file.Key))) {
                    keys.Add(new PreinstalledLicenseKey(location, file.Key!));
                }
            }

            return keys;
        }

        /// <summary>
        /// How a license activated by a key file compares to the key file that governs it —
        /// the managed one where it stands, else the one beside the license.
        /// </summary>
        /// <param name="license">The license on file.</param>
        /// <param name="managed">The managed folder's file, when it has one.</param>
        /// <param name="besideLicense">How the license's own folder reads, or null.</param>
        public static LicenseKeyChange Change(
            License license,
            LicenseKeyFile? @managed,
            LicenseKeyFileState? besideLicense
        ) {
            // A manually activated license is never compared to a key file.
            if (!license.ActivatedByKeyFile) {
                return LicenseKeyChange.Unchanged;
            }
            if (@managed is not null) {
                return LicenseKeyFile.IsSameKey(@managed.Key, license.LicenseKey)
                    ? LicenseKeyChange.Unchanged
                    : LicenseKeyChange.Changed;
            }
            // An unreadable file or a null state leaves the license as is; only a file that reads
            // as removed releases it.
            return besideLicense switch {
                { Kind: LicenseKeyFileKind.Key, File: { } file } =>
                    LicenseKeyFile.IsSameKey(file.Key, license.LicenseKey)
                        ? LicenseKeyChange.Unchanged
                        : LicenseKeyChange.Changed,
                { Kind: LicenseKeyFileKind.Removed } => LicenseKeyChange.Removed,
                _ => LicenseKeyChange.Unchanged
            };
        }

        /// <summary>
        /// The keys to activate. Where no managed file stands and a license activated by a key
        /// file has a key file beside it, that file's key comes first at the license's location,
        /// followed by the other folders' keys that differ from it.
        /// </summary>
        /// <param name="keys">What the folders offer, in order.</param>
        /// <param name="managed">The managed folder's file, when it has one.</param>
        /// <param name="license">The license on file, if any.</param>
        /// <param name="location">Where the license stands now.</param>
        /// <param name="besideLicense">How the license's own folder reads.</param>
        public static List<PreinstalledLicenseKey> KeysToActivate(
            List<PreinstalledLicenseKey> keys,
            LicenseKeyFile? @managed,
            License? license,
            LicenseLocation? location,
            LicenseKeyFileState? besideLicense
        ) {
            // Any missing condition leaves the order as given.
            if (@managed is not null
                || license is not { ActivatedByKeyFile: true }
                || location is not { } at
                || besideLicense?.File is not { } file) {
                return keys;
            }
            var moved = new List<PreinstalledLicenseKey> { new(at, file.Key!) };
            // Every key from the license's own folder is dropped, as is any matching key from
            // another folder, so the beside-license key appears once.
            moved.AddRange(keys.Where(
                key => key.Location != at
                       && !LicenseKeyFile.IsSameKey(key.Key, file.Key)
            ));
            return moved;
        }

        /// <summary>What a launch still has to do given the license held and the folders' reading.</summary>
        /// <param name="license">The license already held, if any.</param>
        /// <param name="change">How that license reads against its key file.</param>
        /// <param name="lacksManaged">Whether no managed key file governs the license.</param>
        /// <param name="managedRequired">Whether the managed folder's file asks to require a key.</param>
        /// <param name="hasKeys">Whether there are keys to offer at all.</param>
        public static LicenseLaunchStep LaunchStep(
            License? license,
            LicenseKeyChange change,
            bool lacksManaged,
            bool managedRequired,
            bool hasKeys
        ) {
            var takeOver = false;
            if (license is not null) {
                // Changed falls through to the keys on offer, so a changed key is replaced by
                // activation.
                switch (change) {
                    case LicenseKeyChange.Unchanged:
                        // While a managed file governs it the license keeps the machine.
                        // Otherwise a key-file license falls through to the keys on offer,
                        // and a manual one is taken over, after activating a key where the
                        // requirement is on.
                        if (!lacksManaged) {
                            return LicenseLaunchStep.None;
                        }
                        if (license.ActivatedByKeyFile) {
                            // A key-file license with no managed file is re-offered the keys,
                            // which now lead with its own key.
                            break;
                        }
                        if (!managedRequired) {
                            return LicenseLaunchStep.TakeOver;
                        }
                        takeOver = true;
                        break;
                    case LicenseKeyChange.Removed:
                        return LicenseLaunchStep.Release;
                }
            }

            if (hasKeys) {
                return takeOver
                    ? LicenseLaunchStep.ActivateTakingOver
                    : LicenseLaunchStep.Activate;
            }
            // With no keys, a pending takeover still happens; otherwise nothing is left to do.
            return takeOver ? LicenseLaunchStep.TakeOver : LicenseLaunchStep.None;
        }
    }
}
