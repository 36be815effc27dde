using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DrataFen.Source.Remote;
using DrataFen.Source.Windows.Layout;
using DrataFen.Source.Windows.Settings;

namespace DrataFen.Source.Service
{
    // Activates the license key files admins deploy.
    internal static class LicenseKeyActivation
    {
        // Set once Prepare has run.
        private static bool didPrepare;

        // Set once StartIfNeeded has been asked to start.
        private static bool didStart;

        // Set when the launch decided to take over with the managed key.
        private static bool takesOver;

        // The managed key the admin was told made DrataFen take over, so the same key isn't reported again
        // until it changes.
        private static LicenseKeyFile takenOverBy;

        // Open while the admin's license hasn't been activated yet, so the launch stays closed
        // rather than running with the wrong license; see BlocksLaunch.
        private static LicenseActivationWindow blockWindow;

        // What Activate hit while the launch was blocked, shown under the progress.
        private static Failure blockFailure;

        /// <summary>
        /// Ticks every minute while the block window is open; null otherwise.
        /// </summary>
        private static DispatcherTimer blockTimer;

        // Ticks of the block timer since the last failure.
        private static int blockTicks;

        // Set when the user quits the blocked launch.
        private static bool quitsBlockedLaunch;

        /// <summary>
        /// The rest of StartIfNeeded, held until the block ends; null when the launch isn't
        /// blocked.
        /// </summary>
        private static Action afterBlock;

        // Set once a failure has been shown, so later ones only go to the log.
        private static bool didNotify;

        // Whether a license was there at the last check.
        private static bool hadLicense;

        // Keeps the timer that rechecks the license while a key file manages it.
        private static DispatcherTimer checkTimer;

        // Keeps the timer that watches both key files for a change or a new key.
        // Polling, rather than a watcher callback, keeps the work on the UI thread.
        private static DispatcherTimer keyFileTimer;

        /// <summary>
        /// Actions that run once no activation is pending or running, in the order queued.
        /// </summary>
        private static readonly List<Action> waitingForIdle = [];

        /// <summary>
        /// The key that failed and the first failing result for it.
        /// </summary>
        private sealed record Failure(string Key, LicenseActivation Result);

        // Whether the launch's activation hasn't finished yet.
        public static bool IsPending { get; private set; }

        // Whether an activation is running right now.
        public static bool IsActivating { get; private set; }

        // Whether DrataFen is closed while the admin's key is being activated.
        public static bool IsBlocking { get; private set; }

        // The managed key the admin deployed, null when there is none.
        public static LicenseKeyFile ManagedKey { get; private set; }

        private static LicenseStore Store => LicenseStore.Shared;

        /// <summary>
        /// Busy from the launch's pending activation until every activation has finished.
        /// </summary>
        public static bool IsBusy => IsActivating || IsPending;

        // Whether a required managed license is missing.
        public static bool IsBlocked => (ManagedKey?.IsRequired ?? false) && LacksManagedLicense;

        // Whether DrataFen should stay closed, which is just IsBlocking unless a managed license activation is still pending.
        public static bool BlocksLaunch => IsBlocking || (IsPending && IsBlocked);

        // Whether there is a managed key but the current license isn't its.
        public static bool LacksManagedLicense
        {
            get
            {
                LicenseKeyFile managed = ManagedKey;
                return managed != null && LicenseFiles.LacksManagedLicense(managed, Store.License);
            }
        }

        // Rereads the managed key.
        public static void ReloadManagedKey()
        {
            ManagedKey = LicenseFiles.ManagedKeyFile(LicenseFiles.Quiet);
        }

        // Whether the takeover alert was already shown for the current managed key.
        private static bool DidTakeOver
        {
            get
            {
                LicenseKeyFile managed = ManagedKey;
                return managed != null && takenOverBy != null && managed.AsksSame(takenOverBy);
            }
        }

        // Whether there's nothing for this launch to do.
        private static bool IsSatisfied
        {
            get
            {
                // Any activation done by hand satisfies the launch, whatever the key files say.
                return Store.ActivationsByHand > 0 || (Store.License is { } license &&
                    (KeyFileChange(license) == LicenseKeyChange.Unchanged) && !LacksManagedLicense);
            }
        }

        // Runs once before the launch's activation: picks the managed key up from disk, notes whether a license
        // was there, releases a license whose key file is gone, and decides whether the launch takes over or activates.
        public static void Prepare()
        {
            if (didPrepare)
            {
                return;
            }
            didPrepare = true;
            ManagedKey = LicenseFiles.ManagedKeyFile(LicenseFiles.Log);
            hadLicense = Store.License != null;

            LicenseLaunchStep step = LaunchStep();
            if (step == LicenseLaunchStep.Release && Store.License is { } removed)
            {
                Release(removed);
                // Releasing can leave a license in place, for example one from the other location.
                // Then this launch neither activates nor takes over.
                if (Store.License != null)
                {
                    return;
                }
                // Recomputed because the release changed the store's license.
                step = LaunchStep();
            }
            switch (step)
            {
                case LicenseLaunchStep.TakeOver:
                    takesOver = true;
                    break;
                case LicenseLaunchStep.Activate:
                    IsPending = true;
                    break;
                case LicenseLaunchStep.ActivateTakingOver:
                    takesOver = true;
                    IsPending = true;
                    break;
            }
        }

        // Just where the launch stands.
        private static LicenseLaunchStep LaunchStep()
        {
            License license = Store.License;
            return LicenseKeyRules.LaunchStep(license,
                license == null ? LicenseKeyChange.Unchanged : KeyFileChange(license),
                LacksManagedLicense, ManagedKey?.IsRequired ?? false,
                LicenseFiles.PreinstalledKeys(LicenseFiles.Log).Count > 0);
        }

        // Called after the store has read the licenses and the policy; activates key files, or leaves DrataFen alone,
        // depending on that.
        public static void StartIfNeeded(Action finished = null)
        {
            Prepare();
            if (didStart)
            {
                finished?.Invoke();
                return;
            }
            didStart = true;
            UpdateCheckTimer();
            WatchKeyFiles();

            // Nothing to activate now; a takeover still runs once the launch's own work is done.
            if (!IsPending)
            {
                finished?.Invoke();
                if (takesOver)
                {
                    AfterLaunch(TakeOver);
                }
                return;
            }
            // A required managed license is missing, so activation waits for BlockUntilActivated.
            if (IsBlocked)
            {
                // DrataFen stays closed until BlockUntilActivated has run this.
                afterBlock = () =>
                {
                    // IsPending is cleared before finished runs, so callers see the launch as
                    // done.
                    IsPending = false;
                    finished?.Invoke();
                    RunWaiting();
                };
                return;
            }

            List<PreinstalledLicenseKey> keys = KeysToActivate();
            // No key files to try, so the launch finishes at once.
            if (keys.Count == 0)
            {
                IsPending = false;
                finished?.Invoke();
                RunWaiting();
                return;
            }
            Activate(keys, failure =>
            {
                IsPending = false;
                finished?.Invoke();
                RunWaiting();
                if (failure != null)
                {
                    Present(failure);
                }
            });
        }

        // Called during launch, once the store is in its final state.
        // Closed while there is a managed key but no managed license to honor it;
        // returns false when the user quits instead.
        public static bool BlockUntilActivated()
        {
            // afterBlock is only set when StartIfNeeded found the launch blocked. Without it there
            // is nothing to wait for, and the launch goes on.
            var block = afterBlock;
            if (block == null)
            {
                return true;
            }
            // Cleared before anything runs, so a second call returns true at once.
            afterBlock = null;
            ReloadManagedKey();
            if (IsBlocked)
            {
                IsBlocking = true;
                if (takesOver && ManagedKey is { } key)
                {
                    takenOverBy = key;
                    ShowTakeoverAlert(key.Key);
                }
                StartBlockTimer();
                LicenseActivationWindow block2 = new(QuitBlockedLaunch);
                blockWindow = block2;
                RefreshBlock();
                // RefreshBlock may already have closed the window, either because the block no
                // longer applies or because the activation finished at once. ShowDialog is only
                // reached while the window is still open.
                if (blockWindow != null)
                {
                    // Modal, so the launch doesn't continue until the window closes.
                    block2.ShowDialog();
                }
                // The teardown runs whether the window was closed by success or by quitting. It
                // leaves no block state behind for a later launch check.
                blockWindow = null;
                blockTimer?.Stop();
                blockTimer = null;
                blockFailure = null;
                IsBlocking = false;
                if (quitsBlockedLaunch)
                {
                    return false;
                }
            }
            // Runs the work StartIfNeeded deferred: clears IsPending, reports finished and runs
            // what waited for idle. This happens only after the block is over.
            block();
            // The block may have ended without a license that satisfies the launch, so the key
            // files are tried once more.
            if (!IsSatisfied)
            {
                TryAgain();
            }
            return true;
        }

        private static void QuitBlockedLaunch()
        {
            quitsBlockedLaunch = true;
            LicenseActivationWindow block = blockWindow;
            blockWindow = null;
            block?.CloseFromCode();
        }

        private static void RefreshBlock()
        {
            LicenseActivationWindow block = blockWindow;
            if (block == null)
            {
                return;
            }
            ReloadManagedKey();
            if (!IsBlocked || ManagedKey is not { } key)
            {
                blockWindow = null;
                block.CloseFromCode();
                return;
            }
            // A failure belongs to one key; if the managed key has changed since, the failure no
            // longer applies and a new activation starts.
            if (blockFailure != null && blockFailure.Key != key.Key)
            {
                blockFailure = null;
            }
            if (!IsActivating && blockFailure == null)
            {
                ActivateBlocked(key);
                // Activate's completion can run before this call returns and close the window
                // through RefreshBlock. In that case the window must not be filled in.
                if (blockWindow == null)
                {
                    return;
                }
            }
            string contact = Locale.Localized("LicenseRequirement");
            List<LicenseActivationButton> buttons = [];
            if (blockFailure is { } failure)
            {
                buttons.Add(new LicenseActivationButton(Locale.Localized("TryAgain"), () =>
                {
                    blockFailure = null;
                    RefreshBlock();
                }));
                // The owner can only be mailed when the server returned a contact address.
                if (failure.Result.ContactEmail.Length > 0)
                {
                    buttons.Add(new LicenseActivationButton(Locale.Localized("LicenseEmailOwner"), () => EmailLicenseOwner(failure.Result.ContactEmail, failure)));
                }
                if (failure.Result.Kind == LicenseActivationKind.Expired)
                {
                    buttons.Add(new LicenseActivationButton(Locale.Localized("LicenseDownloadOldBuild"), () => DownloadBuild(key.Key)));
                }
                else if (failure.Result.Kind == LicenseActivationKind.BuildRemoved)
                {
                    buttons.Add(new LicenseActivationButton(Locale.Localized("LicenseDownloadDrataFen"), () => DownloadBuild(key.Key)));
                }
                buttons.Add(new LicenseActivationButton(Locale.Localized("Quit"), QuitBlockedLaunch));
                block.SetContent(
                    string.Format(Locale.Localized("LicenseActivateKey"), LicenseKeyFile.Masked(key.Key)),
                    Reason(failure.Result) + "\n\n" + Locale.JoinSentences([contact, Locale.Localized("LicenseTriesAgain")]),
                    false, buttons);
            }
            else
            {
                buttons.Add(new LicenseActivationButton(Locale.Localized("Quit"), QuitBlockedLaunch));
                block.SetContent(
                    string.Format(Locale.Localized("LicenseActivatingKey"), LicenseKeyFile.Masked(key.Key)),
                    contact, true, buttons);
            }
        }

        private static void ActivateBlocked(LicenseKeyFile managed)
        {
            Activate(
            [
                new(LicenseLocation.Shared, managed.Key)
            ],
            failure =>
            {
                blockFailure = failure;
                blockTicks = 0;
                RefreshBlock();
            });
        }

        // Checks the block again every minute.
        private static void StartBlockTimer()
        {
            blockTicks = 0;
            DispatcherTimer timer = new()
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            timer.Tick += (_, _) => BlockTick();
            timer.Start();
            blockTimer = timer;
        }

        private static void BlockTick()
        {
            if (blockWindow == null || IsActivating)
            {
                return;
            }
            LicenseKeyFile key = ManagedKey;
            ReloadManagedKey();
            // The shared license file may already hold the managed key for one of this device's
            // IDs, written outside this process. In that case the store reloads and adopts it
            // instead of activating again.
            if (IsBlocked && ManagedKey is { } managed && LicenseFiles.ReadLicense(LicenseLocation.Shared) is { } next &&
                LicenseDevice.Ids.Contains(next.DeviceID) && LicenseKeyFile.IsSameKey(managed.Key, next.LicenseKey))
            {
                Store.Reload();
                Store.CheckDevice();
            }
            // Compares by reference against the key held before the reload. When the block no
            // longer applies or the key differs, the old failure is dropped and the window is
            // refreshed or closed.
            if (!IsBlocked || ManagedKey != key)
            {
                blockFailure = null;
                RefreshBlock();
                return;
            }
            // With no failure shown, each tick refreshes, which starts an activation when none is
            // running.
            if (blockFailure == null)
            {
                RefreshBlock();
                return;
            }
            blockTicks++;
            // A transient failure is retried on the next tick, one minute later. Any other failure
            // stays on screen for 15 ticks, about fifteen minutes, before the block activates
            // again.
            if (blockFailure.Result.IsTransient || blockTicks >= 15)
            {
                blockFailure = null;
                RefreshBlock();
            }
        }

        private static void DownloadBuild(string key)
        {
            LicensePages.Open(
                "https://releases.example/release/app?client=2&license_key=" + Uri.EscapeDataString(key.Trim()));
        }

        private static void ShowTakeoverAlert(string key)
        {
            // Cleared so the takeover alert is shown at most once per launch. It is skipped when
            // there was no licensed key to replace.
            takesOver = false;
            if (string.IsNullOrEmpty(Store.License?.LicenseKey))
            {
                return;
            }
            AlertWindow.Show(Owner(), Locale.Localized("LicenseManagedTitle"),
                string.Format(Locale.Localized("LicenseTakeoverMessage"), LicenseKeyFile.Masked(key)),
                [new AlertButton(Locale.Localized("OK"), null, true)]);
        }

        // Activates the managed key in place of the current license, once per key.
        private static void TakeOver()
        {
            ReloadManagedKey();
            // Each managed key takes over only once; DidTakeOver compares with the key last
            // reported.
            if (ManagedKey is not { } managed || DidTakeOver)
            {
                return;
            }
            // Leaves the work to whatever activation or block is in progress.
            if (IsSatisfied || IsBusy || IsBlocking)
            {
                return;
            }
            // Recorded before activating, so a failed activation doesn't repeat the takeover alert
            // on the next check.
            takenOverBy = managed;
            ShowTakeoverAlert(managed.Key);
            WhenIdle(() =>
            {
                // Rechecked because the state may have changed while waiting for idle.
                if (IsSatisfied || IsBlocking)
                {
                    return;
                }
                Activate([new(LicenseLocation.Shared, managed.Key)], failure =>
                {
                    if (failure != null)
                    {
                        Present(failure);
                    }
                });
            });
        }

        // Tells about a device report that came back refused while a managed key is in place.
        public static void ShowRefusal()
        {
            LicenseKeyFile managedKey = ManagedKey;
            if (managedKey == null)
            {
                return;
            }
            AlertWindow.Show(Owner(), Locale.Localized("LicenseManagedTitle"),
                string.Format(Locale.Localized("LicenseRefusalMessage"), LicenseKeyFile.Masked(managedKey.Key)),
                [new AlertButton(Locale.Localized("OK"), null, true)]);
        }

        // Activates the admin's managed license immediately instead of waiting for the watcher.
        public static void ActivateByHand()
        {
            WhenIdle(TryAgain);
        }

        // Called when the key files change; releases, activates or takes over depending on how the
        // current license stands against them.
        public static void CheckKeyFiles()
        {
            if (IsBusy || IsBlocking)
            {
                // While an activation or block is running, only the device check runs. The key
                // files are looked at again on a later call.
                Store.CheckDevice();
                return;
            }
            ReloadManagedKey();
            UpdateCheckTimer();
            if (Store.License is { } cached)
            {
                // Reloads only when the shared license on disk no longer matches the cached one's
                // signature.
                if (Store.Location == LicenseLocation.Shared && !LicenseFiles.SharedLicenseIs(cached.Sign))
                {
                    Store.Reload();
                }
            }
            else
            {
                Store.Reload();
            }
            License license = Store.License;
            if (license == null)
            {
                // Forget the policy of a key file that's gone.
                foreach (LicenseLocation location in new[] { LicenseLocation.Shared, LicenseLocation.User })
                {
                    if (LicenseFiles.KeyFileState(location, LicenseFiles.Quiet).Kind == LicenseKeyFileKind.Removed)
                    {
                        LicenseFiles.KeepPolicy(null, location);
                    }
                }
                Store.UpdatePolicy();
                ActivateQuietly();
                return;
            }
            switch (KeyFileChange(license))
            {
                case LicenseKeyChange.Unchanged:
                    Store.CheckDevice();
                    if (LacksManagedLicense)
                    {
                        // A license that came from a key file, or one already taken over by a
                        // required key, is reactivated quietly. The takeover alert is not shown
                        // again.
                        if (license.ActivatedByKeyFile || DidTakeOver && (ManagedKey?.IsRequired ?? false))
                        {
                            ActivateQuietly();
                        }
                        else
                        {
                            AfterLaunch(TakeOver);
                        }
                    }
                    return;
                case LicenseKeyChange.Changed:
                    Store.CheckDevice();
                    ActivateQuietly();
                    break;
                case LicenseKeyChange.Removed:
                    Release(license);
                    ActivateQuietly();
                    break;
            }
        }

        // Subscribed to the store's change notification; activates the managed key again when the license
        // that was there went away.
        public static void LicenseDidChange()
        {
            bool had = hadLicense;
            hadLicense = Store.License != null;
            UpdateCheckTimer();
            // The block window reflects license changes right away instead of on the next minute
            // tick.
            if (blockWindow != null && !IsActivating)
            {
                RefreshBlock();
            }
            // Acts only when a license that was there has just gone away, and only after Prepare.
            // It stays out of the way of running activations and the block.
            if (Store.License != null || !had || !didPrepare || IsBusy || IsBlocking)
            {
                return;
            }
            ReloadManagedKey();
            if (ManagedKey == null)
            {
                return;
            }
            ActivateQuietly();
        }

        // The key files' state at the last check.
        private static LicenseKeyFileState[] keyFilesSeen = [];

        // Polls both key files every minute, and has the store check again whenever they change.
        private static void WatchKeyFiles()
        {
            keyFilesSeen = KeyFileStates();
            DispatcherTimer timer = new()
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            timer.Tick += (_, _) =>
            {
                // A busy tick leaves keyFilesSeen as it was, so the change is still picked up on a
                // later tick.
                if (IsBusy || IsBlocking || Store.IsBusy)
                {
                    return;
                }
                LicenseKeyFileState[] states = KeyFileStates();
                if (states.SequenceEqual(keyFilesSeen))
                {
                    return;
                }
                keyFilesSeen = states;
                Store.Check(always: true);
            };
            timer.Start();
            keyFileTimer = timer;
        }

        private static LicenseKeyFileState[] KeyFileStates()
            => [LicenseFiles.KeyFileState(LicenseLocation.Shared, LicenseFiles.Quiet),
                LicenseFiles.KeyFileState(LicenseLocation.User, LicenseFiles.Quiet)];

        // Runs a check every six hours while a key file manages the license or a managed key is there,
        // and stops the timer otherwise.
        public static void UpdateCheckTimer()
        {
            // Never starts before StartIfNeeded. It stops when neither a key file nor a managed
            // key governs the license.
            if (!didStart || (!Store.IsManagedByKeyFile && ManagedKey == null))
            {
                checkTimer?.Stop();
                checkTimer = null;
                return;
            }
            if (checkTimer != null)
            {
                return;
            }
            DispatcherTimer timer = new()
            {
                Interval = TimeSpan.FromHours(6)
            };
            timer.Tick += (_, _) =>
            {
                ReloadManagedKey();
                if (!Store.IsManagedByKeyFile && ManagedKey == null)
                {
                    // Stops its own timer once nothing is managed any more.
                    UpdateCheckTimer();
                    return;
                }
                Store.Check(always: true);
            };
            timer.Start();
            checkTimer = timer;
        }

        // Runs every key file that's there in the background; a failure is shown once,
        // and after that reported only in the log.
        private static void ActivateQuietly()
        {
            // Quiet activation never competes with another activation or the block, and does
            // nothing once satisfied.
            if (IsBusy || IsBlocking || IsSatisfied)
            {
                return;
            }
            List<PreinstalledLicenseKey> keys = KeysToActivate();
            if (keys.Count == 0)
            {
                return;
            }
            Activate(keys, failure =>
            {
                if (failure == null)
                {
                    return;
                }
                // Only the first failure is shown; later quiet failures go to the log in English.
                if (didNotify)
                {
                    LicenseFiles.Log("License key file: " + ReasonInEnglish(failure.Result));
                }
                else
                {
                    Present(failure);
                }
            });
        }

        // How this license's source stands against the key files.
        private static LicenseKeyChange KeyFileChange(License license)
            => LicenseKeyRules.Change(license, ManagedKey,
                Store.Location is { } location ? LicenseFiles.KeyFileState(location, LicenseFiles.Quiet) : null);

        // The activations to run, as the key rules order them.
        private static List<PreinstalledLicenseKey> KeysToActivate()
        {
            LicenseLocation? location = Store.Location;
            List<PreinstalledLicenseKey> files = LicenseFiles.PreinstalledKeys(LicenseFiles.Quiet);
            return LicenseKeyRules.KeysToActivate(
                files,
                ManagedKey,
                Store.License,
                location,
                location is { } loc ? LicenseFiles.KeyFileState(loc, LicenseFiles.Quiet) : null);
        }

        private static void Release(License license)
        {
            if (Store.Location is { } location)
            {
                LicenseFiles.KeepPolicy(null, location);
            }
            // The policy of the released license's location is forgotten before the license itself
            // is removed.
            Store.Unregister(license);
            Store.RemoveLicense();
        }

        public static void WhenIdle(Action block)
        {
            if (!IsBusy)
            {
                block();
                return;
            }
            waitingForIdle.Add(block);
        }

        // Completes once nothing activation related is running.
        public static Task Idle()
        {
            if (!IsBusy)
            {
                return Task.CompletedTask;
            }
            TaskCompletionSource completion = new();
            // Completed by RunWaiting once IsBusy turns false.
            waitingForIdle.Add(completion.SetResult);
            return completion.Task;
        }

        private static void RunWaiting()
        {
            // The queue is kept while busy and drained on the next call that finds things idle.
            if (IsBusy)
            {
                return;
            }
            // Copied before running, because a block such as TryAgain may queue itself again while
            // the list is walked.
            List<Action> waiting = waitingForIdle.ToList();
            waitingForIdle.Clear();
            foreach (Action block in waiting)
            {
                block();
            }
        }

        private static void Activate(List<PreinstalledLicenseKey> keys, Action<Failure> completion)
        {
            IsActivating = true;
            _ = Run();

            async Task Run()
            {
                Failure failure = await TryKeys(keys);
                // Cleared before completion runs, so the completion can start another activation
                // and RunWaiting sees the idle state.
                IsActivating = false;
                UpdateCheckTimer();
                completion(failure);
                RunWaiting();
            }
        }

        // Tries each key in turn, stops at the first activation that takes, and returns the first failure
        // when none does.
        private static async Task<Failure> TryKeys(List<PreinstalledLicenseKey> keys)
        {
            Failure failure = null;
            foreach (PreinstalledLicenseKey item in keys)
            {
                // Checked before every key, since an earlier attempt or another path may already
                // have licensed the device.
                if (IsSatisfied)
                {
                    // Something else already granted a license that covers this device.
                    return null;
                }
                if (item.Key.Length == 0)
                {
                    // An empty key counts as invalid without contacting the server. ??= keeps the
                    // first failure, which is the one reported.
                    failure ??= new(item.Key, new(LicenseActivationKind.InvalidKey, "", 0));
                    continue;
                }
                if (item.Location == LicenseLocation.Shared && !LicenseFiles.CanSaveSharedLicense())
                {
                    failure ??= new(item.Key, new(LicenseActivationKind.CannotSaveShared, "", 0));
                    continue;
                }
                // Captured before Register, because a successful registration changes the store's
                // location.
                LicenseLocation? replaced = Store.Location;
                LicenseActivation result = await Store.Register(item.Key, item.Location, quiet: true);
                if (result.IsSuccess)
                {
                    // The license that came from the user's own library is replaced.
                    if (replaced == LicenseLocation.User)
                    {
                        Store.DiscardUserLicense();
                    }
                    return null;
                }
                failure ??= new(item.Key, result);
            }
            return failure;
        }

        // Tries the key files again, after any activation that's running.
        public static void TryAgain()
        {
            if (IsSatisfied)
            {
                return;
            }
            if (IsActivating)
            {
                WhenIdle(TryAgain);
                return;
            }
            List<PreinstalledLicenseKey> keys = KeysToActivate();
            if (keys.Count == 0)
            {
                return;
            }
            Activate(keys, failure =>
            {
                if (failure != null)
                {
                    Present(failure);
                }
            });
        }

        // Runs the block on the dispatcher, after the launch's own work.
        private static void AfterLaunch(Action block)
        {
            // Does nothing when there is no application object.
            Application.Current?.Dispatcher.BeginInvoke(block);
        }

        private static void Present(Failure failure)
        {
            // Set before the alert is posted, so quiet failures arriving meanwhile go only to the
            // log.
            didNotify = true;
            AfterLaunch(() => ShowAlert(failure));
        }

        private static void ShowAlert(Failure failure)
        {
            // The alert is posted later, so success may have come in between.
            if (IsSatisfied)
            {
                // A retry before the alert could be shown still went through; tell no one.
                return;
            }
            // Another activation started after this failure. didNotify is reset so that
            // activation's failure can still be shown.
            if (IsActivating)
            {
                didNotify = false;
                return;
            }
            bool licensed = Store.License != null;
            bool managed = ManagedKey?.IsRequired ?? false;
            string reason = Reason(failure.Result);
            if (managed)
            {
                reason += "\n\n" + Locale.Localized("LicenseCantOpenUntilActivated");
            }
            else if (licensed)
            {
                reason += "\n\n" + Locale.Localized("LicenseKeepsCurrent");
            }
            List<AlertButton> buttons = [];
            if (failure.Result.IsTransient)
            {
                buttons.Add(new AlertButton(Locale.Localized("TryAgain"), TryAgain));
            }
            if (failure.Result.ContactEmail.Length > 0)
            {
                buttons.Add(new AlertButton(Locale.Localized("LicenseEmailOwner"), () => EmailLicenseOwner(failure.Result.ContactEmail, failure)));
            }
            if (failure.Result.Kind == LicenseActivationKind.Expired)
            {
                buttons.Add(new AlertButton(Locale.Localized("LicenseDownloadOldBuild"), () => DownloadBuild(failure.Key)));
            }
            else if (failure.Result.Kind == LicenseActivationKind.BuildRemoved)
            {
                buttons.Add(new AlertButton(Locale.Localized("LicenseDownloadDrataFen"), () => DownloadBuild(failure.Key)));
            }
            // Offering another key only makes sense with no license and no required managed key.
            if (!licensed && !managed)
            {
                buttons.Add(new AlertButton(Locale.Localized("LicenseTryAnotherKey"), () => AppSettingsWindow.ShowShared(Owner(), SettingsPane.License)));
            }
            // The default button. Without a license it keeps the free version.
            buttons.Add(new AlertButton(licensed || managed ? Locale.Localized("OK") : Locale.Localized("LicenseUseFreeVersion"), null, true));
            AlertWindow.Show(Owner(),
                string.Format(Locale.Localized("LicenseActivateKey"), LicenseKeyFile.Masked(failure.Key)),
                reason,
                buttons.ToArray());
        }

        private static Window Owner()
        {
            // Returns null when the main window isn't shown yet, so alerts during launch have no
            // owner.
            return (Application.Current?.MainWindow is { } window && window.IsVisible)
                ? window : null;
        }

        private static string Reason(LicenseActivation result)
        {
            return result.Kind switch
            {
                LicenseActivationKind.Network => Locale.Localized("LicenseNetwork"),
                LicenseActivationKind.OutOfSeats => Locale.Localized("LicenseReasonOutOfSeats"),
                LicenseActivationKind.Expired => Locale.Localized("LicenseReasonExpired"),
                LicenseActivationKind.InvalidKey => Locale.Localized("LicenseReasonInvalidKey"),
                LicenseActivationKind.BuildRemoved => Locale.Localized("LicenseReasonBuildRemoved"),
                LicenseActivationKind.CannotSaveShared => string.Format(Locale.Localized("LicenseCannotSaveShared"), LicenseFiles.SharedFolder),
                LicenseActivationKind.CannotSaveUser => Locale.Localized("LicenseCannotSave"),
                _ => Locale.Localized("LicenseReasonFailed"),
            };
        }

        // The reason as one sentence in English, for the log and the admin's mail.
        private static string ReasonInEnglish(LicenseActivation result)
        {
            return result.Kind switch
            {
                LicenseActivationKind.Network => "DrataFen couldn't reach the license server. Check your network connection and try again.",
                LicenseActivationKind.OutOfSeats => "All seats on this license are in use.",
                LicenseActivationKind.Expired => "This version of DrataFen was released after the license's updates ended.",
                LicenseActivationKind.InvalidKey => "This license key isn't valid.",
                LicenseActivationKind.BuildRemoved => "This build was removed from the registry. Update DrataFen and try again.",
                LicenseActivationKind.CannotSaveShared => "DrataFen couldn't save the license in " + LicenseFiles.SharedFolder + ".",
                LicenseActivationKind.CannotSaveUser => "DrataFen couldn't save the license on this PC.",
                _ => "DrataFen couldn't activate this license key.",
            };
        }

        private static void EmailLicenseOwner(string contactEmail, Failure failure)
        {
            string computer = ConnectionInfo.ComputerName;
            string lines = string.Join("\r\n",
                "DrataFen couldn't activate the license key on this PC.",
                "",
                "License key: " + LicenseKeyFile.Masked(failure.Key),
                "Reason: " + ReasonInEnglish(failure.Result),
                "PC: " + computer,
                "Windows: " + ConnectionInfo.System,
                "DrataFen: " + $"{Updates.Version} ({LicenseFiles.AppBuild})");
            LicensePages.Open("mailto:" + PercentEncoded(contactEmail, keeping: "@+")
                + "?subject=" + PercentEncoded("DrataFen activation failed on " + computer)
                + "&body=" + PercentEncoded(lines));
        }

        // Percent-encodes anything outside the URL's unreserved set, which keeps an email's quote marks,
        // brackets, and line breaks from ending or splitting its link.
        private static string PercentEncoded(string text, string keeping = "")
        {
            StringBuilder builder = new();
            foreach (byte value in Encoding.UTF8.GetBytes(text))
            {
                // Works on UTF-8 bytes, so every byte of 0x80 or above is always encoded. For
                // example, "é" becomes "%C3%A9", a space becomes "%20" and "\r\n" becomes
                // "%0D%0A". Only the unreserved characters and those passed in keeping pass
                // through, which is how "@" and "+" stay readable in the mailto address.
                if (value < 0x80 &&
                    ("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~".Contains((char)value)
                    || keeping.Contains((char)value)))
                {
                    builder.Append((char)value);
                }
                else
                {
                    builder.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
                }
            }
            return builder.ToString();
        }
    }
}
