using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DrataFen.Source.Service {
    /// The half of LicenseStore that asks the license server for a seat and about this
    /// computer's seat.
    internal sealed partial class LicenseStore {
        /// Registers this computer under `key` and keeps the license the server signs at
        /// `location`. Quiet registrations are the key files': their license is marked as
        /// activated by a key file.
        public async Task<LicenseActivation> Register(string key, LicenseLocation location, bool quiet) {
            activations++;
            IsBusy = true;
            try {
                // The best of this PC's IDs; without one there is nothing to register.
                if (LicenseDevice.Ids.FirstOrDefault() is not {} device) return new(LicenseActivationKind.Failed, Code: 100);
                var answer = await Send(Request(HttpMethod.Post, "devices",
                    body: new JsonObject { ["licenseKey"] = key, ["deviceID"] = device }));
                var data = answer.Object?["Data"] as JsonObject;
                if (answer.Failure is {} failure) {
                    Log("not registered " + LicenseKeyFile.Masked(key) + ": " + failure.Message);
                    // The license owner's address comes with a refusal, so they can be asked for a seat.
                    var contact = Text(data?["email"]) ?? "";
                    return failure.Kind switch {
                        LicenseFailureKind.OutOfSeats => new(LicenseActivationKind.OutOfSeats, contact),
                        LicenseFailureKind.Expired => new(LicenseActivationKind.Expired, contact),
                        LicenseFailureKind.InvalidLicense => new(LicenseActivationKind.InvalidKey, contact),
                        LicenseFailureKind.UpdateRequired => new(LicenseActivationKind.BuildRemoved, contact),
                        LicenseFailureKind.InvalidResponse => new(LicenseActivationKind.Failed, contact, 200),
                        _ => new(LicenseActivationKind.Failed, contact, answer.Code ?? answer.Status),
                    };
                }
                License? registered = null;
                try { registered = data?.Deserialize<License>(LicenseFiles.Json); }
                catch (JsonException) { }
                // Only a signed answer is a license.
                if (registered is not { Sign.Length: > 0 }) return new(LicenseActivationKind.Failed, Code: 200);
                registered = registered with {
                    LicenseKey = key,
                    DeviceID = device,
                    ActivatedByKeyFile = quiet,
                    Policy = LicensePolicy.From(data!["policy"]),
                };
                try { LicenseFiles.WriteLicense(registered, location); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) {
                    Log("registered " + LicenseKeyFile.Masked(key) + ", but not saved: " + error.Message);
                    return new(location == LicenseLocation.Shared ? LicenseActivationKind.CannotSaveShared : LicenseActivationKind.CannotSaveUser);
                }
                LicenseFiles.KeepPolicy(registered.Policy, location);
                Log("registered " + LicenseKeyFile.Masked(key) + (quiet ? " from a key file" : ""));
                // Read back from the files, so the license that wins is the one in force.
                Reload();
                UpdatePolicy();
                return new(LicenseActivationKind.Success);
            } catch (LicenseFailure) {
                return new(LicenseActivationKind.Network);
            } finally {
                if (--activations == 0) IsBusy = false;
            }
        }

        /// Asks the server whether this computer still holds its seat: a new policy is
        /// applied, and a license refused is given up.
        public async Task CheckDeviceAsync() {
            if (license is not {} current) return;
            Answer answer;
            try { answer = await Send(Request(HttpMethod.Get, "devices", current.Sign)); }
            catch (LicenseFailure error) {
                Log("not checked: " + error.Message);
                return;
            }
            switch (answer.Failure) {
                case null:
                    if (answer.Object?["Data"] is JsonObject data && LicensePolicy.InAnswer(data, out var sent))
                        ApplyPolicy(sent!, current.Sign);
                    return;
                case { Kind: LicenseFailureKind.Expired or LicenseFailureKind.InvalidLicense or LicenseFailureKind.OutOfSeats } refused:
                    // The answer is about the license it was asked for; one replaced meanwhile stays.
                    if (license?.Sign != current.Sign) return;
                    Log("refused: " + refused.Message);
                    // An expired shared license is recorded for this build and skipped from now
                    // on; any other refused license is removed.
                    if (refused.Kind == LicenseFailureKind.Expired && Location == LicenseLocation.Shared) {
                        LicenseFiles.KeepExpired(current);
                        Reload();
                    } else RemoveLicense();
                    LicenseKeyActivation.ShowRefusal();
                    return;
                case var failure:
                    Log("not checked: " + failure.Message);
                    return;
            }
        }
    }
}
