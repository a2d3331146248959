using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Policy;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Ignition;
using OBVERA.UserInterface;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace RalvoVo.ViewModels.Common
{
    /// <summary>
    /// Decides what happens before the main window appears: is the beta
    /// agreement still to be accepted, and is there a working Ignition session.
    ///
    /// Ignition login is driven from here rather than left to the first page
    /// that happens to need auth: the tokens are persisted either way, but the
    /// Reports and Achievements requests fail outright when no token is
    /// configured - so a cold start used to show empty report lists until the
    /// user navigated somewhere that triggered a login.
    /// </summary>
    internal partial class StartupGateViewModel : ViewModelBase
    {
        private readonly AppSettings _settings;
        private readonly IgnitionAuthService? _auth;
        private readonly IgnitionUserService? _users;
        private readonly IHttpClientFactory? _httpClientFactory;
        private readonly ILoggingService? _logger;

        [ObservableProperty]
        private bool _showAgreement;

        [ObservableProperty]
        private bool _showLogin;

        [ObservableProperty]
        private bool _agreementAccepted;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _hasReadAgreement;

        [ObservableProperty]
        private bool _canContinueOffline;

        [ObservableProperty]
        private bool _showDeviceCode;

        // The short code the user types in, shown big and copyable. Empty while
        // the browser-based sign-in is the one in progress.
        [ObservableProperty]
        private string _deviceUserCode = string.Empty;

        // Shown beneath the code in case copying it isn't convenient.
        [ObservableProperty]
        private string _deviceVerificationUri = string.Empty;

        // Once a sign-in attempt has failed, the code-based one is the better
        // suggestion - the browser hand-off is the usual cause on locked-down
        // machines, and entering a code on any device sidesteps it entirely.
        [ObservableProperty]
        private bool _suggestCodeSignIn;

        // Never displayed - the code the user sees is a different one, and is
        // not the part that grants the sign-in. Kept so the "open in a browser"
        // option still has somewhere to go.
        private string _deviceVerificationUriComplete = string.Empty;

        public string AgreementTitle
        {
            get { return "OBVERA2 Beta Agreement"; }
        }

        public string AgreementSubtitle
        {
            get { return "Version 2 - 29 November 2026"; }
        }

        public string AgreementText
        {
            get
            {
                return
                    "Please read this before using CalbeTor Song Manager 2 (\"OBVERA2\"). You have to accept\r\n" +
                    "it to use the software. If you do not accept it, close this window and OBVERA2 will exit.\r\n" +
                    "\r\n" +
                    "1. THIS IS BETA SOFTWARE\r\n" +
                    "\r\n" +
                    "OBVERA2 is an unfinished pre-release build made available for testing. It is not a finished\r\n" +
                    "product. It has defects, it can behave unpredictably, and features can change or vanish\r\n" +
                    "between builds. Do not use it for anything you cannot afford to lose.\r\n" +
                    "\r\n" +
                    "2. WHAT OBVERA2 DOES TO YOUR FILES\r\n" +
                    "\r\n" +
                    "OBVERA2 works on custom DLC (\"CDLC\") - .psarc files that were built or modified outside the\r\n" +
                    "game with community tooling. It does not load or manage official Rocksmith 2014 content,\r\n" +
                    "and official content is filtered out before it ever reaches the song list.\r\n" +
                    "\r\n" +
                    "OBVERA2 is not a read-only tool. In normal use it can:\r\n" +
                    "\r\n" +
                    "  - rewrite already-modified custom .psarc files in place when repairing, tagging,\r\n" +
                    "    renaming or rebuilding them, including unpacking and repacking the archive and\r\n" +
                    "    regenerating its contents;\r\n" +
                    "  - move, copy, rename, enable, disable and delete CDLC files in your Rocksmith 2014\r\n" +
                    "    folders, your DLC folder and any other folder you point it at;\r\n" +
                    "  - read and modify Rocksmith 2014 profile and save data, including your song lists;\r\n" +
                    "  - create, overwrite and delete its own caches, backups and working folders.\r\n" +
                    "\r\n" +
                    "Any of these can fail. A failure can leave a file corrupted, truncated, silently wrong or\r\n" +
                    "gone entirely. Bugs in pre-release builds have produced broken CDLC before and will again. Assume\r\n" +
                    "it can happen to you.\r\n" +
                    "\r\n" +
                    "Because OBVERA2 rewrites CDLC that has already been modified once, it inherits whatever was\r\n" +
                    "wrong with the file it was given. A CDLC that was broken, mistagged or built with an old\r\n" +
                    "toolkit before OBVERA2 touched it can still be broken afterwards.\r\n" +
                    "\r\n" +
                    "3. BACKUPS ARE YOUR RESPONSIBILITY\r\n" +
                    "\r\n" +
                    "Before using OBVERA2, make your own working backup of:\r\n" +
                    "\r\n" +
                    "  - your CDLC library,\r\n" +
                    "  - your Rocksmith 2014 installation folder,\r\n" +
                    "  - your Rocksmith 2014 profile and save files.\r\n" +
                    "\r\n" +
                    "Any backup OBVERA2 makes for you is a convenience, not a guarantee. Backups can be\r\n" +
                    "incomplete, can be overwritten by a later run, and can themselves be affected by a bug.\r\n" +
                    "Do not run OBVERA2 against the only copy of anything you care about. Verify that your\r\n" +
                    "backup actually restores before you rely on it.\r\n" +
                    "\r\n" +
                    "4. NO WARRANTY\r\n" +
                    "\r\n" +
                    "THE SOFTWARE IS PROVIDED \"AS IS\" AND \"AS AVAILABLE\", WITHOUT WARRANTY OF ANY KIND,\r\n" +
                    "EXPRESS OR IMPLIED. TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, THE DEVELOPERS\r\n" +
                    "AND CONTRIBUTORS DISCLAIM ALL WARRANTIES, INCLUDING ANY IMPLIED WARRANTIES OF\r\n" +
                    "MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, TITLE, ACCURACY AND\r\n" +
                    "NON-INFRINGEMENT. NO ONE WARRANTS THAT THE SOFTWARE WILL BE UNINTERRUPTED, SECURE,\r\n" +
                    "ERROR-FREE, OR THAT IT WILL NOT DAMAGE, CORRUPT OR DELETE YOUR DATA.\r\n" +
                    "\r\n" +
                    "5. LIMITATION OF LIABILITY\r\n" +
                    "\r\n" +
                    "TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, THE DEVELOPERS AND CONTRIBUTORS\r\n" +
                    "SHALL NOT BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, PUNITIVE OR\r\n" +
                    "EXEMPLARY DAMAGES, OR FOR ANY LOSS OR CORRUPTION OF DATA, LOSS OF CDLC OR MUSIC FILES,\r\n" +
                    "LOSS OF GAME PROGRESS, SAVES OR PROFILES, LOSS OF TIME, LOST PROFITS, BUSINESS\r\n" +
                    "INTERRUPTION, OR DAMAGE TO YOUR GAME INSTALLATION, OPERATING SYSTEM OR HARDWARE,\r\n" +
                    "ARISING OUT OF OR RELATING TO YOUR USE OF, OR INABILITY TO USE, THE SOFTWARE -\r\n" +
                    "EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGES, AND REGARDLESS OF THE LEGAL THEORY\r\n" +
                    "RELIED ON.\r\n" +
                    "\r\n" +
                    "THE TOTAL AGGREGATE LIABILITY OF THE DEVELOPERS AND CONTRIBUTORS FOR ALL CLAIMS\r\n" +
                    "RELATING TO THE SOFTWARE SHALL NOT EXCEED THE AMOUNT YOU PAID FOR IT, WHICH IS ZERO.\r\n" +
                    "\r\n" +
                    "Some jurisdictions do not allow the exclusion of certain warranties or the limitation of\r\n" +
                    "certain damages, so parts of sections 4 and 5 may not apply to you. Nothing in this\r\n" +
                    "agreement limits liability that cannot lawfully be limited, including liability for\r\n" +
                    "death or personal injury caused by negligence, or for fraud.\r\n" +
                    "\r\n" +
                    "6. ACCOUNT REQUIRED, AND UPDATES ARE MANDATORY\r\n" +
                    "\r\n" +
                    "For the duration of the beta:\r\n" +
                    "\r\n" +
                    "  - A CalbeTor account is required. You must sign in to use OBVERA2. Access to the\r\n" +
                    "    beta can be suspended or withdrawn at any time.\r\n" +
                    "  - Automatic updates are mandatory and cannot be turned off. OBVERA2 downloads updates in\r\n" +
                    "    the background and installs them automatically. Older builds may stop working\r\n" +
                    "    without notice, and you may be moved to a new build at any time.\r\n" +
                    "\r\n" +
                    "By accepting, you consent to OBVERA2 updating itself without asking again.\r\n" +
                    "\r\n" +
                    "7. DATA\r\n" +
                    "\r\n" +
                    "  - Crash and error reports are sent automatically to help fix defects. A report\r\n" +
                    "    contains technical diagnostics: the app version, your operating system and runtime\r\n" +
                    "    versions, basic device information, the error and its stack trace, and recent log\r\n" +
                    "    messages. Log messages and error text routinely contain file and folder paths from\r\n" +
                    "    your library, and on Windows those paths normally contain your account name.\r\n" +
                    "  - Reports do not include your CDLC files, song audio or album art, and OBVERA2 does not\r\n" +
                    "    attach your machine name, IP address or account name to them.\r\n" +
                    "  - You sign in through CalbeTor in your web browser. OBVERA2 never receives or stores\r\n" +
                    "    your password - only an access token, which is kept on this computer.\r\n" +
                    "  - Your library metadata stays on your machine, except where you explicitly use a\r\n" +
                    "    feature that sends it to CalbeTor Ignition, such as collection comparison.\r\n" +
                    "\r\n" +
                    "8. FEEDBACK\r\n" +
                    "\r\n" +
                    "Bug reports, suggestions and other feedback you send may be used to improve OBVERA2\r\n" +
                    "without restriction, obligation, credit or payment. Do not send anything you consider\r\n" +
                    "confidential.\r\n" +
                    "\r\n" +
                    "9. YOUR CONTENT AND THE LAW\r\n" +
                    "\r\n" +
                    "You are responsible for the files you manage with OBVERA2 and for having the right to use\r\n" +
                    "them. OBVERA2 grants you no rights to any game, song, recording or other content.\r\n" +
                    "\r\n" +
                    "Rocksmith is a trademark of Ubisoft Entertainment. OBVERA2 is an independent community\r\n" +
                    "project and is not affiliated with, endorsed, sponsored or supported by Ubisoft, Valve,\r\n" +
                    "Sony or any rights holder in the underlying music.\r\n" +
                    "\r\n" +
                    "10. THE BETA CAN END\r\n" +
                    "\r\n" +
                    "The beta, the update feed and any related services may be changed, suspended or shut\r\n" +
                    "down at any time without notice, and this build may stop functioning as a result.\r\n" +
                    "\r\n" +
                    "11. CHANGES TO THIS AGREEMENT\r\n" +
                    "\r\n" +
                    "These terms may be revised. When they are, you will be asked to accept the new version\r\n" +
                    "before continuing to use OBVERA2.\r\n" +
                    "\r\n" +
                    "12. OTHER TERMS THAT APPLY\r\n" +
                    "\r\n" +
                    "Using OBVERA2 requires a CalbeTor account, so the CalbeTor terms of service and\r\n" +
                    "privacy policy apply to you as well. They are published at https://calbetor.com/ and\r\n" +
                    "you should read them. By accepting this agreement you confirm you accept those too.\r\n" +
                    "\r\n" +
                    "This agreement covers the OBVERA2 software itself. The CalbeTor terms cover your\r\n" +
                    "account, the site, and anything you upload or download there. Where the two conflict\r\n" +
                    "about the software, this agreement controls.\r\n" +
                    "\r\n" +
                    "Any dispute about OBVERA2 is governed by the same law and courts as the CalbeTor terms\r\n" +
                    "of service.\r\n" +
                    "\r\n" +
                    "13. ACCEPTANCE\r\n" +
                    "\r\n" +
                    "By accepting, you confirm that you have read and understood this agreement and the\r\n" +
                    "CalbeTor terms of service, that you accept the risk of data loss described in\r\n" +
                    "sections 2 and 3, and that you have your own backups of everything OBVERA2 will touch.";
            }
        }

        public event Action? Completed;

        public event Action? Declined;

        /// <summary>
        /// Set only by Finish. It stays true once set, and is the way to tell that the gate
        /// finished during construction.
        /// </summary>
        public bool IsFinished { get; private set; }

        // Injectable so the startup flow can be exercised without a browser.
        internal Action<string> OpenUrl { get; set; } = ProcessHelper.OpenUrl;

        /// <summary>
        /// When no agreement is due and a session already exists, the constructor reaches Finish,
        /// so Completed fires before any handler can be attached. Callers have to check IsFinished
        /// right after construction as well as subscribing to Completed.
        /// </summary>
        public StartupGateViewModel(
            AppSettings settings,
            IgnitionAuthService? auth = null,
            IgnitionUserService? users = null,
            IHttpClientFactory? httpClientFactory = null,
            ILoggingService? logger = null,
            bool loggedOutForUpdate = false)
        {
            _settings = settings;
            _auth = auth;
            _users = users;
            _httpClientFactory = httpClientFactory;
            _logger = logger;

            // Surfaced as soon as the gate opens rather than waiting for the (long) login attempt
            // to time out - the agreement is already accepted by now, so this only tells the
            // user *why* the window is reappearing and what to do.
            if (loggedOutForUpdate)
            {
                // Only the message changes here. Whether the agreement or the login is shown is
                // still decided below, as on any start.
                StatusMessage = "This update needs you to sign in again so OBVERA2 can show your Ignition reports and achievements.";
            }

            // Returning here leaves ShowLogin false. The login step is reached only through
            // Accept, so sign-in never appears on top of an unaccepted agreement.
            if (ReleasePolicy.NeedsAgreement(_settings))
            {
                ShowAgreement = true;
                return;
            }

            MoveToLoginOrFinish();
        }

        [RelayCommand]
        private void Accept()
        {
            // Both the "read" and "accept" flags must be set. Otherwise the command quietly does
            // nothing and the agreement stays on screen.
            if (!AgreementAccepted || !HasReadAgreement)
            {
                return;
            }

            // Saved to file before moving on, so the acceptance is kept even if sign-in is then
            // abandoned or the app quits.
            _settings.AcceptedAgreementVersion = ReleasePolicy.AgreementVersion;
            _settings.SaveSettingsToFile();
            _logger?.Log(LogLevel.Information, $"Beta agreement v{ReleasePolicy.AgreementVersion} accepted.");

            ShowAgreement = false;
            MoveToLoginOrFinish();
        }

        [RelayCommand]
        private void Decline()
        {
            _logger?.Log(LogLevel.Information, "Beta agreement declined - exiting.");
            // Both Decline and Quit raise Declined. Whatever handles it decides how the app exits.
            Declined?.Invoke();
        }

        [RelayCommand]
        private void CancelSignIn()
        {
            // The flag is set before cancelling so the catch block of the running attempt already
            // sees it and reports "Sign-in cancelled." instead of treating the cancellation as a
            // timeout.
            _signInCancelledByUser = true;
            _signInCts?.Cancel();
        }

        private CancellationTokenSource? _signInCts;

        // Injectable so the device-code escalation can be exercised without a server.
        internal Func<CancellationToken, Task<bool>>? LoginOverride { get; set; }

        internal Func<CancellationToken, Task<DeviceCodeOffer?>>? DeviceStartOverride { get; set; }

        internal Func<DeviceCodeOffer, CancellationToken, Task<DeviceSignInResult>>? DeviceWaitOverride { get; set; }

        // Lets the "Copy code" control put the code on the clipboard without this class
        // needing to know it's sitting inside an Avalonia view.
        internal Func<string, Task>? CopyToClipboard { get; set; }

        private bool _signInCancelledByUser;

        // Tries the short-code sign-in. Gives up after fifteen minutes: the user is actively
        // watching the code, and finds out whether it worked by entering it on CalbeTor.
        [RelayCommand]
        private async Task SignInWithCode()
        {
            // A test override takes precedence over the real auth service. With neither, the
            // delegate is null.
            Func<CancellationToken, Task<DeviceCodeOffer?>>? start =
                DeviceStartOverride ??
                (_auth != null ? _auth.Device.StartAsync : (Func<CancellationToken, Task<DeviceCodeOffer?>>?)null);
            Func<DeviceCodeOffer, CancellationToken, Task<DeviceSignInResult>>? wait =
                DeviceWaitOverride ??
                (_auth != null ? _auth.Device.WaitForTokenAsync : (Func<DeviceCodeOffer, CancellationToken, Task<DeviceSignInResult>>?)null);

            // Without a device-flow source, the command does nothing and leaves the status message
            // as it is.
            if (start == null || wait == null)
            {
                return;
            }

            // The browser attempt is still listening for the same login if it later comes back,
            // and OBVERA would keep whatever token it got - looking rejected even though the code
            // signed in. Stop it so the window closes and the code is the thing in charge.
            _signInCts?.Cancel();

            IsBusy = true;
            // Reset on every attempt, so a cancel from an earlier attempt isn't taken as a cancel
            // of this one.
            _signInCancelledByUser = false;
            SuggestCodeSignIn = false;
            // The offline option is withdrawn while a new attempt runs. It comes back only if
            // ReportLoginFailureAsync finds CalbeTor unreachable again.
            CanContinueOffline = false;
            StatusMessage = "Getting a code from CalbeTor...";

            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            // Stored so CancelSignIn, and a later browser or code attempt, can cancel this
            // attempt. The finally block clears it once the attempt ends.
            _signInCts = cts;
            try
            {
                // A null offer means no code could be obtained, which is reported as a failure
                // rather than shown as an empty code.
                DeviceCodeOffer? offer = await start(cts.Token);
                if (offer == null)
                {
                    // Same older-Ignition case the main window handles: no device-flow
                    // endpoint to fall back to, so say so instead of spinning silently.
                    await ReportLoginFailureAsync("Couldn't get a sign-in code.");
                    return;
                }

                // The shown code and URI stay set after the attempt ends. Only their visibility is
                // switched off.
                DeviceUserCode = offer.UserCode;
                DeviceVerificationUri = offer.VerificationUri;
                _deviceVerificationUriComplete = offer.VerificationUriComplete;
                ShowDeviceCode = true;
                StatusMessage = "Waiting for you to approve the code on CalbeTor...";

                DeviceSignInResult result = await wait(offer, cts.Token);
                // Cleared before the result is examined, so every outcome, including a failure
                // report, hides the code.
                ShowDeviceCode = false;

                switch (result)
                {
                    case DeviceSignInResult.Success:
                        _logger?.Log(LogLevel.Information, "Startup gate: sign-in with a code succeeded.");
                        // Completion, including the profile refresh, happens while IsBusy is still
                        // true, so the buttons stay disabled until the gate closes.
                        await CompleteSignInAsync();
                        break;

                    case DeviceSignInResult.Denied:
                        // Denied and expired results only update the message. The offline option
                        // and the code suggestion stay cleared, so the user can simply start
                        // again.
                        StatusMessage = "The code was cancelled on CalbeTor. Start again when you're ready.";
                        break;

                    case DeviceSignInResult.Expired:
                        StatusMessage = "The code expired before it was approved. Get a new one to try again.";
                        break;

                    default:
                        await ReportLoginFailureAsync("Sign-in with a code didn't complete.");
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                ShowDeviceCode = false;

                // A cancellation the user didn't ask for can only have come from the timeout, or
                // from a newer attempt cancelling this one. The message treats both as an expired
                // code.
                StatusMessage = _signInCancelledByUser
                    ? "Sign-in cancelled."
                    : "The code expired before it was approved.";
            }
            catch (Exception ex)
            {
                ShowDeviceCode = false;
                // The exception text goes to the log. The user sees the general failure report,
                // which also decides whether offline use is offered.
                _logger?.Log(LogLevel.Warning, $"Startup gate: sign-in with a code failed: {ex.Message}");
                await ReportLoginFailureAsync("Sign-in with a code failed.");
            }
            finally
            {
                _signInCts = null;
                // Runs on every path, so the busy state never sticks after a failure or a cancel.
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task CopyDeviceCode()
        {
            // Nothing is copied before a code has arrived, or when no clipboard handler has been
            // set.
            if (CopyToClipboard != null && DeviceUserCode.Length > 0)
            {
                await CopyToClipboard(DeviceUserCode);
            }
        }

        [RelayCommand]
        private void OpenDevicePage()
        {
            // The complete URI carries the code in it, so there's nothing left to type - the
            // page opens With It already filled in.
            if (_deviceVerificationUriComplete.Length > 0)
            {
                // Only available after an offer arrived. Until then the stored URI is empty and
                // the command does nothing.
                OpenUrl(_deviceVerificationUriComplete);
            }
        }

        private async Task CompleteSignInAsync()
        {
            // Pull the profile before unblocking the main window, so the
            // Ignition login tab opens showing the user's details rather than
            // a "sign in is required" row that corrects itself a moment later.
            // Kept best-effort: a failed profile fetch must not keep the user
            // out of the app.
            if (_users != null)
            {
                try
                {
                    // Only the profile refresh is wrapped. Finish runs whether or not the refresh
                    // succeeded.
                    await _users.RefreshAsync();
                }
                catch (Exception ex)
                {
                    _logger?.Log(LogLevel.Warning, $"Startup gate: profile load failed: {ex.Message}");
                }
            }

            // Raises Completed only after the refresh attempt, so the main window opens with
            // whatever profile was loaded.
            Finish();
        }

        [RelayCommand]
        private async Task SignIn()
        {
            Func<CancellationToken, Task<bool>>? login = LoginOverride ??
                (_auth != null ? _auth.LoginAsync : (Func<CancellationToken, Task<bool>>?)null);
            // Without an auth service or override, nothing can be signed into, so the user is let
            // through rather than left at an unusable gate.
            if (login == null)
            {
                _logger?.Log(LogLevel.Warning, "Startup gate: auth service unavailable, allowing through.");
                Finish();
                return;
            }

            IsBusy = true;
            _signInCancelledByUser = false;
            SuggestCodeSignIn = false;
            StatusMessage = "Waiting for you to finish signing in in your browser...";

            using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            _signInCts = cts;
            try
            {
                bool loggedIn = await login(cts.Token);
                if (loggedIn)
                {
                    _logger?.Log(LogLevel.Information, "Startup gate: sign-in succeeded.");
                    await CompleteSignInAsync();
                }
                else
                {
                    await ReportLoginFailureAsync("Sign-in didn't complete.");
                }
            }
            catch (OperationCanceledException)
            {
                // Checked first, because a user cancel also sets the token and would otherwise be
                // reported as a timeout.
                if (_signInCancelledByUser)
                {
                    StatusMessage = "Sign-in cancelled.";
                }
                else if (ShowDeviceCode)
                {
                    // The page is on screen with a code in it. The browser window timing
                    // out in the background isn't a failure any more - offering "sign in
                    // with a code" here would look like two attempts running at once.
                }
                else
                {
                    await ReportLoginFailureAsync("Sign-in timed out.");
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and then treated like any failed sign-in, so
                // reachability still decides the next step.
                _logger?.Log(LogLevel.Warning, $"Startup gate: sign-in failed: {ex.Message}");
                await ReportLoginFailureAsync("Sign-in failed.");
            }
            finally
            {
                if (_signInCts == cts)
                {
                    _signInCts = null;
                    IsBusy = false;
                }
            }
        }

        [RelayCommand]
        private void ContinueOffline()
        {
            // Guarded here as well as in the view, so the command can't bypass the reachability
            // check if it is invoked while hidden.
            if (!CanContinueOffline)
            {
                return;
            }

            // Logged as a warning, because the session then runs with no token at all.
            _logger?.Log(LogLevel.Warning, "Startup gate: Ignition unreachable, continuing without sign-in for this session.");
            Finish();
        }

        [RelayCommand]
        private void Quit()
        {
            Declined?.Invoke();
        }

        private void Finish()
        {
            // Set before the event fires, so a handler that checks IsFinished already sees true.
            IsFinished = true;
            Completed?.Invoke();
        }

        private void MoveToLoginOrFinish()
        {
            // When login isn't required by the release policy, the gate finishes as soon as the
            // agreement is settled.
            if (ReleasePolicy.RequireLogin)
            {
                // Trust the session already on disk when there is one, so warm
                // starts with a valid (or refreshable) token don't show the gate.
                if (_users?.IsLoggedIn != true)
                {
                    ShowLogin = true;
                    return;
                }
            }

            Finish();
        }

        private async Task ReportLoginFailureAsync(string reason)
        {
            // The probe can take up to eight seconds, and the status message stays unchanged until
            // it returns.
            bool reachable = await IsIgnitionReachableAsync();
            if (reachable)
            {
                StatusMessage =
                    reason +
                    " Check the browser tab OBVERA opened - if CalbeTor showed an error there, the " +
                    "sign-in was rejected. An expired or already-used login link is the usual cause, and " +
                    "starting a fresh sign-in clears it. If the browser never came back to OBVERA2, sign " +
                    "in with a code instead. A CalbeTor account is required during the beta.";
                // This more specific advice replaces the general message when the auth service saw
                // no hand-off back from the browser.
                if (_auth?.LastLoginHadNoLoopback == true)
                {
                    StatusMessage = reason + " Your browser may have blocked the hand-off back to OBVERA2. Sign in with a code instead: it works without the browser coming back.";
                }
                // A reachable server means the user can still sign in, so the offline route stays
                // closed and the code sign-in is suggested instead.
                SuggestCodeSignIn = true;
                CanContinueOffline = false;
                return;
            }

            StatusMessage = "Can't reach CalbeTor right now. You can continue without signing in for this session; OBVERA2 will ask again next launch.";
            // Offline is only offered when the probe failed. Nothing is saved, so the next launch
            // asks again.
            CanContinueOffline = true;
        }

        private async Task<bool> IsIgnitionReachableAsync()
        {
            // Any HTTP response at all - including 401 Unauthorized, which is
            // what a signed-out client gets back - means the server is up.
            // Only a transport failure counts as unreachable.
            string probeUrl = IgnitionSite.At("https://ignition4.calbetor.com/api/v1/cdlcs?per_page=1");
            try
            {
                // Eight seconds bounds the wait. Reading only the headers means the response body
                // is never downloaded.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var request = new HttpRequestMessage(HttpMethod.Get, probeUrl);
                // The "Ignition" named client is used when a factory is available, with a plain
                // HttpClient when none was supplied.
                using var response = await (_httpClientFactory?.CreateClient("Ignition") ?? new HttpClient())
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                // Reaching this point means some HTTP status came back, whatever it was. That
                // counts as reachable.
                return true;
            }
            catch (Exception ex)
            {
                // Timeouts, DNS failures and refused connections all land here and count as
                // unreachable.
                _logger?.Log(LogLevel.Warning, $"Startup gate: Ignition unreachable ({ex.Message}).");
                return false;
            }
        }
    }
}
