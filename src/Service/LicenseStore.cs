using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DrataFen.Source.Service {
    internal sealed record LicenseActivation(
        LicenseActivationKind Kind,
        string ContactEmail = "",
        int Code = 0
    ) {
        public bool IsSuccess => Kind == LicenseActivationKind.Success;
        /// <summary>
        /// Network and generic failures are the ones that may succeed if tried again.
        /// </summary>
        public bool IsTransient => Kind is LicenseActivationKind.Network or LicenseActivationKind.Failed;
        /// `null` on success.
        public LicenseFailure? Failure => Kind switch {
            LicenseActivationKind.Success => null,
            LicenseActivationKind.OutOfSeats => new(LicenseFailureKind.OutOfSeats),
            LicenseActivationKind.Expired => new(LicenseFailureKind.Expired),
            LicenseActivationKind.InvalidKey => new(LicenseFailureKind.InvalidLicense),
            LicenseActivationKind.BuildRemoved => new(LicenseFailureKind.UpdateRequired),
            LicenseActivationKind.Network => new(LicenseFailureKind.Network),
            LicenseActivationKind.CannotSaveShared => new(LicenseFailureKind.CannotSaveShared),
            LicenseActivationKind.CannotSaveUser => new(LicenseFailureKind.CannotSave),
            _ => Code switch {
                100 => new(LicenseFailureKind.DeviceUnavailable),
                200 => new(LicenseFailureKind.InvalidResponse),
                _ => new LicenseFailure(LicenseFailureKind.Server, Code)
            }
        };
    }

    /// Talks to the license server about this computer's license, and keeps an ear
    /// out for key files dropped onto the machine (`LicenseKeyActivation`).
    ///
    /// It checks again roughly once an hour while the app is running.
    internal sealed partial class LicenseStore: INotifyPropertyChanged {
        public static LicenseStore Shared { get; } = new();

        public const string ClientId = "2";

        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        private readonly Uri baseUri;
        private readonly HttpClient client;
        private readonly string build;
        private long? lastCheck;
        private DispatcherTimer? timer;
        private int activations;

        private LicenseStore() {
            // Formatted invariantly so the build header never depends on the user's culture.
            build = LicenseFiles.AppBuild.ToString(System.Globalization.CultureInfo.InvariantCulture);
            key = "";
            baseUri = new Uri("https://licensing.example/v1/licenses/");
            // Redirects and cookies are off, and the overall timeout caps a request at 45 seconds
            // including the connect.
            client = new HttpClient(
                new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(30) }
            ) { Timeout = TimeSpan.FromSeconds(45) };
            // Expired files are cleared before loading, so the first load already sees the same
            // files a later reload would.
            LicenseFiles.ForgetExpiredIfReplaced();
            var loaded = LicenseFiles.LoadLicense();
            license = loaded?.Item1;
            location = loaded?.Item2;
            // Before any license exists, the policy kept from earlier is applied.
            policy = license?.Policy ?? LicenseFiles.KeptPolicy();
            LicensePolicy.SetCurrent(policy);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action? LicenseChanged;
        public event Action? PolicyChanged;
        private License? license;
        public License? License {
            get => license;
            private set => Set(ref license, value);
        }

        private LicenseLocation? location;
        public LicenseLocation? Location {
            get => location;
            private set => Set(ref location, value);
        }

        private LicensePolicy policy;
        public LicensePolicy Policy {
            get => policy;
            private set => Set(ref policy, value);
        }

        public bool IsTrial => license == null;
        public bool IsManagedByKeyFile => license?.ActivatedByKeyFile ?? false;
        /// When your company key file is filling a seat, or holds one in reserve.
        public bool IsManaged => IsManagedByKeyFile
            || (LicenseKeyActivation.ManagedKey is {} file
                && !LicenseFiles.LacksManagedLicense(file, license));
        public int ActivationsByHand { get; private set; }

        private bool isBusy;
        public bool IsBusy {
            get => isBusy;
            private set => Set(ref isBusy, value);
        }
        /// Why the last attempt to add a license failed.
        private string? problem;
        public string? Problem {
            get => problem;
            private set => Set(ref problem, value);
        }
        private bool isOutOfSeats;
        public bool IsOutOfSeats {
            get => isOutOfSeats;
            private set => Set(ref isOutOfSeats, value);
        }
        private string key;
        public string Key {
            get => key;
            set => Set(ref key, value);
        }

        /// The headers every request carries.
        public IReadOnlyList<(string, string)> ServerHeaders {
            get {
                var headers = new List<(string, string)> { ("X-Client", ClientId), ("X-App-Build", build) };
                if (license is {} current) headers.Add(("X-License-Sign", Encoded(current.Sign)));
                return headers;
            }
        }

        public void Check(bool always = false) {
            // While a key file blocks activation, a recheck is allowed every minute instead of
            // every hour.
            var interval = LicenseKeyActivation.IsBlocked ? TimeSpan.FromMinutes(1) : CheckInterval;
            var now = Stopwatch.GetTimestamp();
            // The ten seconds of slack let a one-minute timer tick that lands just short of the
            // interval still count, so an hourly check doesn't slip by a whole tick.
            if (!always && lastCheck is {} previous
                && Stopwatch.GetElapsedTime(previous, now) < interval - TimeSpan.FromSeconds(10)) return;
            lastCheck = now;
            LicenseKeyActivation.CheckKeyFiles();
        }

        public void Start() {
            if (timer != null) return;
            timer = new() {
                Interval = TimeSpan.FromMinutes(1)
            };
            timer.Tick += (_, _) => Check();
            timer.Start();
            // The first check runs at once rather than after the first tick.
            Check(always: true);
        }

        /// Accepts a license key. If the seats are already full this says so.
        public async Task Activate() {
            var typed = Key.Trim();
            // Asked of the file itself rather than of what we remember about it, so that
            // a key file someone removed without the app noticing still can't block this.
            LicenseKeyActivation.ReloadManagedKey();
            if (LicenseKeyActivation.ManagedKey is {} managedKey) {
                // Typing the company key by hand activates through the key file instead of
                // registering it as a personal license.
                if (LicenseKeyFile.IsSameKey(managedKey.Key, typed)) {
                    Key = "";
                    LicenseKeyActivation.ActivateByHand();
                    return;
                }
                // Decided from the same file the error would then be read off, so
                // knowing which refusal it is can never come out different.
                if (managedKey.IsRequired) {
                    LicenseKeyActivation.ShowRefusal();
                    return;
                }
            }
            // A key-file activation in progress is waited for first; if it produced a license, the
            // typed key is not registered on top of it.
            if (LicenseKeyActivation.IsBusy) {
                await LicenseKeyActivation.Idle();
                if (license != null) return;
            }
            if (IsBusy) return;
            Problem = null;
            IsOutOfSeats = false;
            if (typed.Length == 0) {
                Problem = new LicenseFailure(LicenseFailureKind.EmptyKey).Text;
                return;
            }
            // The counter is raised for the length of the registration only, so it is non-zero
            // only while a typed key is being registered.
            ActivationsByHand++;
            var activation = await Register(typed, LicenseLocation.User, false);
            ActivationsByHand--;
            if (activation.IsSuccess) Key = "";
            else {
                Problem = activation.Failure?.Text;
                // Out-of-seats is kept separately from the message so it can be shown on its own.
                IsOutOfSeats = activation.Kind == LicenseActivationKind.OutOfSeats;
            }
        }

        /// Unlinks your personal license from this computer, via your account, so
        /// that you can move it or give it away.
        public async Task Deactivate() {
            if (license is not {} current || IsBusy) return;
            IsBusy = true;
            Problem = null;
            IsOutOfSeats = false;
            try {
                var result = (await Send(Request(HttpMethod.Delete, "devices", current.Sign))).Failure;
                // A license the server no longer recognises is still removed here, since there is
                // nothing left to release; any other failure keeps it.
                if (result != null && result.Kind != LicenseFailureKind.InvalidLicense) throw result;
                RemoveLicense();
            } catch (LicenseFailure error) {
                Problem = error.Text;
            } finally {
                IsBusy = false;
            }
        }

        /// Takes this computer off your account in the background, without waiting
        /// for an answer.
        public void Unregister(License registered) => Task.Run(async () => {
            // Only a missing answer is logged; a failure the server reports is ignored.
            try { await Send(Request(HttpMethod.Delete, "devices", registered.Sign)); }
            catch (LicenseFailure) { Log("not unregistered, as licensing.example didn't answer"); }
        });

        public void CheckDevice() => _ = CheckDeviceAsync();

        private void ApplyPolicy(LicensePolicy sent, string sign) {
            // From the same snapshot the server is asked about, so that a license picked
            // up or lost in between can't point the reply at the one being written, nor
            // the wrong file.
            if (license is not {} current || current.Sign != sign || Location is not {} at) return;
            // The license is only rewritten when the policy actually differs, but the kept policy
            // is always refreshed for its location.
            if (!Equals(current.Policy, sent)) SaveQuietly(current with { Policy = sent });
            LicenseFiles.KeepPolicy(sent, at);
            UpdatePolicy();
        }

        /// Persists updated license data, such as a changed policy.
        private void SaveQuietly(License updated) {
            // A shared license is only written when the shared file still holds the same sign, so
            // one replaced meanwhile isn't overwritten.
            if (Location is not {} location
                || (location == LicenseLocation.Shared && !LicenseFiles.SharedLicenseHolds(updated.Sign)))
                return;
            try { LicenseFiles.WriteLicense(updated, location); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { }
            License = updated;
            UpdatePolicy();
        }

        /// Forgets your own license here, whether it was picked up from a key file or
        /// entered directly. If there was no supporting file to begin with, it was
        /// never yours to remove, so nothing more is done.
        public void RemoveLicense() {
            if (Location is not {} location) return;
            // A shared license whose file no longer holds it isn't deleted; reloading just picks
            // up whatever replaced it.
            if (location == LicenseLocation.Shared && license is {} shared && !LicenseFiles.SharedLicenseHolds(shared.Sign)) {
                Reload();
                return;
            }
            if (!LicenseFiles.RemoveLicense(location)) Log("its file couldn't be removed");
            Reload();
            // When removing the shared license leaves a personal one in effect, that device is
            // checked with the server.
            if (license != null && Location == LicenseLocation.User && location == LicenseLocation.Shared) CheckDevice();
        }

        /// Re-reads both files and makes the result the active license, if it isn't
        /// already. This is what notices an update having swapped which file wins.
        public void Reload() {
            LicenseFiles.ForgetExpiredIfReplaced();
            var loaded = LicenseFiles.LoadLicense();
            // Reloading the same license from the same place raises no events.
            if (Equals(loaded?.Item1, license) && loaded?.Item2 == Location) return;
            SetLicense(loaded?.Item1, loaded?.Item2);
        }

        /// Removes your own license file and its kept policy while the shared license
        /// is the active one.
        public void DiscardUserLicense() {
            if (Location != LicenseLocation.Shared) return;
            LicenseFiles.RemoveLicense(LicenseLocation.User);
            LicenseFiles.KeepPolicy(null, LicenseLocation.User);
        }

        private void SetLicense(License? value, LicenseLocation? at) {
            // Compared by sign, so a license that only changed its policy updates the properties
            // without announcing a new license.
            var changed = value?.Sign != license?.Sign;
            License = value;
            // Without a license there is no location, whatever was passed.
            Location = value != null ? at : null;
            UpdatePolicy();
            if (!changed) return;
            OnPropertyChanged(nameof(IsTrial));
            LicenseChanged?.Invoke();
            LicenseKeyActivation.LicenseDidChange();
        }

        public void UpdatePolicy() {
            // With no license, the last kept policy applies instead.
            var target = license?.Policy ?? LicenseFiles.KeptPolicy();
            var changed = LicensePolicy.SetCurrent(target);
            Policy = target;
            // The listeners and the check timer only hear of a policy that actually changed.
            if (!changed) return;
            PolicyChanged?.Invoke();
            LicenseKeyActivation.UpdateCheckTimer();
        }

        private HttpRequestMessage Request(
            HttpMethod method, string path, string? sign = null, string query = "", JsonObject? body = null
        ) {
            // The sign travels twice, Base64-encoded and then escaped in the query, and again as a
            // header; the query string is only added when a sign is given, so a query without a
            // sign is dropped.
            var address = path + (sign == null ? "" : "?sign=" + Uri.EscapeDataString(Encoded(sign)) + query);
            var request = new HttpRequestMessage(method, new Uri(baseUri, address));
            // Every shared header except the sign is copied, so a request always carries the sign
            // it was built for rather than whatever license is current when it is sent.
            foreach (var (name, value) in ServerHeaders) {
                if (name != "X-License-Sign") request.Headers.TryAddWithoutValidation(name, value);
            }
            if (sign != null) request.Headers.TryAddWithoutValidation("X-License-Sign", Encoded(sign));
            if (body != null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            return request;
        }

        /// What answered, before any specific endpoint has been asked what it means.
        private sealed record Answer(int Status, JsonObject? Object) {
            public string? Message => Text(Object?["Message"])?.ToLowerInvariant();
            public int? Code => Object?["Code"] is JsonValue value && value.TryGetValue(out int code) ? code : null;

            public LicenseFailure? Failure {
                get {
                    // The server's message wins over the status, so an "expired" or "out_of_seats"
                    // answer is reported as such even with a success or error status.
                    return Message switch {
                        "expired" => new(LicenseFailureKind.Expired),
                        "out_of_seats" => new(LicenseFailureKind.OutOfSeats),
                        _ => Status switch {
                            >= 200 and < 300 when Object == null => new(LicenseFailureKind.InvalidResponse),
                            >= 200 and < 300 when Code is {} code and not (>= 200 and < 300) => new(LicenseFailureKind.Server, code),
                            >= 200 and < 300 => null,
                            400 or 401 or 403 or 404 => new(LicenseFailureKind.InvalidLicense),
                            406 => new(LicenseFailureKind.UpdateRequired),
                            _ => new(LicenseFailureKind.Server, Status)
                        }
                    };
                }
            }
        }

        /// Sends a prepared request and reads whatever answer came back as-is, whatever
        /// its status, rather than deciding here what may or may not go wrong.
        private async Task<Answer> Send(HttpRequestMessage request) {
            try {
                using (request)
                using (var response = await client.SendAsync(request)) {
                    var text = await response.Content.ReadAsStringAsync();
                    JsonObject? parsed = null;
                    // A body that isn't JSON, or is JSON but not an object, leaves the parsed
                    // object null instead of throwing; the status is still returned.
                    try { parsed = JsonNode.Parse(text) as JsonObject; }
                    catch (JsonException) { }
                    return new((int)response.StatusCode, parsed);
                }
            } catch (Exception error)
                when (error is HttpRequestException or TaskCanceledException or IOException)
            {
                throw new LicenseFailure(LicenseFailureKind.Network);
            }
        }

        private static string? Text(JsonNode? node) => (node as JsonValue)?.TryGetValue(out string? value) == true ? value : null;

        private static string Encoded(string sign) => Convert.ToBase64String(Encoding.UTF8.GetBytes(sign));

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = "") {
            // Setting an equal value raises no change notification.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(name);
        }
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));

        private static void Log(string line) => LicenseFiles.Log(line);
    }
}
