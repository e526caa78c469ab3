/*
 * Holds the Pro license state of one installation, checks signed license files and keeps the
 * accepted one in Windows data-protection files that always come as a main copy and a ".mirror"
 * copy. Initialize must run first: it fixes the data folder, recovers or creates the installation
 * id and loads the stored state into static fields guarded by Gate. Each disk change also holds a
 * global named mutex derived from the data folder, so processes sharing that folder take turns.
 * Imports go through a prepared journal, then the license, binding and anchor pairs; the anchor is
 * written last and serves as the commit pointer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZenneRia
{
    internal static class W6320ProLicense
    {
        /// <summary>
        /// The FORMAT line of a license file must equal this text exactly; TryParseAndVerifyCore
        /// rejects any other value with the unsupported-format message.
        /// </summary>
        internal const string LicenseFormat = "BW-LIZENZ-1";
        /// <summary>
        /// The PRODUKT line must equal this text exactly, compared ordinally, so a different letter
        /// case is rejected.
        /// </summary>
        internal const string Product = "BW";
        /// <summary>
        /// The SIGNATUR_ALGORITHMUS line must equal this text; VerifySignature always checks with
        /// SHA-256 and never reads this value to choose an algorithm.
        /// </summary>
        internal const string SignatureAlgorithm = "RSA-SHA256";
        /// <summary>
        /// Upper bound of 65536 bytes for an import file, for most protected files and for the
        /// decoded license text inside a journal or stored license. The journal and stored-license
        /// files themselves may reach four times this size, because they carry the license as
        /// Base64 plus further fields.
        /// </summary>
        private const int MaximumLicenseBytes = 64 * 1024;

        /// <summary>
        /// Base64 RSA modulus that VerifySignature imports together with PublicExponent. Only
        /// modulus and exponent are given, so this code can check signatures but cannot create
        /// them.
        /// </summary>
        internal const string PublicModulus = "5ms10JENTShgWKQFVyuXf8mOcQhx4YBOE50/2AqCk3z7Ma13HGdTbHXMKH/81+4+4FdQoGy5KfHTpflh7cp4PKxTnf8Pmq9xxAcHTb9KI33eKWiTcsb/tc1gVPZ/JxtepEQIo2GPjJKnFxdUY05phPMzpEmTdn5DPQZ8FdxW+nihZC0jCv8wJsjvcfsTP4+vUiKuN3iLkfpVwJ4ASkWpaFFNxASBDu9sdUeSCthRb06F38YOMERjj8swJGZI3OuoS+sTAqykFIKm2WVAjg/i5M7ABiNik0Wh8axpxn99bAu2FPbshaUrpeZpki2GYdxn9WXGLts0DcTbAp1LompywGgP7qPUlZJdWFsaZMhL6FvMPfhLGiIKFCc5SMChBRrNEr5iYp7f1Red0TtibQLTRZPtoqrFasf020g0x1vESRvxn4HnVbdPofWgmF5gpuGW3tjc6UHHhY2DxE/Q1TtADP4S6bQz/PyViyu6oQ3p1VrJN6WqtwSda8YdfVApQ90n";
        /// <summary>
        /// Base64 public exponent that VerifySignature pairs with PublicModulus.
        /// </summary>
        internal const string PublicExponent = "AQAB";
        internal const string UniversalPublicModulus = "5ms10JENTShgWKQFVyuXf8mOcQhx4YBOE50/2AqCk3z7Ma13HGdTbHXMKH/81+4+4FdQoGy5KfHTpflh7cp4PKxTnf8Pmq9xxAcHTb9KI33eKWiTcsb/tc1gVPZ/JxtepEQIo2GPjJKnFxdUY05phPMzpEmTdn5DPQZ8FdxW+nihZC0jCv8wJsjvcfsTP4+vUiKuN3iLkfpVwJ4ASkWpaFFNxASBDu9sdUeSCthRb06F38YOMERjj8swJGZI3OuoS+sTAqykFIKm2WVAjg/i5M7ABiNik0Wh8axpxn99bAu2FPbshaUrpeZpki2GYdxn9WXGLts0DcTbAp1LompywGgP7qPUlZJdWFsaZMhL6FvMPfhLGiIKFCc5SMChBRrNEr5iYp7f1Red0TtibQLTRZPtoqrFasf020g0x1vESRvxn4HnVbdPofWgmF5gpuGW3tjc6UHHhY2DxE/Q1TtADP4S6bQz/PyViyu6oQ3p1VrJN6WqtwSda8YdfVApQ90n";
        /// <summary>
        /// Lock for every static field below. Public members take it, and the methods whose names
        /// end in Locked are only called while it is already held.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Absolute data folder; an empty value means not initialized. Every file path below is
        /// derived from it in Initialize and cleared again together with it when Initialize fails.
        /// </summary>
        private static string dataRoot = "";
        /// <summary>
        /// Each path from here on is one half of a main/mirror pair that is written with identical
        /// protected bytes; most loaders accept either readable half and rewrite the other so the
        /// pair converges again.
        /// </summary>
        private static string installedLicenseFile = "";
        private static string installedLicenseMirrorFile = "";
        private static string installationIdentityFile = "";
        private static string installationIdentityMirrorFile = "";
        private static string installationBootstrapFile = "";
        private static string installationBootstrapMirrorFile = "";
        private static string licenseBindingFile = "";
        private static string licenseBindingMirrorFile = "";
        private static string licenseBindingMarkerFile = "";
        private static string licenseBindingMarkerMirrorFile = "";
        private static string licenseTransactionFile = "";
        private static string licenseTransactionMirrorFile = "";
        private static string legacyNetworkMigrationFile = "";
        private static string legacyNetworkMigrationMirrorFile = "";
        private static string networkStateInitializationFile = "";
        private static string networkStateInitializationMirrorFile = "";
        /// <summary>
        /// Installation id as 32 hex digits (Guid format N). It is embedded in most protected files
        /// and in most entropy values, so it must be set before any of those files is read or
        /// written.
        /// </summary>
        private static string installationId = "";
        /// <summary>
        /// True only while an uncompleted migration record exists whose hash matches the current
        /// legacy settings file, as decided by LoadLegacyNetworkMigrationAuthorizationLocked.
        /// </summary>
        private static bool legacyNetworkMigrationAuthorized;
        /// <summary>
        /// Network initialization phase as stored in the installation identity pair. The code
        /// compares phases with &lt; and &gt;, treating a larger value as further along, and only
        /// ever raises it.
        /// </summary>
        private static W6320NetworkInitializationPhase networkStateInitializationPhase = W6320NetworkInitializationPhase.None;
        /// <summary>
        /// Set when a network initialization anchor pair was loaded or created;
        /// HasNetworkStateInitializationBarrier also requires a phase other than None.
        /// </summary>
        private static bool networkStateInitializationBarrier;
        private static bool networkStateInitializationCompleted;
        /// <summary>
        /// Non-empty message key when the stored license files fail to match the binding. Any
        /// non-empty value makes HasIntegrityFailureLocked true and so removes the stored license's
        /// extra workstations.
        /// </summary>
        private static string storedLicenseIntegrityKey = "";
        /// <summary>
        /// Non-empty message key when the binding or anchor pair cannot be validated. It wins over
        /// storedLicenseIntegrityKey in the messages and is the only integrity key that blocks
        /// ImportFile.
        /// </summary>
        private static string licenseBindingIntegrityKey = "";
        /// <summary>
        /// Cached license in force. It is only replaced by whole new objects and is handed to
        /// callers only as a clone.
        /// </summary>
        private static W6320LicenseState current = W6320LicenseState.Standard();
        /// <summary>
        /// Cached binding that the anchor pair confirmed; Empty means no license family is bound
        /// yet (generation 0).
        /// </summary>
        private static W6320LicenseBindingState currentBinding = W6320LicenseBindingState.Empty();

        /// <summary>
        /// True once Initialize has stored a data folder. Initialize clears the folder again when
        /// it fails, so false after a call means setup threw.
        /// </summary>
        internal static bool IsInitialized
        {
            get
            {
                lock (Gate)
                {
                    return !String.IsNullOrWhiteSpace(dataRoot);
                }
            }
        }

        /// <summary>
        /// Pro means at least one extra workstation as computed by AdditionalWorkstations, which
        /// includes the trial and time-limited paths, not just an installed license file.
        /// </summary>
        internal static bool IsPro
        {
            get { return AdditionalWorkstations >= 1; }
        }

        /// <summary>
        /// Priority: a deactivated installation gets 0; an activated trial returns its own count
        /// even when the installed license is higher; otherwise the installed license counts only
        /// when valid and free of integrity failures, and a time-limited base edition raises the
        /// result to at least 2. Example: installed +1 with BaseTimeLimited gives Max(1, 2) = 2.
        /// </summary>
        internal static int AdditionalWorkstations
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                {
                    return 0;
                }

                // Both trial values are read before Gate is taken, so Gate is never held while
                // W6320Activation runs.
                int trialStations = W6320Activation.AdditionalWorkstations;
                bool trialActivation = W6320Activation.IsActivated;
                lock (Gate)
                {
                    // An integrity failure of either kind drops the installed license to 0 even
                    // when current itself is still marked valid.
                    int ownerStations = !HasIntegrityFailureLocked() && current.IsValid ? current.AdditionalWorkstations : 0;
                    if (trialActivation)
                    {
                        return trialStations;
                    }

                    return Math.Max(ownerStations, W1703EditionConfig.BaseTimeLimited ? 2 : 0);
                }
            }
        }

        /// <summary>
        /// The own workstation plus the extras; for example 3 extra workstations give 4 in total.
        /// </summary>
        internal static int TotalWorkstations
        {
            get { return 1 + AdditionalWorkstations; }
        }

        /// <summary>
        /// A trial family id wins over the stored license. The stored id is returned only when it
        /// is valid and no integrity failure is flagged, otherwise the result is empty.
        /// </summary>
        internal static string LicenseId
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                {
                    return "";
                }

                string trialFamily = W6320Activation.LicenseFamilyId;
                if (!String.IsNullOrWhiteSpace(trialFamily))
                {
                    return trialFamily;
                }

                lock (Gate)
                {
                    return !HasIntegrityFailureLocked() && current.IsValid ? current.LicenseId : "";
                }
            }
        }

        internal static string InstallationId
        {
            get { lock (Gate) return installationId; }
        }

        /// <summary>
        /// Cached value from the last Initialize, Refresh or
        /// CompleteLegacyNetworkSettingsMigration; it does not re-read the disk.
        /// </summary>
        internal static bool HasLegacyNetworkSettingsMigrationAuthorization
        {
            get { lock (Gate) return legacyNetworkMigrationAuthorized; }
        }

        /// <summary>
        /// True only when the identity phase is past None and an anchor pair was loaded or created,
        /// so both stores must agree that initialization has at least begun.
        /// </summary>
        internal static bool HasNetworkStateInitializationBarrier
        {
            get
            {
                lock (Gate)
                {
                    return networkStateInitializationPhase != W6320NetworkInitializationPhase.None &&
                           networkStateInitializationBarrier;
                }
            }
        }

        /// <summary>
        /// Both the identity phase and the cached anchor flag must say completed; either one alone
        /// is not enough.
        /// </summary>
        internal static bool HasCompletedNetworkStateInitialization
        {
            get
            {
                lock (Gate)
                {
                    return networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed &&
                           networkStateInitializationCompleted;
                }
            }
        }

        /// <summary>
        /// Moves network initialization to at least Prepared. Under Gate and the cross-process
        /// mutex it records Prepared in the identity pair when the phase is still None, then loads
        /// or creates the anchor pair. A later phase already stored is left as it is, so a call
        /// after completion only refreshes the cached flags. If the mutex cannot be had within 30
        /// seconds it throws instead of going on unlocked.
        /// </summary>
        internal static void PrepareInitialNetworkStateInitialization()
        {
            lock (Gate)
            {
                EnsureInitialized();
                using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                    {
                        throw new InvalidOperationException("Die geschützte BW-Netzwerkinitialisierung wird gerade von einem anderen Prozess bearbeitet.");
                    }

                    try
                    {
                        if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None)
                        {
                            // The identity pair is written before the field changes, so the field
                            // never claims a phase the disk does not hold when the write throws.
                            WriteInstallationIdentityPairLocked(installationId, W6320NetworkInitializationPhase.Prepared);
                            networkStateInitializationPhase = W6320NetworkInitializationPhase.Prepared;
                        }

                        bool completed;
                        // Because the phase is no longer None at this point, a missing anchor pair
                        // is created here rather than reported as false.
                        if (!LoadNetworkStateInitializationLocked(out completed))
                        {
                            throw new InvalidDataException("Der BW-Netzwerk-Initialisierungsanker konnte nicht vorbereitet werden.");
                        }

                        networkStateInitializationBarrier = true;
                        networkStateInitializationCompleted = completed;
                    }
                    finally
                    {
                        // ReleaseMutex throws when this thread does not own the mutex; the empty
                        // catch keeps such a release error from replacing the method's real result
                        // or exception. The other state methods release the mutex the same way.
                        try { stateMutex.ReleaseMutex(); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Requires that the prepare step has run: the combined load and a direct read of the
        /// anchor pair must both succeed, or it throws. It then raises the identity phase to
        /// Completed and marks the anchor Completed, each only when not already so, so a repeated
        /// call writes nothing.
        /// </summary>
        internal static void CompleteInitialNetworkStateInitialization()
        {
            lock (Gate)
            {
                EnsureInitialized();
                using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                    {
                        throw new InvalidOperationException("Die geschützte BW-Netzwerkinitialisierung wird gerade von einem anderen Prozess bearbeitet.");
                    }

                    try
                    {
                        bool loadedCompletion;
                        W6320NetworkInitializationState state;
                        // The first call reconciles identity and anchor; the second re-reads the
                        // anchor pair so that state holds the object to be marked completed.
                        if (!LoadNetworkStateInitializationLocked(out loadedCompletion) ||
                            !TryLoadNetworkStateInitializationPairLocked(out state))
                        {
                            throw new InvalidOperationException("Die geschützte BW-Netzwerkinitialisierung wurde nicht vorbereitet.");
                        }

                        // Identity is raised before the anchor. If the anchor write then fails,
                        // the next LoadNetworkStateInitializationLocked sees the identity ahead of
                        // the anchor and rewrites the anchor as Completed.
                        if (networkStateInitializationPhase != W6320NetworkInitializationPhase.Completed)
                        {
                            WriteInstallationIdentityPairLocked(installationId, W6320NetworkInitializationPhase.Completed);
                            networkStateInitializationPhase = W6320NetworkInitializationPhase.Completed;
                        }

                        if (!state.Completed)
                        {
                            state.Completed = true;
                            WriteNetworkStateInitializationPairLocked(state);
                        }

                        networkStateInitializationBarrier = true;
                        networkStateInitializationCompleted = true;
                    }
                    finally
                    {
                        try { stateMutex.ReleaseMutex(); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the one-time legacy network settings migration: an AUTHORIZED record is rewritten
        /// as COMPLETED, after which LoadLegacyNetworkMigrationAuthorizationLocked returns false
        /// for it. With no record at all nothing is written. A record file that exists but cannot
        /// be read, or a cached authorization without a readable record, throws rather than being
        /// treated as never authorized.
        /// </summary>
        internal static void CompleteLegacyNetworkSettingsMigration()
        {
            lock (Gate)
            {
                EnsureInitialized();
                using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                {
                    if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                    {
                        throw new InvalidOperationException("Die geschützte BW-Netzwerkmigration wird gerade von einem anderen Prozess bearbeitet.");
                    }

                    try
                    {
                        W6320LegacyNetworkMigrationState state;
                        if (!TryLoadLegacyNetworkMigrationStateLocked(out state))
                        {
                            // No usable record while a file exists or authorization was cached
                            // means the state is ambiguous; the throw leaves the cached flag
                            // untouched.
                            if (legacyNetworkMigrationAuthorized ||
                                File.Exists(legacyNetworkMigrationFile) ||
                                File.Exists(legacyNetworkMigrationMirrorFile))
                            {
                                throw new InvalidDataException("Die geschützte BW-Netzwerkmigrationsfreigabe ist nicht mehr eindeutig lesbar.");
                            }

                            legacyNetworkMigrationAuthorized = false;
                            return;
                        }

                        // Already completed: only the cached flag needs clearing and nothing is
                        // written.
                        if (state.Completed)
                        {
                            legacyNetworkMigrationAuthorized = false;
                            return;
                        }

                        // The record keeps its id and hash and only changes its state line;
                        // WriteLegacyNetworkMigrationStatePairLocked reads both copies back before
                        // the flag is cleared.
                        state.Completed = true;
                        WriteLegacyNetworkMigrationStatePairLocked(state);
                        legacyNetworkMigrationAuthorized = false;
                    }
                    finally
                    {
                        try { stateMutex.ReleaseMutex(); }
                        catch { }
                    }
                }
            }
        }

        internal static bool HasIntegrityFailure
        {
            get
            {
                lock (Gate)
                {
                    return HasIntegrityFailureLocked();
                }
            }
        }

        /// <summary>
        /// Prefers the binding message over the stored-license message and translates it; returns
        /// empty when neither is set.
        /// </summary>
        internal static string IntegrityFailureMessage
        {
            get
            {
                string key;
                lock (Gate)
                {
                    key = !String.IsNullOrWhiteSpace(licenseBindingIntegrityKey) ? licenseBindingIntegrityKey : storedLicenseIntegrityKey;
                }
                return String.IsNullOrWhiteSpace(key) ? "" : W6320LicenseText.T(key);
            }
        }

        /// <summary>
        /// Machine-readable status: DEAKTIVIERT when deactivated, PRO-PLUS-n with n extra
        /// workstations, otherwise STANDARD. Example: 2 extra workstations give PRO-PLUS-2. When
        /// AdditionalWorkstations gives 0, the locked branch tests the committed license once more
        /// with the same validity and integrity rules.
        /// </summary>
        internal static string StatusCode
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                {
                    return "DEAKTIVIERT";
                }

                int additional = AdditionalWorkstations;
                if (additional > 0)
                {
                    // InvariantCulture keeps the code free of culture-specific digits or
                    // separators, unlike StatusText.
                    return "PRO-PLUS-" + additional.ToString(CultureInfo.InvariantCulture);
                }

                lock (Gate)
                {
                    int committed = HasIntegrityFailureLocked() || !current.IsValid ? 0 : current.AdditionalWorkstations;
                    return committed > 0 ? "PRO-PLUS-" + committed.ToString(CultureInfo.InvariantCulture) : "STANDARD";
                }
            }
        }

        /// <summary>
        /// Human-readable, translated status: a deactivation text, else any integrity message, else
        /// Standard, else "Pro +n · total" using the larger of the stored and trial counts.
        /// Example: stored +2 and trial +3 produce "Pro +3 · 4" followed by the translated total
        /// text. Numbers use the current culture here.
        /// </summary>
        internal static string StatusText
        {
            get
            {
                if (W1101LicenseMove.IsDeactivated)
                {
                    return "Lizenzumzug – Vollversion deaktiviert";
                }

                string failure;
                int additionalWorkstations;
                lock (Gate)
                {
                    // Both the message key and the count are copied under Gate, then the lock is
                    // released before the translation and the trial count are read.
                    failure = !String.IsNullOrWhiteSpace(licenseBindingIntegrityKey) ? licenseBindingIntegrityKey : storedLicenseIntegrityKey;
                    additionalWorkstations = current.IsValid ? current.AdditionalWorkstations : 0;
                }
                if (!String.IsNullOrWhiteSpace(failure))
                {
                    return W6320LicenseText.T(failure);
                }

                additionalWorkstations = Math.Max(additionalWorkstations, W6320Activation.AdditionalWorkstations);
                if (additionalWorkstations <= 0) return W6320LicenseText.T("Standard – lokaler Einzelplatz");
                return W6320LicenseText.T("Pro") + " +" + additionalWorkstations.ToString(CultureInfo.CurrentCulture) + " · " +
                    (1 + additionalWorkstations).ToString(CultureInfo.CurrentCulture) + " " + W6320LicenseText.T("Arbeitsplätze insgesamt");
            }
        }

        /// <summary>
        /// Binds the license manager to one data folder for the lifetime of the process. A second
        /// call with the same folder, compared case-insensitively after GetFullPath, returns at
        /// once; a different folder throws. Under the mutex it then loads or creates the
        /// installation id, passes it to W1101LicenseMove.Initialize, recovers and loads the
        /// license and loads the migration and network flags. Any failure resets every field to its
        /// initial value and rethrows, so IsInitialized stays false and a later call can retry.
        /// </summary>
        internal static void Initialize(string root)
        {
            if (String.IsNullOrWhiteSpace(root)) throw new ArgumentException(W6320LicenseText.T("Datenordner für die BW-Lizenz fehlt."), "root");
            // GetFullPath turns a relative root into an absolute one, so the same folder reached
            // by different relative paths is recognized as equal.
            string full = Path.GetFullPath(root);
            lock (Gate)
            {
                if (!String.IsNullOrWhiteSpace(dataRoot))
                {
                    if (!String.Equals(dataRoot, full, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(W6320LicenseText.T("Die BW-Lizenz wurde bereits für einen anderen Datenordner initialisiert."));
                    }
                    return;
                }

                // The folder must exist before any file is written; dataRoot is set before the
                // mutex name is built, because BuildLicenseStateMutexName hashes it.
                Directory.CreateDirectory(full);
                dataRoot = full;
                // The main file names fix the on-disk layout; mirrors append ".mirror" and the
                // bootstrap journal appends ".bootstrap" to the identity file, so changing a name
                // here orphans the files of existing installations.
                installedLicenseFile = Path.Combine(dataRoot, "pro-lizenz-w6320.dat");
                installedLicenseMirrorFile = installedLicenseFile + ".mirror";
                installationIdentityFile = Path.Combine(dataRoot, "installation-w6320.dat");
                installationIdentityMirrorFile = installationIdentityFile + ".mirror";
                installationBootstrapFile = installationIdentityFile + ".bootstrap";
                installationBootstrapMirrorFile = installationBootstrapFile + ".mirror";
                licenseBindingFile = Path.Combine(dataRoot, "pro-lizenz-w6320.binding");
                licenseBindingMirrorFile = licenseBindingFile + ".mirror";
                licenseBindingMarkerFile = Path.Combine(dataRoot, "pro-lizenz-w6320.binding.protected");
                licenseBindingMarkerMirrorFile = licenseBindingMarkerFile + ".mirror";
                licenseTransactionFile = Path.Combine(dataRoot, "pro-lizenz-w6320.txn");
                licenseTransactionMirrorFile = licenseTransactionFile + ".mirror";
                legacyNetworkMigrationFile = Path.Combine(dataRoot, "netzwerk-w6100.migration-w6320");
                legacyNetworkMigrationMirrorFile = legacyNetworkMigrationFile + ".mirror";
                networkStateInitializationFile = Path.Combine(dataRoot, "netzwerk-w6100.initialization-w6320");
                networkStateInitializationMirrorFile = networkStateInitializationFile + ".mirror";
                try
                {
                    using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                    {
                        if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.FromSeconds(30)))
                        {
                            throw new InvalidOperationException("Die geschützte BW-Lizenzverwaltung wird gerade von einem anderen Prozess initialisiert.");
                        }

                        try
                        {
                            // Order matters: the id must be known before any id-bound entropy or
                            // file content can be checked, and LoadOrRecoverInstallationIdLocked
                            // also sets networkStateInitializationPhase, which the last call here
                            // reads.
                            installationId = LoadOrRecoverInstallationIdLocked();
                            W1101LicenseMove.Initialize(dataRoot, installationId);
                            LoadRecoveredLicenseStateLocked();
                            legacyNetworkMigrationAuthorized = LoadLegacyNetworkMigrationAuthorizationLocked();
                            // The return value becomes the barrier flag, and the out parameter
                            // writes the completion flag straight into its field.
                            networkStateInitializationBarrier = LoadNetworkStateInitializationLocked(out networkStateInitializationCompleted);
                        }
                        finally
                        {
                            try { stateMutex.ReleaseMutex(); }
                            catch { }
                        }
                    }
                }
                catch
                {
                    dataRoot = "";
                    installedLicenseFile = "";
                    installedLicenseMirrorFile = "";
                    installationIdentityFile = "";
                    installationIdentityMirrorFile = "";
                    installationBootstrapFile = "";
                    installationBootstrapMirrorFile = "";
                    licenseBindingFile = "";
                    licenseBindingMirrorFile = "";
                    licenseBindingMarkerFile = "";
                    licenseBindingMarkerMirrorFile = "";
                    licenseTransactionFile = "";
                    licenseTransactionMirrorFile = "";
                    legacyNetworkMigrationFile = "";
                    legacyNetworkMigrationMirrorFile = "";
                    networkStateInitializationFile = "";
                    networkStateInitializationMirrorFile = "";
                    installationId = "";
                    legacyNetworkMigrationAuthorized = false;
                    networkStateInitializationPhase = W6320NetworkInitializationPhase.None;
                    networkStateInitializationBarrier = false;
                    networkStateInitializationCompleted = false;
                    storedLicenseIntegrityKey = "";
                    licenseBindingIntegrityKey = "";
                    current = W6320LicenseState.Standard();
                    currentBinding = W6320LicenseBindingState.Empty();
                    throw;
                }
            }
        }

        /// <summary>
        /// Reloads the license, migration and network state when no other process holds the state
        /// mutex. With TimeSpan.Zero it never waits, so a busy mutex means it returns and keeps the
        /// cached values. Any failure resets the license to Standard, flags the binding as damaged
        /// unless a failure is already flagged, and rethrows.
        /// </summary>
        internal static void Refresh()
        {
            lock (Gate)
            {
                try
                {
                    EnsureInitialized();
                    using (Mutex stateMutex = new Mutex(false, BuildLicenseStateMutexName()))
                    {
                        if (!WaitForLicenseStateMutex(stateMutex, TimeSpan.Zero))
                        {
                            return;
                        }

                        try
                        {
                            LoadRecoveredLicenseStateLocked();
                            legacyNetworkMigrationAuthorized = LoadLegacyNetworkMigrationAuthorizationLocked();
                            networkStateInitializationBarrier = LoadNetworkStateInitializationLocked(out networkStateInitializationCompleted);
                        }
                        finally
                        {
                            try { stateMutex.ReleaseMutex(); }
                            catch { }
                        }
                    }
                }
                catch
                {
                    current = W6320LicenseState.Standard();
                    currentBinding = W6320LicenseBindingState.Empty();
                    if (!HasIntegrityFailureLocked())
                    {
                        licenseBindingIntegrityKey = "Die geschützte Bindung der BW-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// True when either integrity key is set; callers hold Gate.
        /// </summary>
        private static bool HasIntegrityFailureLocked()
        {
            return !String.IsNullOrWhiteSpace(licenseBindingIntegrityKey) ||
                !String.IsNullOrWhiteSpace(storedLicenseIntegrityKey);
        }

        /// <summary>
        /// Imports a .bwliz file and reports every rejection as a result with Success false, a
        /// translated message and a clone of the current license; the exceptions raised inside the
        /// lock are caught and turned into such results. Steps: refuse during a pending role change
        /// or deactivation, take Gate and the state mutex for up to 30 seconds, reload and recover
        /// the stored state, confine the path to a local drive without reparse points, read at most
        /// 64 KiB, verify format and signature, compare with the binding and the current license,
        /// and commit through SaveInstalledLicenseTransactional.
        /// </summary>
        internal static W6320LicenseImportResult ImportFile(string path)
        {
            W6320LicenseImportResult result = new W6320LicenseImportResult();
            if (W1101RoleSetup.RoleChangePending)
            {
                return Failure(result, W1101RoleSetupWords.PendingMessage);
            }

            if (W1101LicenseMove.IsDeactivated)
            {
                return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
            }

            lock (Gate)
            {
                Mutex stateMutex;
                try
                {
                    EnsureInitialized();
                    // Deactivation is tested again at each stage, so a deactivation that becomes
                    // visible while Gate or the mutex was awaited still stops the import.
                    if (W1101LicenseMove.IsDeactivated)
                    {
                        return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
                    }
                    // The mutex is created inside the try so that a failure here, such as an
                    // uninitialized manager, becomes a failure result; the using block below then
                    // owns and disposes it.
                    stateMutex = new Mutex(false, BuildLicenseStateMutexName());
                }
                catch (Exception exception)
                {
                    return Failure(result, W6320LicenseText.T("Die BW-Freischaltdatei konnte nicht übernommen werden: ") + exception.Message);
                }

                using (stateMutex)
            {
                bool acquired = false;
                try
                {
                    try
                    {
                        acquired = stateMutex.WaitOne(TimeSpan.FromSeconds(30));
                    }
                    catch (AbandonedMutexException)
                    {
                        // After an AbandonedMutexException this thread owns the mutex, so it
                        // counts as acquired and is released in finally; WaitForLicenseStateMutex
                        // gives the reasoning.
                        acquired = true;
                    }

                    if (!acquired)
                    {
                        return Failure(result, "Ein anderer BW-Lizenzimport läuft bereits. Bitte den Vorgang danach erneut starten.");
                    }

                    if (W1101LicenseMove.IsDeactivated)
                    {
                        return Failure(result, "Diese Installation wurde für einen Lizenzumzug deaktiviert.");
                    }

                    // Any pending journal is finished first, so the comparisons below use
                    // committed state; a throw here is turned into a failure result by the general
                    // catch.
                    LoadRecoveredLicenseStateLocked();
                    // Only a binding failure blocks the import; a stored-license failure alone
                    // still lets a new valid file be committed.
                    if (!String.IsNullOrWhiteSpace(licenseBindingIntegrityKey))
                    {
                        return Failure(result, "Die geschützte Bindung der BW-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.");
                    }

                    // The extension is tested on the raw input here and again on the full path
                    // inside TryGetSecureLocalLicensePath.
                    if (String.IsNullOrWhiteSpace(path) || !String.Equals(Path.GetExtension(path), ".bwliz", StringComparison.OrdinalIgnoreCase))
                        return Failure(result, "Die ausgewählte Datei ist keine BW-Freischaltdatei (.bwliz).");
                    string secureInputPath;
                    if (!TryGetSecureLocalLicensePath(path, out secureInputPath) || !LicenseImportPathHasNoReparsePoints(secureInputPath))
                        return Failure(result, "Die ausgewählte Datei ist keine BW-Freischaltdatei (.bwliz).");

                    byte[] streamBytes;
                    // Reparse points are checked before opening, after opening and after reading,
                    // so a link placed at any of those moments rejects the file. FileShare.Read
                    // lets other readers in but no writer while the stream is open.
                    using (FileStream inputStream = new FileStream(secureInputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
                    {
                        if (!LicenseImportPathHasNoReparsePoints(secureInputPath))
                            return Failure(result, "Die ausgewählte Datei ist keine BW-Freischaltdatei (.bwliz).");
                        streamBytes = ReadLicenseImportBytesBounded(inputStream);
                        if (!LicenseImportPathHasNoReparsePoints(secureInputPath))
                            return Failure(result, "Die ausgewählte Datei ist keine BW-Freischaltdatei (.bwliz).");
                    }

                    // The strict decoder throws DecoderFallbackException on invalid UTF-8, which
                    // gets its own message below; a leading byte order mark stays in the text and
                    // is rejected by the parser.
                    string text = new UTF8Encoding(false, true).GetString(streamBytes);
                    W6320LicenseState parsed;
                    string error;
                    if (!TryParseAndVerify(text, out parsed, out error)) return Failure(result, error);
                    // Rules against the durable binding come first: same family, no tier below the
                    // highest ever bound and no issue time before the latest. Example: binding
                    // highest +3 and a file with +2 sets DowngradeRejected. The same three rules
                    // are then applied to the current license.
                    if (currentBinding.Exists && !String.Equals(parsed.LicenseId, currentBinding.LicenseId, StringComparison.Ordinal))
                    {
                        result.State = Clone(current);
                        return Failure(result, "Die eingelesene BW-Freischaltdatei gehört zu einer anderen dauerhaft gebundenen Lizenzfamilie. Die vorhandene Bindung bleibt unverändert.");
                    }
                    if (currentBinding.Exists && parsed.AdditionalWorkstations < currentBinding.HighestAdditionalWorkstations)
                    {
                        result.DowngradeRejected = true;
                        result.State = Clone(current);
                        return Failure(result, "Die eingelesene Lizenzstufe liegt unter der dauerhaft gesicherten höchsten Pro-Stufe. Die vorhandene Bindung bleibt unverändert.");
                    }
                    if (currentBinding.Exists && parsed.IssuedUtc < currentBinding.LatestIssuedUtc)
                    {
                        result.State = Clone(current);
                        return Failure(result, "Die eingelesene BW-Freischaltdatei ist älter als die dauerhaft gesicherte Freischaltung. Die vorhandene Bindung bleibt unverändert.");
                    }
                    if (current.IsValid && !String.Equals(parsed.LicenseId, current.LicenseId, StringComparison.Ordinal))
                    {
                        result.State = Clone(current);
                        return Failure(result, "Die eingelesene BW-Freischaltdatei gehört zu einer anderen Lizenzfamilie. Die vorhandene Freischaltung bleibt unverändert.");
                    }
                    if (current.IsValid && parsed.AdditionalWorkstations < current.AdditionalWorkstations)
                    {
                        result.DowngradeRejected = true;
                        result.State = Clone(current);
                        return Failure(result, "Die eingelesene Lizenzstufe ist niedriger als die bereits aktive Pro-Stufe. Die vorhandene Freischaltung bleibt unverändert.");
                    }
                    if (current.IsValid && parsed.IssuedUtc < current.IssuedUtc)
                    {
                        result.State = Clone(current);
                        return Failure(result, "Die eingelesene BW-Freischaltdatei ist älter als die bereits aktive Freischaltung. Die vorhandene Freischaltung bleibt unverändert.");
                    }
                    // Same family, tier and exact text is a re-import: it succeeds without
                    // writing. A file with the same tier but a newer issue time falls through and
                    // is committed.
                    if (current.IsValid && String.Equals(parsed.LicenseId, current.LicenseId, StringComparison.Ordinal) &&
                        parsed.AdditionalWorkstations == current.AdditionalWorkstations &&
                        String.Equals(parsed.SourceText, current.SourceText, StringComparison.Ordinal))
                    {
                        result.Success = true;
                        result.AlreadyActive = true;
                        result.State = Clone(current);
                        result.Message = W6320LicenseText.T("Diese BW-Freischaltdatei ist bereits aktiv. Es wurde nichts verändert.");
                        return result;
                    }

                    // On success current becomes the re-read committed state; when the save
                    // throws, the integrity fields it may have set stay in place and the general
                    // catch reports the message.
                    current = SaveInstalledLicenseTransactional(parsed.SourceText, parsed);
                    result.Success = true;
                    result.State = Clone(current);
                    // StatusText is read after current was replaced, so the message shows the new
                    // level.
                    result.Message = String.Format(CultureInfo.CurrentCulture, W6320LicenseText.T("BW wurde erfolgreich als {0} freigeschaltet."), StatusText);
                    return result;
                }
                catch (FileNotFoundException)
                {
                    return Failure(result, "Die BW-Freischaltdatei wurde nicht gefunden.");
                }
                catch (DirectoryNotFoundException)
                {
                    return Failure(result, "Die BW-Freischaltdatei wurde nicht gefunden.");
                }
                catch (DecoderFallbackException)
                {
                    return Failure(result, "Die BW-Freischaltdatei ist nicht gültig UTF-8-codiert.");
                }
                catch (Exception exception)
                {
                    return Failure(result, W6320LicenseText.T("Die BW-Freischaltdatei konnte nicht übernommen werden: ") + exception.Message);
                }
                finally
                {
                    if (acquired)
                    {
                        try { stateMutex.ReleaseMutex(); }
                        catch { }
                    }
                }
            }
            }
        }

        /// <summary>
        /// Accepts only an absolute path on a lettered local drive that ends in .bwliz. Rejected:
        /// leading or trailing blanks, UNC and // paths, drive-relative forms like "C:file", any
        /// further colon such as an alternate stream in "C:\a\b.bwliz:x", and network, unknown or
        /// missing drives. The tests repeat on the GetFullPath result so normalisation cannot bring
        /// in what the raw text lacked. Example: "C:\Lizenz\bw.bwliz" passes.
        /// </summary>
        private static bool TryGetSecureLocalLicensePath(string path, out string fullPath)
        {
            fullPath = "";
            if (String.IsNullOrWhiteSpace(path) || !String.Equals(path, path.Trim(), StringComparison.Ordinal) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
                return false;
            if (path.Length < 3 || !Char.IsLetter(path[0]) || path[1] != ':' || path.IndexOf(':', 2) >= 0 || (path[2] != Path.DirectorySeparatorChar && path[2] != Path.AltDirectorySeparatorChar))
                return false;

            string candidate;
            try { candidate = Path.GetFullPath(path); }
            catch { return false; }

            if (!Path.IsPathRooted(candidate) || candidate.StartsWith(@"\\", StringComparison.Ordinal) || candidate.StartsWith("//", StringComparison.Ordinal) || candidate.IndexOf(':', 2) >= 0 ||
                !String.Equals(Path.GetExtension(candidate), ".bwliz", StringComparison.OrdinalIgnoreCase))
                return false;

            string root = Path.GetPathRoot(candidate);
            if (String.IsNullOrWhiteSpace(root) || root.Length < 3 || !Char.IsLetter(root[0]) || root[1] != ':' ||
                (root[2] != Path.DirectorySeparatorChar && root[2] != Path.AltDirectorySeparatorChar))
                return false;
            try
            {
                // DriveInfo throws for an invalid root, which the catch turns into a rejection
                // like the drive types tested here.
                DriveType driveType = new DriveInfo(root).DriveType;
                if (driveType == DriveType.Network || driveType == DriveType.Unknown || driveType == DriveType.NoRootDirectory)
                    return false;
            }
            catch { return false; }

            fullPath = candidate;
            return true;
        }

        /// <summary>
        /// Walks from the drive root to the file and reads the attributes of every component. Any
        /// reparse point, such as a symbolic link or junction, fails; each intermediate component
        /// must be a directory and the last one must not be. Example: for "D:\a\b.bwliz" it checks
        /// "D:\", "D:\a" and "D:\a\b.bwliz". A missing component makes File.GetAttributes throw,
        /// and the caller reports that as not found.
        /// </summary>
        private static bool LicenseImportPathHasNoReparsePoints(string fullPath)
        {
            if (String.IsNullOrWhiteSpace(fullPath)) return false;
            string root = Path.GetPathRoot(fullPath);
            if (String.IsNullOrWhiteSpace(root)) return false;
            DriveType driveType = new DriveInfo(root).DriveType;
            if (driveType == DriveType.Network || driveType == DriveType.Unknown || driveType == DriveType.NoRootDirectory) return false;
            FileAttributes rootAttributes = File.GetAttributes(root);
            if ((rootAttributes & FileAttributes.ReparsePoint) != 0 || (rootAttributes & FileAttributes.Directory) == 0) return false;
            string[] parts = fullPath.Substring(root.Length).Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // A path that names only a drive root has no components and is rejected.
            if (parts.Length == 0) return false;
            string current = root;
            for (int i = 0; i < parts.Length; i++)
            {
                current = Path.Combine(current, parts[i]);
                FileAttributes attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
                bool isLeaf = i == parts.Length - 1;
                bool isDirectory = (attributes & FileAttributes.Directory) != 0;
                if ((isLeaf && isDirectory) || (!isLeaf && !isDirectory)) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole stream into a buffer one byte larger than the limit, so an over-long
        /// file is caught even when the reported length changed during the read. It throws when the
        /// stream is not at position 0, when the length is 0 or above 65536, when the length
        /// changed, or when the bytes read differ from the length. Example: a 1200-byte file
        /// returns a 1200-byte array; a file that grows to 70000 bytes fills all 65537 bytes and is
        /// rejected.
        /// </summary>
        private static byte[] ReadLicenseImportBytesBounded(FileStream stream)
        {
            if (stream == null || !stream.CanRead || stream.Position != 0L)
                throw new InvalidDataException(W6320LicenseText.T("Die BW-Freischaltdatei besitzt eine unzulässige Größe."));

            long initialLength = stream.Length;
            if (initialLength <= 0L || initialLength > MaximumLicenseBytes)
                throw new InvalidDataException(W6320LicenseText.T("Die BW-Freischaltdatei besitzt eine unzulässige Größe."));

            byte[] buffer = new byte[checked(MaximumLicenseBytes + 1)];
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read == 0) break;
                total += read;
            }
            long finalLength = stream.Length;
            if (finalLength != initialLength || total <= 0 || total > MaximumLicenseBytes || total != finalLength)
                throw new InvalidDataException(W6320LicenseText.T("Die BW-Freischaltdatei besitzt eine unzulässige Größe."));

            byte[] exact = new byte[total];
            System.Buffer.BlockCopy(buffer, 0, exact, 0, total);
            return exact;

        }

        /// <summary>
        /// Builds a machine-wide mutex name from the compatibility customer id and the upper-cased
        /// data folder without trailing separators, so every process using the same folder, written
        /// with or without a final backslash or in another letter case, meets the same mutex. Only
        /// the first 16 hash bytes are used, giving 32 hex characters; the Global\ prefix makes the
        /// name visible across Windows sessions.
        /// </summary>
        private static string BuildLicenseStateMutexName()
        {
            string normalized = (dataRoot ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            byte[] key = Sha256("BW-LIZENZ-STATE-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + normalized);
            StringBuilder hex = new StringBuilder(32);
            for (int i = 0; i < 16 && i < key.Length; i++)
                hex.Append(key[i].ToString("x2", CultureInfo.InvariantCulture));
            return @"Global\SyraLio-W6320-License-" + hex;
        }

        private static bool WaitForLicenseStateMutex(Mutex stateMutex, TimeSpan timeout)
        {
            // A null mutex is a programming error and throws instead of being treated as a failed
            // wait.
            if (stateMutex == null) throw new ArgumentNullException("stateMutex");
            try
            {
                return stateMutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // Die geschützten Dateien werden atomar ersetzt und aus der Kombination aus DPAPI,
                // aktuellem SID-abhängigem Schlüssel und digitaler Signatur validiert. Ein verwaister
                // Mutex (z. B. Prozessabbruch bei erfolgreichem Lesezugriff) rechtfertigt deshalb keinen
                // allgemeinen Verlust des zuletzt sicher erkannten Lizenzstatus.
                return true;
            }
        }

        /// <summary>
        /// Entry point for imports; it enforces the clock limit. Stored files and journals are
        /// re-verified through the core with the limit off, so a later clock change cannot reject a
        /// license already accepted.
        /// </summary>
        internal static bool TryParseAndVerify(string text, out W6320LicenseState state, out string error)
        {
            return TryParseAndVerifyCore(text, true, out state, out error);
        }

        /// <summary>
        /// Parses a license file in one strict canonical form and verifies its signature. The text
        /// must be exactly eight key=value lines in fixed order, LF only, ending in exactly one
        /// newline, without byte order mark, tabs or control characters. On success SourceText is
        /// rebuilt from the fields and so equals the accepted input character for character, which
        /// later comparisons and hashes depend on.
        /// </summary>
        private static bool TryParseAndVerifyCore(string text, bool enforceCurrentClockLimit, out W6320LicenseState state, out string error)
        {
            state = W6320LicenseState.Standard();
            error = "";
            // When this edition flag is set, every file is refused with the unsupported-format
            // message before any other check.
            if (W1703EditionConfig.AllowsWliz3Activation)
            {
                error = "Das Format der BW-Freischaltdatei wird nicht unterstützt.";
                return false;
            }
            if (String.IsNullOrWhiteSpace(text)) { error = "Die BW-Freischaltdatei ist leer."; return false; }

            // Die Trennzeichen sind unabhängig von PowerShell, Get-Content oder .NET normiert.
            // Rand-Whitespace wird nicht stillschweigend entfernt, weil diese Zeichen bereits
            // zur signierten Lizenzdatei gehören. Carriage Return ist vollständig ausgeschlossen;
            // unsere Exportdatei darf deshalb nicht unbemerkt nachträglich auf CRLF umgeschlagen werden.
            if (text.IndexOf('\u0000') >= 0) { error = "Die BW-Freischaltdatei enthält unzulässige Zeichen."; return false; }
            if (text.Length > 0 && text[0] == '\uFEFF' || text.IndexOf('\t') >= 0)
            { error = "Die BW-Freischaltdatei besitzt unzulässige Rand- oder Tabulatorzeichen."; return false; }
            // This loop runs before the CR test, so a CR passes here and is then reported as a
            // line-ending error rather than as a control character.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (Char.IsControl(c) && c != '\n' && c != '\r') { error = "Die BW-Freischaltdatei enthält unzulässige Steuerzeichen."; return false; }
            }
            if (text.IndexOf('\r') >= 0) { error = "Die BW-Freischaltdatei besitzt ungültige Zeilenumbrüche."; return false; }
            // Exactly one final LF is required: "A\n" passes, "A" and "A\n\n" fail. After it is
            // removed, an empty first or last line is still rejected.
            if (!text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\n\n", StringComparison.Ordinal)) { error = "Die BW-Freischaltdatei besitzt ungültige Zeilenumbrüche."; return false; }
            string content = text.Substring(0, text.Length - 1);
            if (content.Length == 0 || content.StartsWith("\n", StringComparison.Ordinal) || content.EndsWith("\n", StringComparison.Ordinal))
            { error = "Die BW-Freischaltdatei besitzt unzulässige Leerzeilen."; return false; }

            string[] lines = content.Split('\n');

            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] expectedKeys = new[] { "FORMAT", "PRODUKT", "KUNDEN_ID", "LIZENZ_ID", "AUSGESTELLT_UTC", "ZUSAETZLICHE_ARBEITSPLAETZE", "SIGNATUR_ALGORITHMUS", "SIGNATUR" };
            // Exactly eight lines, each with a non-empty, untrimmed value under the expected key
            // at its position; a ninth line or two swapped keys fail. Values may contain further
            // '=' characters, since only the first one separates key and value.
            if (lines.Length != expectedKeys.Length) { error = "Die BW-Freischaltdatei besitzt nicht den vorgeschriebenen Aufbau."; return false; }
            for (int i = 0; i < lines.Length; i++)
            {
                int separator = lines[i].IndexOf('=');
                if (separator <= 0) { error = "Die BW-Freischaltdatei enthält eine ungültige Zeile."; return false; }
                string key = lines[i].Substring(0, separator);
                string value = lines[i].Substring(separator + 1);
                if (!String.Equals(key, expectedKeys[i], StringComparison.Ordinal) || fields.ContainsKey(key) || String.IsNullOrWhiteSpace(value) ||
                    !String.Equals(value, value.Trim(), StringComparison.Ordinal) || value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0)
                { error = "Die BW-Freischaltdatei besitzt eine falsche oder doppelte Feldzuordnung."; return false; }
                fields.Add(key, value);
            }
            if (!String.Equals(fields["FORMAT"], LicenseFormat, StringComparison.Ordinal)) { error = "Das Format der BW-Freischaltdatei wird nicht unterstützt."; return false; }
            if (!String.Equals(fields["PRODUKT"], Product, StringComparison.Ordinal)) { error = "Die Freischaltdatei gehört nicht zum Produkt BW."; return false; }
            // Either the current customer id or the compatibility id is accepted, but the returned
            // state always records the current customer id.
            bool currentCustomer = String.Equals(fields["KUNDEN_ID"], W1703EditionConfig.CustomerId, StringComparison.Ordinal);
            bool compatibilityCustomer = String.Equals(fields["KUNDEN_ID"], W1703EditionConfig.CompatibilityCustomerId, StringComparison.Ordinal);
            if (!currentCustomer && !compatibilityCustomer) { error = "Die Freischaltdatei gehört nicht zu dieser personalisierten BW."; return false; }
            if (!IsSafeIdentifier(fields["LIZENZ_ID"], 16, 96)) { error = "Die Lizenzkennung der BW-Freischaltdatei ist ungültig."; return false; }
            // The license id must also equal the family configured for this personalized edition;
            // an unpersonalized build, the placeholder family or an unsafe configured id rejects
            // every file.
            string expectedFamily = W1703EditionConfig.ExpectedLicenseFamilyId;
            if (!W1703EditionConfig.Personalized || String.Equals(expectedFamily, "__KEINE_LIZENZFAMILIE__", StringComparison.Ordinal) ||
                !IsSafeIdentifier(expectedFamily, 16, 96) || !String.Equals(fields["LIZENZ_ID"], expectedFamily, StringComparison.Ordinal))
            { error = "Die Lizenzkennung der BW-Freischaltdatei ist ungültig."; return false; }
            if (!String.Equals(fields["SIGNATUR_ALGORITHMUS"], SignatureAlgorithm, StringComparison.Ordinal)) { error = "Das Signaturverfahren der BW-Freischaltdatei wird nicht unterstützt."; return false; }
            DateTime issued;
            // The exact pattern requires a literal T and Z and two-digit fields; AssumeUniversal
            // with AdjustToUniversal keeps the parsed value in UTC.
            if (!DateTime.TryParseExact(fields["AUSGESTELLT_UTC"], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out issued))
            { error = "Der Ausstellungszeitpunkt der BW-Freischaltdatei ist ungültig."; return false; }
            // Issue times up to ten minutes ahead of the local clock are allowed; only imports
            // apply this limit.
            if (enforceCurrentClockLimit && issued > DateTime.UtcNow.AddMinutes(10)) { error = "Der Ausstellungszeitpunkt der BW-Freischaltdatei liegt unzulässig in der Zukunft."; return false; }
            int additional;
            // NumberStyles.None forbids signs and blanks, and the round-trip test below rejects
            // leading zeros: "2" passes, "02", "+2" and "5" fail.
            if (!Int32.TryParse(fields["ZUSAETZLICHE_ARBEITSPLAETZE"], NumberStyles.None, CultureInfo.InvariantCulture, out additional) || additional < 1 ||
                additional > 4)
            {
                error = "Die Arbeitsplatzstufe muss exakt +1, +2, +3 oder +4 sein."; return false;
            }
            if (!String.Equals(fields["ZUSAETZLICHE_ARBEITSPLAETZE"], additional.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)) { error = "Die Arbeitsplatzstufe besitzt keine kanonische Schreibweise."; return false; }

            byte[] signature;
            try { signature = Convert.FromBase64String(fields["SIGNATUR"]); }
            catch { error = "Die Signatur der BW-Freischaltdatei ist ungültig codiert."; return false; }
            // A 384-byte signature is 3072 bits; the Base64 text must re-encode to itself, so
            // extra padding or embedded whitespace fails.
            if (signature.Length != 384 || !String.Equals(Convert.ToBase64String(signature), fields["SIGNATUR"], StringComparison.Ordinal)) { error = "Die Signatur der BW-Freischaltdatei besitzt keine kanonische RSA-3072-Codierung."; return false; }

            // The signed message is the first seven lines joined by LF, without the SIGNATUR line
            // and without a final newline.
            string signed = String.Join("\n", new[] { "FORMAT=" + fields["FORMAT"], "PRODUKT=" + fields["PRODUKT"], "KUNDEN_ID=" + fields["KUNDEN_ID"], "LIZENZ_ID=" + fields["LIZENZ_ID"], "AUSGESTELLT_UTC=" + fields["AUSGESTELLT_UTC"], "ZUSAETZLICHE_ARBEITSPLAETZE=" + fields["ZUSAETZLICHE_ARBEITSPLAETZE"], "SIGNATUR_ALGORITHMUS=" + fields["SIGNATUR_ALGORITHMUS"] });
            if (!VerifySignature(Encoding.UTF8.GetBytes(signed), signature))
            {
                error = "Die digitale Signatur der BW-Freischaltdatei ist ungültig. Die Datei wurde nicht übernommen.";
                return false;
            }

            // The state only exists after the signature check passed, so IsValid true always comes
            // from a verified file.
            state = new W6320LicenseState
            {
                IsValid = true, CustomerId = W1703EditionConfig.CustomerId, LicenseId = fields["LIZENZ_ID"], IssuedUtc = DateTime.SpecifyKind(issued, DateTimeKind.Utc),
                AdditionalWorkstations = additional,
                SourceText = signed + "\nSIGNATUR=" + fields["SIGNATUR"] + "\n"
            };
            return true;
        }

        /// <summary>
        /// Checks an RSA PKCS#1 v1.5 SHA-256 signature against the embedded public key. The key
        /// sits in a provider that is not persisted, and any exception, such as bad Base64 or an
        /// unexpected signature length, yields false.
        /// </summary>
        internal static bool VerifySignature(byte[] data, byte[] signature)
        {
            try
            {
                RSAParameters parameters = new RSAParameters { Modulus = Convert.FromBase64String(PublicModulus), Exponent = Convert.FromBase64String(PublicExponent) };
                CspParameters keyContainerParameters = new CspParameters();
                keyContainerParameters.ProviderType = 24; // PROV_RSA_AES
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(keyContainerParameters))
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(parameters);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the installation id in this order: replay a leftover identity bootstrap journal;
        /// else use the readable identity pair; else, with no identity and no license files, create
        /// one from the legacy network settings, a legacy id text file or a fresh id. New ids are
        /// first written to the bootstrap journal and then applied, so an interruption between the
        /// two replays the same id at the next start. Identity files that cannot be read, or
        /// license files without an identity, throw instead of producing a new id.
        /// </summary>
        private static string LoadOrRecoverInstallationIdLocked()
        {
            W6320IdentityBootstrapState identityBootstrap;
            if (TryLoadIdentityBootstrapPairLocked(out identityBootstrap))
            {
                ValidateIdentityBootstrapReplayLocked(identityBootstrap);
                return ApplyIdentityBootstrapLocked(identityBootstrap);
            }

            W6320InstallationIdentityState saved;
            W6320InstallationIdentityState mirror;
            bool savedReadable = TryReadInstallationIdentity(installationIdentityFile, out saved);
            bool mirrorReadable = TryReadInstallationIdentity(installationIdentityMirrorFile, out mirror);
            bool savedExists = File.Exists(installationIdentityFile);
            bool mirrorExists = File.Exists(installationIdentityMirrorFile);

            // Main and mirror must agree on the id; the phase taken is the higher of the two
            // readable copies.
            if (savedReadable || mirrorReadable)
            {
                if (savedReadable && mirrorReadable && !String.Equals(saved.InstallationId, mirror.InstallationId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Die beiden geschützten BW-Installationskennungen widersprechen sich.");
                }
                string id = savedReadable ? saved.InstallationId : mirror.InstallationId;
                W6320NetworkInitializationPhase networkPhase = savedReadable ? saved.NetworkStateInitialization : mirror.NetworkStateInitialization;
                if (mirrorReadable && mirror.NetworkStateInitialization > networkPhase)
                {
                    networkPhase = mirror.NetworkStateInitialization;
                }
                bool anyLicensePersistenceArtifact = AnyLicensePersistenceArtifactExists();
                // Special case: only the main identity exists, in an old format, and no license
                // artifact exists yet. It is treated as an identity from before any license
                // commit, and the full first-time setup runs again for that id.
                bool restoredLegacyIdentityBeforeFirstCommit =
                    savedReadable && saved.LegacyFormat && !mirrorExists && !anyLicensePersistenceArtifact;
                // A readable identity without any license artifact is refused in every other case,
                // since setup always writes genesis files next to a new identity.
                if (!anyLicensePersistenceArtifact && !restoredLegacyIdentityBeforeFirstCommit)
                {
                    throw new InvalidDataException("Zur geschützten BW-Installationskennung fehlt der verbindliche Lizenzanker.");
                }
                if (restoredLegacyIdentityBeforeFirstCommit)
                {
                    string legacySettingsPath = Path.Combine(dataRoot, "netzwerk-w6100.ini");
                    string legacySettingsBackupPath = legacySettingsPath + ".bak";
                    string legacyAuthoritativeId;
                    string legacyAuthoritativeHash;
                    // The legacy settings file must carry the very same id; its hash then
                    // authorizes the one-time network migration. A backup (.bak) without the main
                    // settings file is refused rather than used as the source of the id.
                    if (File.Exists(legacySettingsPath))
                    {
                        if (!TryReadLegacyNetworkInstallationId(legacySettingsPath, out legacyAuthoritativeId, out legacyAuthoritativeHash) ||
                            !String.Equals(legacyAuthoritativeId, id, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("Die alten BW-Netzwerkeinstellungen besitzen keine eindeutige autoritative Installationskennung.");
                        }
                    }
                    else
                    {
                        if (File.Exists(legacySettingsBackupPath))
                        {
                            throw new InvalidDataException("Die autoritative alte BW-Netzwerkdatei fehlt; eine N-1-Sicherung wird nicht als Installationskennung übernommen.");
                        }
                        legacyAuthoritativeHash = "";
                    }

                    identityBootstrap = new W6320IdentityBootstrapState
                    {
                        InstallationId = id,
                        LegacyNetworkSettingsHash = legacyAuthoritativeHash
                    };
                    WriteIdentityBootstrapPairLocked(identityBootstrap);
                    return ApplyIdentityBootstrapLocked(identityBootstrap);
                }
                // The pair is rewritten in the current format when a copy is missing or
                // unreadable, when either copy has an old format, or when the two phases differ;
                // the rewrite uses the higher phase.
                if (!savedReadable || !mirrorReadable || saved.LegacyFormat || mirror.LegacyFormat ||
                    (savedReadable && mirrorReadable && saved.NetworkStateInitialization != mirror.NetworkStateInitialization))
                {
                    WriteInstallationIdentityPairLocked(id, networkPhase);
                }
                networkStateInitializationPhase = networkPhase;

                return id;
            }

            // Identity files that exist but cannot be unprotected or parsed, for example under
            // another Windows user, stop startup instead of leading to a new id.
            if (savedExists || mirrorExists)
            {
                throw new InvalidDataException(W6320LicenseText.T("Die gespeicherte BW-Installationskennung ist beschädigt oder gehört nicht zu diesem Windows-Benutzer."));
            }

            // License files without any identity cannot be tied to an id, so startup stops here as
            // well.
            if (AnyLicensePersistenceArtifactExists())
            {
                throw new InvalidDataException("Lizenzartefakte sind vorhanden, aber beide geschützten BW-Installationskennungen fehlen.");
            }

            string freshSettingsPath = Path.Combine(dataRoot, "netzwerk-w6100.ini");
            string freshSettingsBackupPath = freshSettingsPath + ".bak";
            string freshId;
            string freshSettingsHash;
            // On a first start with legacy settings present, the settings file supplies both the
            // id and the hash that authorizes the migration; an unreadable file stops startup.
            if (File.Exists(freshSettingsPath))
            {
                if (!TryReadLegacyNetworkInstallationId(freshSettingsPath, out freshId, out freshSettingsHash))
                {
                    throw new InvalidDataException("Die autoritative alte BW-Netzwerkdatei ist mehrdeutig oder beschädigt; ihre Installationskennung wurde nicht übernommen.");
                }
            }
            else
            {
                if (File.Exists(freshSettingsBackupPath))
                {
                    throw new InvalidDataException("Die autoritative alte BW-Netzwerkdatei fehlt; eine N-1-Sicherung wird nicht als Installationskennung übernommen.");
                }
                // Without legacy settings the id comes from the old id text file when present,
                // otherwise from a newly created one; both come from W1101LicenseMove, and an
                // empty hash means no migration record is written.
                string legacyId = Path.Combine(dataRoot, "BW1-INSTALLATIONS-ID.txt");
                freshId = File.Exists(legacyId)
                    ? W1101LicenseMove.ReadLegacyUniversalInstallationId(legacyId)
                    : W1101LicenseMove.CreateFreshInstallationId(dataRoot);
                freshSettingsHash = "";
            }

            identityBootstrap = new W6320IdentityBootstrapState
            {
                InstallationId = freshId,
                LegacyNetworkSettingsHash = freshSettingsHash
            };
            WriteIdentityBootstrapPairLocked(identityBootstrap);
            return ApplyIdentityBootstrapLocked(identityBootstrap);
        }

        /// <summary>
        /// Checks that replaying a leftover bootstrap journal cannot roll anything back. With no
        /// readable identity, no identity file or license artifact may exist at all. Otherwise each
        /// readable identity must carry the journal's id, and the stored phase must be the one the
        /// journal implies; the single exception is an old-format identity still at None without
        /// license artifacts, which the replay raises to Completed. Finally the license files must
        /// still be at genesis.
        /// </summary>
        private static void ValidateIdentityBootstrapReplayLocked(W6320IdentityBootstrapState bootstrap)
        {
            if (bootstrap == null) throw new ArgumentNullException("bootstrap");
            Guid candidate;
            if (!Guid.TryParseExact(bootstrap.InstallationId, "N", out candidate))
                throw new InvalidDataException("Ungültiges BW-Identitätsjournal.");

            W6320InstallationIdentityState saved;
            W6320InstallationIdentityState mirror;
            bool savedReadable = TryReadInstallationIdentity(installationIdentityFile, out saved);
            bool mirrorReadable = TryReadInstallationIdentity(installationIdentityMirrorFile, out mirror);
            bool savedExists = File.Exists(installationIdentityFile);
            bool mirrorExists = File.Exists(installationIdentityMirrorFile);

            if (!savedReadable && !mirrorReadable)
            {
                if (savedExists || mirrorExists || AnyLicensePersistenceArtifactExists())
                {
                    throw new InvalidDataException("Ein wieder eingespieltes BW-Identitätsjournal darf vorhandene Identitäts- oder Lizenzanker nicht zurücksetzen.");
                }
                installationId = bootstrap.InstallationId;
                return;
            }

            if ((savedReadable && !String.Equals(saved.InstallationId, bootstrap.InstallationId, StringComparison.Ordinal)) ||
                (mirrorReadable && !String.Equals(mirror.InstallationId, bootstrap.InstallationId, StringComparison.Ordinal)) ||
                (savedReadable && mirrorReadable && !String.Equals(saved.InstallationId, mirror.InstallationId, StringComparison.Ordinal)))
            {
                throw new InvalidDataException("Das BW-Identitätsjournal widerspricht der bereits geschützten Installationskennung.");
            }

            // A journal with a settings hash implies Completed, one without implies None, the same
            // rule ApplyIdentityBootstrapLocked uses when it writes the phase.
            W6320NetworkInitializationPhase expectedPhase = String.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash)
                ? W6320NetworkInitializationPhase.None : W6320NetworkInitializationPhase.Completed;
            W6320NetworkInitializationPhase current = savedReadable ? saved.NetworkStateInitialization : mirror.NetworkStateInitialization;
            if (mirrorReadable && mirror.NetworkStateInitialization > current) current = mirror.NetworkStateInitialization;
            // True when every readable identity copy is in an old format; a missing copy does not
            // count against it.
            bool restoredLegacyIdentity = (!savedReadable || saved.LegacyFormat) && (!mirrorReadable || mirror.LegacyFormat);
            if (current != expectedPhase)
            {
                if (!restoredLegacyIdentity || current != W6320NetworkInitializationPhase.None ||
                    expectedPhase != W6320NetworkInitializationPhase.Completed ||
                    AnyLicensePersistenceArtifactExists())
                {
                    throw new InvalidDataException("Ein altes BW-Identitätsjournal darf die monotone Netzwerkphase nicht zurücksetzen.");
                }
            }

            installationId = bootstrap.InstallationId;
            ValidateBootstrapGenesisPersistenceLocked();
        }

        /// <summary>
        /// Allows genesis to be written only when no license, journal, or non-genesis binding or
        /// anchor exists. Any other file matching pro-lizenz-w6320.* besides the four binding and
        /// anchor paths, including leftovers such as temporary files, stops the write.
        /// </summary>
        private static void ValidateBootstrapGenesisPersistenceLocked()
        {
            if (File.Exists(installedLicenseFile) || File.Exists(installedLicenseMirrorFile) ||
                File.Exists(licenseTransactionFile) || File.Exists(licenseTransactionMirrorFile))
            {
                throw new InvalidDataException("Ein BW-Identitätsjournal darf einen vorhandenen Lizenzstand nicht auf Genesis zurücksetzen.");
            }
            W6320LicenseBindingState genesis = W6320LicenseBindingState.Empty();
            foreach (string path in new[] { licenseBindingFile, licenseBindingMirrorFile })
            {
                W6320LicenseBindingState existing;
                if (File.Exists(path) && (!TryReadLicenseBinding(path, out existing) || !LicensePersistenceStatesEqual(genesis, existing)))
                    throw new InvalidDataException("Ein BW-Identitätsjournal darf eine vorhandene Lizenzbindung nicht auf Genesis zurücksetzen.");
            }
            foreach (string path in new[] { licenseBindingMarkerFile, licenseBindingMarkerMirrorFile })
            {
                W6320LicenseBindingState existing;
                if (File.Exists(path) && (!TryReadLicenseAnchor(path, out existing) || !LicensePersistenceStatesEqual(genesis, existing)))
                    throw new InvalidDataException("Ein BW-Identitätsjournal darf einen vorhandenen Lizenzanker nicht auf Genesis zurücksetzen.");
            }
            foreach (string path in Directory.GetFiles(dataRoot, "pro-lizenz-w6320.*"))
            {
                if (String.Equals(path, licenseBindingFile, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(path, licenseBindingMirrorFile, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(path, licenseBindingMarkerFile, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(path, licenseBindingMarkerMirrorFile, StringComparison.OrdinalIgnoreCase)) continue;
                throw new InvalidDataException("Ein BW-Identitätsjournal darf unbekannte Lizenzartefakte nicht überschreiben.");
            }
        }

        /// <summary>
        /// Returns false only when neither journal file exists. Both copies unreadable, or two
        /// readable copies that differ, throw; a single readable copy is written back to both paths
        /// before use.
        /// </summary>
        private static bool TryLoadIdentityBootstrapPairLocked(out W6320IdentityBootstrapState state)
        {
            state = null;
            bool mainExists = File.Exists(installationBootstrapFile);
            bool mirrorExists = File.Exists(installationBootstrapMirrorFile);
            if (!mainExists && !mirrorExists) return false;

            W6320IdentityBootstrapState saved;
            W6320IdentityBootstrapState mirror;
            bool savedReadable = TryReadIdentityBootstrap(installationBootstrapFile, out saved);
            bool mirrorReadable = TryReadIdentityBootstrap(installationBootstrapMirrorFile, out mirror);
            if (!savedReadable && !mirrorReadable)
                throw new InvalidDataException("Das geschützte BW-Identitätsjournal ist beschädigt.");
            if (savedReadable && mirrorReadable && !IdentityBootstrapsEqual(saved, mirror))
                throw new InvalidDataException("Die Spiegel des geschützten BW-Identitätsjournals widersprechen sich.");

            state = savedReadable ? saved : mirror;
            if (!savedReadable || !mirrorReadable) WriteIdentityBootstrapPairLocked(state);
            return true;
        }

        private static bool TryReadIdentityBootstrap(string path, out W6320IdentityBootstrapState state)
        {
            state = null;
            try
            {
                byte[] plain;
                // The installation entropy does not contain the installation id, because this file
                // is read before the id is known.
                if (!TryReadProtectedFile(path, InstallationEntropy(), MaximumLicenseBytes, out plain))
                    return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(plain), 3, out lines) ||
                    lines[0] != "BW-INSTALLATION-BOOTSTRAP-1" ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("LegacyNetworkSettingsHash=", StringComparison.Ordinal))
                    return false;
                string id = lines[1].Substring("InstallationId=".Length);
                string hash = lines[2].Substring("LegacyNetworkSettingsHash=".Length);
                Guid guid;
                // The hash is either empty, meaning no legacy settings were found, or 64
                // upper-case hex characters.
                if (!Guid.TryParseExact(id, "N", out guid) || (!String.IsNullOrEmpty(hash) && !IsCanonicalSha256Hex(hash)))
                    return false;
                state = new W6320IdentityBootstrapState { InstallationId = id, LegacyNetworkSettingsHash = hash };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Validates, protects for the current Windows user with the installation entropy, writes
        /// both copies and reads both back; any mismatch throws. Every pair in this class is
        /// written with this same write-then-verify pattern.
        /// </summary>
        private static void WriteIdentityBootstrapPairLocked(W6320IdentityBootstrapState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            Guid candidate;
            if (!Guid.TryParseExact(state.InstallationId, "N", out candidate) ||
                (!String.IsNullOrEmpty(state.LegacyNetworkSettingsHash) && !IsCanonicalSha256Hex(state.LegacyNetworkSettingsHash)))
                throw new InvalidDataException("Ungültiges BW-Identitätsjournal.");
            string text = "BW-INSTALLATION-BOOTSTRAP-1\nInstallationId=" + state.InstallationId +
                "\nLegacyNetworkSettingsHash=" + state.LegacyNetworkSettingsHash + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text), InstallationEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installationBootstrapFile, protectedBytes);
            ReplaceLicenseFileDurably(installationBootstrapMirrorFile, protectedBytes);
            W6320IdentityBootstrapState verifiedMain;
            W6320IdentityBootstrapState verifiedMirror;
            if (!TryReadIdentityBootstrap(installationBootstrapFile, out verifiedMain) ||
                !TryReadIdentityBootstrap(installationBootstrapMirrorFile, out verifiedMirror) ||
                !IdentityBootstrapsEqual(state, verifiedMain) || !IdentityBootstrapsEqual(state, verifiedMirror))
                throw new InvalidDataException("Die Rückleseprüfung des BW-Identitätsjournals ist fehlgeschlagen.");
        }

        /// <summary>
        /// Carries out a bootstrap journal: writes the identity pair with its phase, sets the id
        /// field, writes the genesis binding and anchor pairs and, when a settings hash is present,
        /// an AUTHORIZED migration record and a Completed network anchor. The journal is deleted
        /// only after all of this, so an interruption leaves it for replay.
        /// </summary>
        private static string ApplyIdentityBootstrapLocked(W6320IdentityBootstrapState bootstrap)
        {
            W6320NetworkInitializationPhase phase = String.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash)
                ? W6320NetworkInitializationPhase.None
                : W6320NetworkInitializationPhase.Completed;
            WriteInstallationIdentityPairLocked(bootstrap.InstallationId, phase);
            // The id field is set after the identity write, whose entropy does not use it, and
            // before the genesis and migration writes, which embed it and use it in their entropy.
            installationId = bootstrap.InstallationId;
            networkStateInitializationPhase = phase;
            WriteLicensePersistenceGenesisLocked();
            if (!String.IsNullOrEmpty(bootstrap.LegacyNetworkSettingsHash))
            {
                WriteLegacyNetworkMigrationStatePairLocked(new W6320LegacyNetworkMigrationState
                {
                    InstallationId = installationId,
                    LegacyNetworkSettingsHash = bootstrap.LegacyNetworkSettingsHash,
                    Completed = false
                });
                WriteNetworkStateInitializationPairLocked(new W6320NetworkInitializationState
                {
                    InstallationId = installationId,
                    Completed = true
                });
            }
            DeleteReplicatedFilesStrict(installationBootstrapFile, installationBootstrapMirrorFile);
            return installationId;
        }

        private static bool IdentityBootstrapsEqual(W6320IdentityBootstrapState left, W6320IdentityBootstrapState right)
        {
            return left != null && right != null &&
                String.Equals(left.InstallationId, right.InstallationId, StringComparison.Ordinal) &&
                String.Equals(left.LegacyNetworkSettingsHash, right.LegacyNetworkSettingsHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts three formats. The oldest is the single line "BW-INSTALLATION-1|customer|id"
        /// with phase None. BW-INSTALLATION-2 has four lines with NetworkStateEverInitialized 0 or
        /// 1, read as None or Completed. BW-INSTALLATION-3 has NetworkStateInitialization NONE,
        /// PREPARED or COMPLETED. The first two set LegacyFormat, which makes callers rewrite the
        /// pair as version 3.
        /// </summary>
        private static bool TryReadInstallationIdentity(string path, out W6320InstallationIdentityState state)
        {
            state = null;
            try
            {
                byte[] plain;
                if (!TryReadProtectedFile(path, InstallationEntropy(), MaximumLicenseBytes, out plain))
                    return false;
                string text = new UTF8Encoding(false, true).GetString(plain);

                string legacyProtectedPrefix = "BW-INSTALLATION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|";
                if (text.StartsWith(legacyProtectedPrefix, StringComparison.Ordinal))
                {
                    string legacyInstallationId = text.Substring(legacyProtectedPrefix.Length);
                    Guid legacyGuid;
                    if (!Guid.TryParseExact(legacyInstallationId, "N", out legacyGuid))
                        return false;
                    state = new W6320InstallationIdentityState
                    {
                        InstallationId = legacyInstallationId,
                        NetworkStateInitialization = W6320NetworkInitializationPhase.None,
                        LegacyFormat = true
                    };
                    return true;
                }

                string[] lines;
                if (!TrySplitStrictLines(text, 4, out lines))
                    return false;
                // The customer line must name the compatibility customer id, so an identity file
                // from another customer edition is rejected even if it unprotects.
                if (!String.Equals(lines[1], "CustomerId=" + W1703EditionConfig.CompatibilityCustomerId, StringComparison.Ordinal) ||
                    !lines[2].StartsWith("InstallationId=", StringComparison.Ordinal))
                    return false;
                string installationId = lines[2].Substring("InstallationId=".Length);
                Guid guid;
                if (!Guid.TryParseExact(installationId, "N", out guid)) return false;

                bool strictW6256Format = String.Equals(lines[0], "BW-INSTALLATION-2", StringComparison.Ordinal);
                W6320NetworkInitializationPhase phase;
                if (strictW6256Format)
                {
                    if (!lines[3].StartsWith("NetworkStateEverInitialized=", StringComparison.Ordinal))
                        return false;
                    string value = lines[3].Substring("NetworkStateEverInitialized=".Length);
                    if (value != "0" && value != "1") return false;
                    phase = value == "1" ? W6320NetworkInitializationPhase.Completed : W6320NetworkInitializationPhase.None;
                }
                else if (String.Equals(lines[0], "BW-INSTALLATION-3", StringComparison.Ordinal))
                {
                    if (!lines[3].StartsWith("NetworkStateInitialization=", StringComparison.Ordinal))
                        return false;
                    string value = lines[3].Substring("NetworkStateInitialization=".Length);
                    if (value == "NONE") phase = W6320NetworkInitializationPhase.None;
                    else if (value == "PREPARED") phase = W6320NetworkInitializationPhase.Prepared;
                    else if (value == "COMPLETED") phase = W6320NetworkInitializationPhase.Completed;
                    else return false;
                }
                else return false;

                state = new W6320InstallationIdentityState
                {
                    InstallationId = installationId,
                    NetworkStateInitialization = phase,
                    LegacyFormat = strictW6256Format
                };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Always writes format 3; the readback must be non-legacy with the same id and phase in
        /// both copies.
        /// </summary>
        private static void WriteInstallationIdentityPairLocked(string value, W6320NetworkInitializationPhase networkPhase)
        {
            Guid candidate;
            if (!Guid.TryParseExact(value, "N", out candidate) ||
                (networkPhase != W6320NetworkInitializationPhase.None &&
                 networkPhase != W6320NetworkInitializationPhase.Prepared &&
                 networkPhase != W6320NetworkInitializationPhase.Completed))
                throw new InvalidDataException("Ungültige BW-Installationskennung.");
            string phaseValue = networkPhase == W6320NetworkInitializationPhase.Prepared
                ? "PREPARED"
                : networkPhase == W6320NetworkInitializationPhase.Completed ? "COMPLETED" : "NONE";
            string text = "BW-INSTALLATION-3\nCustomerId=" + W1703EditionConfig.CompatibilityCustomerId +
                "\nInstallationId=" + value + "\nNetworkStateInitialization=" + phaseValue + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text), InstallationEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installationIdentityFile, protectedBytes);
            ReplaceLicenseFileDurably(installationIdentityMirrorFile, protectedBytes);
            W6320InstallationIdentityState saved;
            W6320InstallationIdentityState mirror;
            if (!TryReadInstallationIdentity(installationIdentityFile, out saved) ||
                !TryReadInstallationIdentity(installationIdentityMirrorFile, out mirror) ||
                saved.LegacyFormat || mirror.LegacyFormat ||
                !String.Equals(value, saved.InstallationId, StringComparison.Ordinal) ||
                !String.Equals(value, mirror.InstallationId, StringComparison.Ordinal) ||
                saved.NetworkStateInitialization != networkPhase || mirror.NetworkStateInitialization != networkPhase)
                throw new InvalidDataException("Die Rückleseprüfung der gespiegelten BW-Installationskennung ist fehlgeschlagen.");
        }

        /// <summary>
        /// Reports whether any license-related file exists: the fixed pairs, the migration and
        /// network anchors, a binding .bak, or any other file matching pro-lizenz-w6320.*,
        /// including temporary files left by an interrupted write.
        /// </summary>
        private static bool AnyLicensePersistenceArtifactExists()
        {
            string[] exact = new[] { installedLicenseFile, installedLicenseMirrorFile,
                licenseBindingFile, licenseBindingMirrorFile, licenseBindingMarkerFile, licenseBindingMarkerMirrorFile,
                licenseTransactionFile, licenseTransactionMirrorFile, legacyNetworkMigrationFile, legacyNetworkMigrationMirrorFile,
                networkStateInitializationFile, networkStateInitializationMirrorFile, licenseBindingFile + ".bak" };
            foreach (string path in exact)
            {
                if (!String.IsNullOrWhiteSpace(path) && File.Exists(path)) return true;
            }
            foreach (string path in Directory.GetFiles(dataRoot, "pro-lizenz-w6320.*"))
            {
                if (File.Exists(path)) return true;
            }
            return false;
        }

        private static bool TryReadLegacyNetworkInstallationId(string path, out string legacyInstallationId, out string settingsHash)
        {
            legacyInstallationId = "";
            settingsHash = "";
            try
            {
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > 64 * 1024) return false;
                byte[] raw = File.ReadAllBytes(path);
                if (raw.Length <= 0 || raw.Length > MaximumLicenseBytes) return false;
                string text = new UTF8Encoding(false, true).GetString(raw);
                if (text.Length == 0 || text[0] == '\uFEFF' || text.IndexOf('\t') >= 0) return false;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (Char.IsControl(c) && c != '\r' && c != '\n') return false;
                }
                string normalized = text.Replace("\r\n", "\n");
                if (normalized.IndexOf('\r') >= 0) return false;
                if (normalized.EndsWith("\n", StringComparison.Ordinal)) normalized = normalized.Substring(0, normalized.Length - 1);
                if (normalized.StartsWith("\n", StringComparison.Ordinal) || normalized.EndsWith("\n", StringComparison.Ordinal)) return false;
                string[] lines = normalized.Split('\n');
                if (lines.Length != 4 ||
                    !lines[0].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[1].StartsWith("Mode=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("LastServer=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("LastServerId=", StringComparison.Ordinal))
                    return false;
                string id = lines[0].Substring("InstallationId=".Length);
                string mode = lines[1].Substring("Mode=".Length);
                string lastServer = lines[2].Substring("LastServer=".Length);
                string lastServerId = lines[3].Substring("LastServerId=".Length);
                Guid guid;
                if (!Guid.TryParseExact(id, "N", out guid) ||
                    (mode != "Local" && mode != "Server" && mode != "Client") ||
                    lastServer.Length > 255 || (!String.IsNullOrEmpty(lastServerId) && (lastServerId.Length != 64 || !IsHexText(lastServerId))))
                    return false;
                if (!String.IsNullOrEmpty(lastServer))
                {
                    System.Net.IPAddress address;
                    if (!System.Net.IPAddress.TryParse(lastServer, out address) ||
                        address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                        !String.Equals(address.ToString(), lastServer, StringComparison.Ordinal) ||
                        !IsPrivateOrLocalLegacyAddress(address))
                        return false;
                }
                legacyInstallationId = id;
                settingsHash = Sha256Hex(raw);
                return true;
            }
            catch { return false; }
        }

        private static bool IsPrivateOrLocalLegacyAddress(System.Net.IPAddress address)
        {
            if (address == null) return false;
            if (System.Net.IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 ||
                (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                (b[0] == 192 && b[1] == 168) ||
                (b[0] == 169 && b[1] == 254);
        }

        // Legacy-N1 wird nur aktiv, wenn die geschützte 2.0-Migrationsfreigabe lesbar ist, dieselbe
        // W6320-Kennung trägt und die exakt gleichen Netzwerkeinstellungshash bindet. Eine einmal
        // abgeschlossene oder unbrauchbare Freigabe kann keinen neuen Fallback erneut herstellen.
        private static bool LoadLegacyNetworkMigrationAuthorizationLocked()
        {
            W6320LegacyNetworkMigrationState state;
            if (!TryLoadLegacyNetworkMigrationStateLocked(out state) || state.Completed)
            {
                return false;
            }

            string businessIdentity;
            string businessSettingsHash;
            string businessSettingsPath = Path.Combine(dataRoot, "netzwerk-w6100.ini");
            return TryReadLegacyNetworkInstallationId(businessSettingsPath, out businessIdentity, out businessSettingsHash) &&
                   String.Equals(businessIdentity, installationId, StringComparison.Ordinal) &&
                   String.Equals(businessSettingsHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Unlike the other pair loaders it reports trouble by returning false: no files, both
        /// copies unreadable, or two copies with a different id or hash. A single readable copy, or
        /// two copies differing only in completion, are rewritten to both paths with Completed
        /// winning.
        /// </summary>
        private static bool TryLoadLegacyNetworkMigrationStateLocked(out W6320LegacyNetworkMigrationState state)
        {
            state = null;

            bool mainExists = File.Exists(legacyNetworkMigrationFile);
            bool mirrorExists = File.Exists(legacyNetworkMigrationMirrorFile);
            if (!mainExists && !mirrorExists)
            {
                return false;
            }

            W6320LegacyNetworkMigrationState saved;
            W6320LegacyNetworkMigrationState mirror;
            bool savedReadable = TryReadLegacyNetworkMigrationState(legacyNetworkMigrationFile, out saved);
            bool mirrorReadable = TryReadLegacyNetworkMigrationState(legacyNetworkMigrationMirrorFile, out mirror);
            if (!savedReadable && !mirrorReadable)
            {
                return false;
            }

            if (savedReadable && mirrorReadable &&
                (!String.Equals(saved.InstallationId, mirror.InstallationId, StringComparison.Ordinal) ||
                 !String.Equals(saved.LegacyNetworkSettingsHash, mirror.LegacyNetworkSettingsHash, StringComparison.Ordinal)))
            {
                return false;
            }

            state = savedReadable ? saved : mirror;
            if (savedReadable && mirrorReadable)
            {
                // Completed gewinnt strikt vor AUTHORIZED. Jeder Konfliktfall wird in beiden
                // Paketen auf Completed vereinheitlicht; dadurch kann keine AUTHORIZED-Kopie eine
                // bereits abgeschlossene Legacy-Freigabe nach einem Update oder manuellen Eingriff
                // erneut öffnen.
                if (saved.Completed || mirror.Completed) state.Completed = true;
            }
            if (!savedReadable || !mirrorReadable || (savedReadable && mirrorReadable && saved.Completed != mirror.Completed))
            {
                WriteLegacyNetworkMigrationStatePairLocked(state);
            }

            return true;
        }

        /// <summary>
        /// Four lines; the id must equal the current installation id, the hash must be canonical
        /// and the state AUTHORIZED or COMPLETED.
        /// </summary>
        private static bool TryReadLegacyNetworkMigrationState(string path, out W6320LegacyNetworkMigrationState state)
        {
            state = null;
            try
            {
                byte[] plain;
                if (!TryReadProtectedFile(path, LegacyNetworkMigrationEntropy(), MaximumLicenseBytes, out plain))
                {
                    return false;
                }

                string text = new UTF8Encoding(false, true).GetString(plain);
                string[] lines;
                if (!TrySplitStrictLines(text, 4, out lines))
                {
                    return false;
                }

                if (!String.Equals(lines[0], "BW-NETZWERK-MIGRATION-1", StringComparison.Ordinal) ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("LegacySettingsHash=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("State=", StringComparison.Ordinal))
                {
                    return false;
                }

                string installationIdValue = lines[1].Substring("InstallationId=".Length);
                string hash = lines[2].Substring("LegacySettingsHash=".Length);
                string migrationState = lines[3].Substring("State=".Length);
                Guid guid;
                if (!Guid.TryParseExact(installationIdValue, "N", out guid) ||
                    !String.Equals(installationIdValue, installationId, StringComparison.Ordinal) ||
                    !IsCanonicalSha256Hex(hash) ||
                    (migrationState != "AUTHORIZED" && migrationState != "COMPLETED"))
                {
                    return false;
                }

                state = new W6320LegacyNetworkMigrationState
                {
                    InstallationId = installationIdValue,
                    LegacyNetworkSettingsHash = hash,
                    Completed = String.Equals(migrationState, "COMPLETED", StringComparison.Ordinal)
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the current installation id and a canonical hash are accepted; the readback
        /// compares completion and hash of both copies.
        /// </summary>
        private static void WriteLegacyNetworkMigrationStatePairLocked(W6320LegacyNetworkMigrationState state)
        {
            if (state == null ||
                !String.Equals(state.InstallationId, installationId, StringComparison.Ordinal) ||
                !IsCanonicalSha256Hex(state.LegacyNetworkSettingsHash))
            {
                throw new InvalidDataException("Ungültige BW-Netzwerkmigrationsfreigabe.");
            }

            string lines = "BW-NETZWERK-MIGRATION-1" +
                           "\nInstallationId=" + installationId +
                           "\nLegacySettingsHash=" + state.LegacyNetworkSettingsHash +
                           "\nState=" + (state.Completed ? "COMPLETED" : "AUTHORIZED") + "\n";
            byte[] plain = new UTF8Encoding(false, true).GetBytes(lines);
            byte[] protectedBytes = ProtectedData.Protect(
                plain,
                LegacyNetworkMigrationEntropy(),
                DataProtectionScope.CurrentUser);

            ReplaceLicenseFileDurably(legacyNetworkMigrationFile, protectedBytes);
            ReplaceLicenseFileDurably(legacyNetworkMigrationMirrorFile, protectedBytes);

            W6320LegacyNetworkMigrationState savedVerified;
            W6320LegacyNetworkMigrationState mirrorVerified;
            if (!TryReadLegacyNetworkMigrationState(legacyNetworkMigrationFile, out savedVerified) ||
                !TryReadLegacyNetworkMigrationState(legacyNetworkMigrationMirrorFile, out mirrorVerified) ||
                savedVerified.Completed != state.Completed ||
                mirrorVerified.Completed != state.Completed ||
                !String.Equals(savedVerified.LegacyNetworkSettingsHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal) ||
                !String.Equals(mirrorVerified.LegacyNetworkSettingsHash, state.LegacyNetworkSettingsHash, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Die Rückleseprüfung der BW-Netzwerkmigrationsfreigabe ist fehlgeschlagen.");
            }
        }

        /// <summary>
        /// Reconciles the identity phase with the anchor pair so both end at the higher of the two,
        /// then reports whether that is Completed. With no anchor and phase None it returns false.
        /// A missing or fully damaged anchor is rebuilt from the identity phase once that phase is
        /// past None. Example: identity Prepared and anchor Completed rewrite the identity as
        /// Completed; identity Completed and anchor Prepared rewrite the anchor as Completed.
        /// </summary>
        private static bool LoadNetworkStateInitializationLocked(out bool completed)
        {
            completed = false;

            W6320NetworkInitializationState initialization;
            bool loaded;
            try
            {
                loaded = TryLoadNetworkStateInitializationPairLocked(out initialization);
            }
            catch (InvalidDataException) when (networkStateInitializationPhase != W6320NetworkInitializationPhase.None)
            {
                initialization = new W6320NetworkInitializationState { InstallationId = installationId, Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed };
                WriteNetworkStateInitializationPairLocked(initialization);
                loaded = true;
            }
            if (!loaded)
            {
                if (networkStateInitializationPhase == W6320NetworkInitializationPhase.None)
                {
                    return false;
                }

                initialization = new W6320NetworkInitializationState { InstallationId = installationId, Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed };
                WriteNetworkStateInitializationPairLocked(initialization);
            }

            // An anchor only records PREPARED or COMPLETED, so a loaded anchor is never below
            // Prepared.
            W6320NetworkInitializationPhase validatedPhase =
                initialization.Completed ? W6320NetworkInitializationPhase.Completed
                                         : W6320NetworkInitializationPhase.Prepared;
            if (validatedPhase > networkStateInitializationPhase)
            {
                WriteInstallationIdentityPairLocked(installationId, validatedPhase);
                networkStateInitializationPhase = validatedPhase;
            }
            else if (networkStateInitializationPhase > validatedPhase)
            {
                initialization.Completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed;
                WriteNetworkStateInitializationPairLocked(initialization);
            }

            completed = networkStateInitializationPhase == W6320NetworkInitializationPhase.Completed;
            return true;
        }

        /// <summary>
        /// Returns false when neither file exists; throws when both are unreadable or when two
        /// readable copies name different installations. Completed wins between the copies and a
        /// single or disagreeing copy is rewritten to both paths.
        /// </summary>
        private static bool TryLoadNetworkStateInitializationPairLocked(out W6320NetworkInitializationState state)
        {
            state = null;

            bool mainExists = File.Exists(networkStateInitializationFile);
            bool mirrorExists = File.Exists(networkStateInitializationMirrorFile);
            if (!mainExists && !mirrorExists)
            {
                return false;
            }

            W6320NetworkInitializationState saved;
            W6320NetworkInitializationState mirror;
            bool savedReadable = TryReadNetworkStateInitialization(networkStateInitializationFile, out saved);
            bool mirrorReadable = TryReadNetworkStateInitialization(networkStateInitializationMirrorFile, out mirror);
            if (!savedReadable && !mirrorReadable)
            {
                throw new InvalidDataException("Der geschützte BW-Netzwerk-Initialisierungsanker ist beschädigt.");
            }

            if (savedReadable && mirrorReadable &&
                !String.Equals(saved.InstallationId, mirror.InstallationId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Die Spiegel des BW-Netzwerk-Initialisierungsankers widersprechen sich.");
            }

            state = savedReadable ? saved : mirror;
            if (savedReadable && mirrorReadable && (saved.Completed || mirror.Completed))
            {
                state.Completed = true;
            }
            if (!savedReadable || !mirrorReadable || (savedReadable && mirrorReadable && saved.Completed != mirror.Completed))
            {
                WriteNetworkStateInitializationPairLocked(state);
            }

            return true;
        }

        /// <summary>
        /// Three lines; the id must equal the current installation id and the state must be
        /// PREPARED or COMPLETED.
        /// </summary>
        private static bool TryReadNetworkStateInitialization(string path, out W6320NetworkInitializationState state)
        {
            state = null;
            try
            {
                byte[] plain;
                if (!TryReadProtectedFile(path, NetworkStateInitializationEntropy(), MaximumLicenseBytes, out plain))
                {
                    return false;
                }

                string text = new UTF8Encoding(false, true).GetString(plain);
                string[] lines;
                if (!TrySplitStrictLines(text, 3, out lines))
                {
                    return false;
                }

                if (!String.Equals(lines[0], "BW-NETZWERK-INITIALISIERUNG-1", StringComparison.Ordinal) ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("State=", StringComparison.Ordinal))
                {
                    return false;
                }

                string installationIdValue = lines[1].Substring("InstallationId=".Length);
                string value = lines[2].Substring("State=".Length);
                Guid guid;
                if (!Guid.TryParseExact(installationIdValue, "N", out guid) ||
                    !String.Equals(installationIdValue, installationId, StringComparison.Ordinal) ||
                    (value != "PREPARED" && value != "COMPLETED"))
                {
                    return false;
                }

                state = new W6320NetworkInitializationState
                {
                    InstallationId = installationIdValue,
                    Completed = String.Equals(value, "COMPLETED", StringComparison.Ordinal)
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the current installation id is accepted; the readback compares the completion flag
        /// of both copies.
        /// </summary>
        private static void WriteNetworkStateInitializationPairLocked(W6320NetworkInitializationState state)
        {
            if (state == null || !String.Equals(state.InstallationId, installationId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Ungültiger BW-Netzwerk-Initialisierungsanker.");
            }

            string lines = "BW-NETZWERK-INITIALISIERUNG-1" +
                           "\nInstallationId=" + installationId +
                           "\nState=" + (state.Completed ? "COMPLETED" : "PREPARED") + "\n";
            byte[] plain = new UTF8Encoding(false, true).GetBytes(lines);
            byte[] protectedBytes = ProtectedData.Protect(
                plain,
                NetworkStateInitializationEntropy(),
                DataProtectionScope.CurrentUser);

            ReplaceLicenseFileDurably(networkStateInitializationFile, protectedBytes);
            ReplaceLicenseFileDurably(networkStateInitializationMirrorFile, protectedBytes);

            W6320NetworkInitializationState savedVerified;
            W6320NetworkInitializationState mirrorVerified;
            if (!TryReadNetworkStateInitialization(networkStateInitializationFile, out savedVerified) ||
                !TryReadNetworkStateInitialization(networkStateInitializationMirrorFile, out mirrorVerified) ||
                savedVerified.Completed != state.Completed ||
                mirrorVerified.Completed != state.Completed)
            {
                throw new InvalidDataException("Die Rückleseprüfung des BW-Netzwerk-Initialisierungsankers ist fehlgeschlagen.");
            }
        }

        /// <summary>
        /// Clears both integrity keys, finishes or cleans up any prepared journal, then loads
        /// binding and license and checks that they match. LoadLicenseBinding and
        /// LoadInstalledLicense report damage through the keys without throwing; anything that
        /// throws, chiefly journal recovery, leaves Standard state with the binding key set and is
        /// rethrown.
        /// </summary>
        private static void LoadRecoveredLicenseStateLocked()
        {
            storedLicenseIntegrityKey = "";
            licenseBindingIntegrityKey = "";
            try
            {
                RecoverPreparedLicenseTransactionLocked();
                currentBinding = LoadLicenseBinding();
                current = LoadInstalledLicense();
                EnsureLicenseBindingConsistency();
            }
            catch
            {
                current = W6320LicenseState.Standard();
                currentBinding = W6320LicenseBindingState.Empty();
                if (!HasIntegrityFailureLocked())
                {
                    licenseBindingIntegrityKey = "Die geschützte Bindung der BW-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                }
                throw;
            }
        }

        /// <summary>
        /// Writes the unbound generation-0 state to the binding and anchor pairs, after
        /// ValidateBootstrapGenesisPersistenceLocked has made sure no bound state would be
        /// overwritten.
        /// </summary>
        private static void WriteLicensePersistenceGenesisLocked()
        {
            ValidateBootstrapGenesisPersistenceLocked();
            W6320LicenseBindingState genesis = W6320LicenseBindingState.Empty();
            WriteLicenseBindingPairLocked(genesis);
            WriteLicenseAnchorPairLocked(genesis);
        }

        /// <summary>
        /// Commits a verified license as the next binding generation. The target keeps the family,
        /// takes the higher tier and later issue time, and hashes the exact source text; if either
        /// of those differs from the license itself, nothing is written. Example: binding
        /// generation 2 at +2, importing +3 of the same family, gives target generation 3 at +3.
        /// The journal is written first, then applied; on failure recovery is tried, and if that
        /// fails too the state is locked to Standard.
        /// </summary>
        private static W6320LicenseState SaveInstalledLicenseTransactional(string sourceText, W6320LicenseState expected)
        {
            if (expected == null || !expected.IsValid || !String.Equals(sourceText, expected.SourceText, StringComparison.Ordinal))
                throw new ArgumentException("Gültiger kanonischer Lizenzstatus fehlt.", "expected");
            // Int64.MaxValue has no successor, so the next generation could not be formed.
            if (currentBinding == null || currentBinding.Generation == Int64.MaxValue)
                throw new InvalidDataException("Die Generation der BW-Lizenz kann nicht sicher erhöht werden.");
            if (currentBinding.Exists && !String.Equals(currentBinding.LicenseId, expected.LicenseId, StringComparison.Ordinal))
                throw new InvalidDataException("Der Lizenzkandidat gehört nicht zur dauerhaft gebundenen BW-Lizenzfamilie.");

            W6320LicenseBindingState targetBinding = new W6320LicenseBindingState
            {
                Exists = true,
                Generation = currentBinding.Generation + 1L,
                LicenseId = expected.LicenseId,
                HighestAdditionalWorkstations = Math.Max(currentBinding.Exists ? currentBinding.HighestAdditionalWorkstations : 0, expected.AdditionalWorkstations),
                LatestIssuedUtc = currentBinding.Exists && currentBinding.LatestIssuedUtc > expected.IssuedUtc ? currentBinding.LatestIssuedUtc : expected.IssuedUtc,
                ActiveLicenseHash = Sha256Hex(new UTF8Encoding(false, true).GetBytes(expected.SourceText))
            };
            // Example: binding highest +3 and a license with +2 give a target highest of 3, which
            // differs from 2, so the commit stops before any file is written.
            if (targetBinding.HighestAdditionalWorkstations != expected.AdditionalWorkstations ||
                targetBinding.LatestIssuedUtc != expected.IssuedUtc)
                throw new InvalidDataException("Der Lizenzkandidat ist nicht monoton zur dauerhaft gesicherten Freischaltung.");

            // A fresh transaction id makes two journals for the same target distinguishable in
            // LicenseTransactionsEqual.
            W6320LicenseTransactionState transaction = new W6320LicenseTransactionState
            {
                TransactionId = Guid.NewGuid().ToString("N"),
                TargetBinding = targetBinding,
                TargetLicenseSource = expected.SourceText
            };

            try
            {
                WritePreparedLicenseTransactionPairLocked(transaction);
                ApplyPreparedLicenseTransactionLocked(transaction);
            }
            catch (Exception applyException)
            {
                // When recovery succeeds the apply exception is dropped and the readback below
                // decides: success when recovery finished the same target, an exception otherwise.
                try
                {
                    RecoverPreparedLicenseTransactionLocked();
                }
                catch (Exception recoveryException)
                {
                    storedLicenseIntegrityKey = "Die gespeicherte BW-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                    licenseBindingIntegrityKey = "Die geschützte Bindung der BW-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                    current = W6320LicenseState.Standard();
                    currentBinding = W6320LicenseBindingState.Empty();
                    throw new InvalidDataException(W6320LicenseText.T("Die BW-Lizenz konnte nicht sicher zurückgesetzt werden: ") + recoveryException.Message, applyException);
                }
            }

            // The committed state is re-read from disk rather than taken from the target, so the
            // return value reflects what the files now hold.
            currentBinding = LoadLicenseBinding();
            current = LoadInstalledLicense();
            EnsureLicenseBindingConsistency();
            if (!LicensePersistenceStatesEqual(currentBinding, targetBinding) || !LicenseStatesEqual(current, expected))
                throw new InvalidDataException(W6320LicenseText.T("Die geschützte Rückleseprüfung der BW-Lizenz ist fehlgeschlagen."));
            return Clone(current);
        }

        /// <summary>
        /// Finishes an interrupted commit by rolling the journal forward, never backward. The
        /// anchor pair, written last during apply, is the commit pointer: an anchor generation
        /// above the target means the journal is stale and is only removed; an anchor equal to the
        /// target with all six files matching means the commit finished and only the journal is
        /// removed; an anchor one below the target means the apply is repeated. Anything else,
        /// including no readable anchor or conflicting anchors, throws.
        /// </summary>
        private static void RecoverPreparedLicenseTransactionLocked()
        {
            W6320LicenseTransactionState transaction;
            if (!TryLoadPreparedLicenseTransactionPairLocked(out transaction)) return;
            W6320LicenseBindingState savedAnchor;
            W6320LicenseBindingState mirrorAnchor;
            bool savedAnchorReadable = TryReadLicenseAnchor(licenseBindingMarkerFile, out savedAnchor);
            bool mirrorAnchorReadable = TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out mirrorAnchor);
            W6320LicenseBindingState target = transaction.TargetBinding;
            if (!savedAnchorReadable && !mirrorAnchorReadable)
                throw new InvalidDataException("Ein vorbereitetes BW-Lizenzjournal darf ohne validierten Vorgängeranker keinen Lizenzstand wiederbeleben.");
            // True when either anchor copy already holds the target, which means the interruption
            // came during the anchor writes or later.
            bool targetAlreadyAnchored =
                (savedAnchorReadable && LicensePersistenceStatesEqual(savedAnchor, target)) ||
                (mirrorAnchorReadable && LicensePersistenceStatesEqual(mirrorAnchor, target));
            if (savedAnchorReadable && mirrorAnchorReadable &&
                !LicensePersistenceStatesEqual(savedAnchor, mirrorAnchor) && !targetAlreadyAnchored)
                throw new InvalidDataException("Zwei widersprechende BW-Lizenzanker dürfen nicht durch ein Journal überschrieben werden.");
            Int64 highestAnchorGeneration = -1L;
            if (savedAnchorReadable) highestAnchorGeneration = savedAnchor.Generation;
            if (mirrorAnchorReadable && mirrorAnchor.Generation > highestAnchorGeneration) highestAnchorGeneration = mirrorAnchor.Generation;
            ValidatePreparedLicenseCounterAnchorsLocked(transaction, targetAlreadyAnchored, highestAnchorGeneration);
            if (highestAnchorGeneration > target.Generation)
            {
                // Ein weiter fortgeschrittener, gespiegelter DPAPI-Anker ist der autoritative
                // Commit-Zeiger. Das überlebt nach dem Abschluss das Löschen der Rückabwicklungsspiegel.
                CleanupPreparedLicenseTransactionAfterCommitLocked(transaction);
                return;
            }
            if ((savedAnchorReadable && savedAnchor.Generation == target.Generation && !LicensePersistenceStatesEqual(savedAnchor, target)) ||
                (mirrorAnchorReadable && mirrorAnchor.Generation == target.Generation && !LicensePersistenceStatesEqual(mirrorAnchor, target)))
                throw new InvalidDataException("Das vorbereitete BW-Lizenzjournal widerspricht einem Anker derselben Generation.");
            // Example: anchor at generation 4 and target 5 passes; target 6 would skip a
            // generation and throws.
            if (!targetAlreadyAnchored && highestAnchorGeneration >= 0L && target.Generation != highestAnchorGeneration + 1L)
                throw new InvalidDataException("Das vorbereitete BW-Lizenzjournal besitzt keine unmittelbar monotone Zielgeneration.");
            if (targetAlreadyAnchored)
            {
                if ((savedAnchorReadable && !LicensePersistenceStatesEqual(savedAnchor, target) && !IsMonotonicLicenseTransition(savedAnchor, target)) ||
                    (mirrorAnchorReadable && !LicensePersistenceStatesEqual(mirrorAnchor, target) && !IsMonotonicLicenseTransition(mirrorAnchor, target)))
                    throw new InvalidDataException("Der bereits teilweise gesetzte BW-Lizenzanker ist nicht monoton zu seinem Vorgänger.");
            }
            else
            {
                W6320LicenseBindingState previous = savedAnchorReadable ? savedAnchor : mirrorAnchor;
                if (!IsMonotonicLicenseTransition(previous, target))
                    throw new InvalidDataException("Das vorbereitete BW-Lizenzjournal ist nicht stufen-, zeit-, familien- und generationsmonoton.");
            }
            if (targetAlreadyAnchored && IsPreparedLicenseTargetFullyCommittedLocked(transaction))
            {
                CleanupPreparedLicenseTransactionAfterCommitLocked(transaction);
                return;
            }
            // Re-applying writes all three pairs again with the same bytes' content, so pairs
            // already at the target are simply rewritten.
            ApplyPreparedLicenseTransactionLocked(transaction);
        }

        // Der oberste validierte DPAPI-Anker darf ein Journal nur abschließen oder
        // zurückdrehen, wenn auch der signierte Lizenzstand und der andere
        // plattformgeschützte Spiegel zum Commit-Zeiger passen. Ein überschriebener
        // Spiegel ist kein Recovery-Signal, sondern wird geschlossen abgewiesen.
        private static void ValidatePreparedLicenseCounterAnchorsLocked(W6320LicenseTransactionState prepared, bool targetAlreadyAnchored, Int64 highestAnchorGeneration)
        {
            if (prepared == null || prepared.TargetBinding == null) throw new InvalidDataException("Vorbereitetes BW-Lizenzjournal fehlt.");
            W6320LicenseBindingState target = prepared.TargetBinding;
            W6320LicenseState preparedLicense;
            string preparedError;
            if (!TryParseAndVerifyCore(prepared.TargetLicenseSource, false, out preparedLicense, out preparedError) ||
                !TransactionMatchesVerifiedLicense(prepared, preparedLicense))
                throw new InvalidDataException("Das vorbereitete BW-Lizenzjournal besitzt keinen signierten Zielstand. " + preparedError);

            W6320LicenseBindingState savedBinding;
            W6320LicenseBindingState mirrorBinding;
            bool savedBindingReadable = TryReadLicenseBinding(licenseBindingFile, out savedBinding);
            bool mirrorBindingReadable = TryReadLicenseBinding(licenseBindingMirrorFile, out mirrorBinding);
            if ((File.Exists(licenseBindingFile) && !savedBindingReadable) || (File.Exists(licenseBindingMirrorFile) && !mirrorBindingReadable))
                throw new InvalidDataException("Ein vorhandener BW-Lizenzbindungsspiegel ist während der Journal-Recovery nicht validierbar.");
            if (!savedBindingReadable && !mirrorBindingReadable)
                throw new InvalidDataException("Ein vorbereitetes BW-Lizenzjournal darf ohne validen Bindungsgegenanker keinen Lizenzstand wiederbeleben.");

            bool targetBindingAlreadyPresent = false;
            bool previousBindingPresent = false;
            bool staleBindingPresent = false;
            // Binding classes: equal to the target, a newer generation (stale), or exactly one
            // generation before the target in a monotonic step (previous); anything else is a
            // conflict.
            foreach (W6320LicenseBindingState binding in new[] { savedBindingReadable ? savedBinding : null, mirrorBindingReadable ? mirrorBinding : null })
            {
                if (binding == null) continue;
                if (LicensePersistenceStatesEqual(binding, target)) targetBindingAlreadyPresent = true;
                else if (binding.Generation > target.Generation) staleBindingPresent = true;
                else if (IsMonotonicLicenseTransition(binding, target)) previousBindingPresent = true;
                else throw new InvalidDataException("Das vorbereitete BW-Lizenzjournal widerspricht einem aktuellen Bindungsgegenanker.");
            }
            // Two different binding copies are accepted only as one target and one predecessor,
            // which is the state left when apply stopped between the main and mirror binding
            // writes.
            if (savedBindingReadable && mirrorBindingReadable && !LicensePersistenceStatesEqual(savedBinding, mirrorBinding))
            {
                bool savedIsTarget = LicensePersistenceStatesEqual(savedBinding, target);
                bool mirrorIsTarget = LicensePersistenceStatesEqual(mirrorBinding, target);
                bool savedIsPrevious = IsMonotonicLicenseTransition(savedBinding, target);
                bool mirrorIsPrevious = IsMonotonicLicenseTransition(mirrorBinding, target);
                if ((!savedIsTarget || !mirrorIsPrevious) && (!mirrorIsTarget || !savedIsPrevious))
                    throw new InvalidDataException("Die Bindungsgegenanker des vorbereiteten BW-Lizenzjournals widersprechen sich.");
            }
            if (staleBindingPresent && highestAnchorGeneration <= target.Generation)
                throw new InvalidDataException("Ein altes BW-Lizenzjournal darf keinen neueren Bindungsstand überschreiben.");
            if (targetAlreadyAnchored && previousBindingPresent)
                throw new InvalidDataException("Ein bereits gesetzter Zielanker besitzt noch einen älteren Bindungsgegenanker.");

            W6320LicenseState savedLicense;
            W6320LicenseState mirrorLicense;
            bool savedLicenseReadable = TryReadInstalledLicense(installedLicenseFile, out savedLicense);
            bool mirrorLicenseReadable = TryReadInstalledLicense(installedLicenseMirrorFile, out mirrorLicense);
            if ((File.Exists(installedLicenseFile) && !savedLicenseReadable) || (File.Exists(installedLicenseMirrorFile) && !mirrorLicenseReadable))
                throw new InvalidDataException("Ein vorhandener BW-Lizenzspiegel ist während der Journal-Recovery nicht validierbar.");
            // At generation 1 the predecessor is genesis, which had no license files, so missing
            // license copies are allowed only then.
            if (target.Generation > 1L && !savedLicenseReadable && !mirrorLicenseReadable)
                throw new InvalidDataException("Ein vorbereitetes Folgejournal darf ohne validen Lizenzgegenanker keinen früheren Pro-Stand wiederbeleben.");
            bool targetLicensePresent = false;
            bool previousLicensePresent = false;
            bool staleLicensePresent = false;
            // A license copy is previous when it has the same family and no higher tier or later
            // issue time than the target; another family or higher values count as stale.
            foreach (W6320LicenseState license in new[] { savedLicenseReadable ? savedLicense : null, mirrorLicenseReadable ? mirrorLicense : null })
            {
                if (license == null) continue;
                if (LicenseStatesEqual(license, preparedLicense)) targetLicensePresent = true;
                else if (String.Equals(license.LicenseId, preparedLicense.LicenseId, StringComparison.Ordinal) &&
                         license.AdditionalWorkstations <= preparedLicense.AdditionalWorkstations &&
                         license.IssuedUtc <= preparedLicense.IssuedUtc) previousLicensePresent = true;
                else staleLicensePresent = true;
            }
            if (staleLicensePresent && highestAnchorGeneration <= target.Generation)
                throw new InvalidDataException("Ein altes BW-Lizenzjournal darf keinen neueren oder fremden Lizenzstand überschreiben.");
            if (targetAlreadyAnchored && previousLicensePresent)
                throw new InvalidDataException("Ein bereits gesetzter Zielanker besitzt noch einen älteren Lizenzgegenanker.");
            if (targetAlreadyAnchored && (!targetBindingAlreadyPresent || !targetLicensePresent))
                throw new InvalidDataException("Ein wieder eingespielter Zielanker besitzt keinen bestätigten Lizenz- und Bindungsgegenanker.");
        }

        /// <summary>
        /// A valid step raises the generation by exactly one. From the unbound state only
        /// generation 0 qualifies and any family may follow; otherwise the family must stay and
        /// tier and issue time may not fall. Example: generation 3 at +2 to generation 4 at +2 with
        /// a later time is valid; to generation 4 at +1 is not.
        /// </summary>
        private static bool IsMonotonicLicenseTransition(W6320LicenseBindingState previous, W6320LicenseBindingState target)
        {
            if (previous == null || target == null || !target.Exists || previous.Generation == Int64.MaxValue ||
                target.Generation != previous.Generation + 1L) return false;
            if (!previous.Exists) return previous.Generation == 0L;
            return String.Equals(previous.LicenseId, target.LicenseId, StringComparison.Ordinal) &&
                   target.HighestAdditionalWorkstations >= previous.HighestAdditionalWorkstations &&
                   target.LatestIssuedUtc >= previous.LatestIssuedUtc;
        }

        /// <summary>
        /// Writes the license, binding and anchor pairs in that order, verifies all six files and
        /// then deletes the journal. Writing the anchor last is what lets recovery use it as the
        /// commit pointer, and the journal stays on disk until the final check passes.
        /// </summary>
        private static void ApplyPreparedLicenseTransactionLocked(W6320LicenseTransactionState transaction)
        {
            if (transaction == null || transaction.TargetBinding == null) throw new InvalidDataException("Vorbereitetes BW-Lizenzjournal fehlt.");
            W6320LicenseState license;
            string error;
            if (!TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out license, out error) ||
                !TransactionMatchesVerifiedLicense(transaction, license))
                throw new InvalidDataException("Das vorbereitete BW-Lizenzjournal enthält keinen passenden signierten Zielstand. " + error);

            WriteInstalledLicensePairLocked(transaction.TargetLicenseSource, license);
            WriteLicenseBindingPairLocked(transaction.TargetBinding);
            WriteLicenseAnchorPairLocked(transaction.TargetBinding);
            if (!IsPreparedLicenseTargetFullyCommittedLocked(transaction)) throw new InvalidDataException("Die vollständige Rückleseprüfung des vorbereiteten BW-Lizenzziels ist fehlgeschlagen.");
            CleanupPreparedLicenseTransactionAfterCommitLocked(transaction);
        }

        /// <summary>
        /// True only when the journal's license re-verifies and all six license, binding and anchor
        /// copies are readable and equal to the target.
        /// </summary>
        private static bool IsPreparedLicenseTargetFullyCommittedLocked(W6320LicenseTransactionState transaction)
        {
            if (transaction == null || transaction.TargetBinding == null) return false;
            W6320LicenseState license;
            string error;
            if (!TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out license, out error) ||
                !TransactionMatchesVerifiedLicense(transaction, license)) return false;
            W6320LicenseState savedLicense;
            W6320LicenseState mirrorLicense;
            W6320LicenseBindingState savedBinding;
            W6320LicenseBindingState mirrorBinding;
            W6320LicenseBindingState savedAnchor;
            W6320LicenseBindingState mirrorAnchor;
            return TryReadInstalledLicense(installedLicenseFile, out savedLicense) &&
                   TryReadInstalledLicense(installedLicenseMirrorFile, out mirrorLicense) &&
                   LicenseStatesEqual(license, savedLicense) &&
                   LicenseStatesEqual(license, mirrorLicense) &&
                   TryReadLicenseBinding(licenseBindingFile, out savedBinding) &&
                   TryReadLicenseBinding(licenseBindingMirrorFile, out mirrorBinding) &&
                   TryReadLicenseAnchor(licenseBindingMarkerFile, out savedAnchor) &&
                   TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out mirrorAnchor) &&
                   LicensePersistenceStatesEqual(transaction.TargetBinding, savedBinding) &&
                   LicensePersistenceStatesEqual(transaction.TargetBinding, mirrorBinding) &&
                   LicensePersistenceStatesEqual(transaction.TargetBinding, savedAnchor) &&
                   LicensePersistenceStatesEqual(transaction.TargetBinding, mirrorAnchor);
        }

        /// <summary>
        /// Deletes both journal copies. When deletion fails, the failure is accepted only if the
        /// remaining journal files are readable and equal to the committed journal, because
        /// replaying such a journal later finds its target fully committed and removes it again.
        /// Any other leftover throws.
        /// </summary>
        private static void CleanupPreparedLicenseTransactionAfterCommitLocked(W6320LicenseTransactionState committed)
        {
            try
            {
                DeleteReplicatedFilesStrict(licenseTransactionFile, licenseTransactionMirrorFile);
            }
            catch (Exception cleanupException)
            {
                bool mainExists = File.Exists(licenseTransactionFile);
                bool mirrorExists = File.Exists(licenseTransactionMirrorFile);
                if (!mainExists && !mirrorExists) return;
                W6320LicenseTransactionState saved = null;
                W6320LicenseTransactionState mirror = null;
                bool savedReadable = !mainExists || TryReadPreparedLicenseTransaction(licenseTransactionFile, out saved);
                bool mirrorReadable = !mirrorExists || TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirror);
                if (!savedReadable || !mirrorReadable ||
                    (mainExists && !LicenseTransactionsEqual(committed, saved)) ||
                    (mirrorExists && !LicenseTransactionsEqual(committed, mirror)))
                    throw new InvalidDataException("Das abgeschlossene BW-Lizenzjournal konnte nicht sicher bereinigt werden.", cleanupException);
            }
        }

        /// <summary>
        /// The binding must describe exactly this verified license: same family, tier equal to the
        /// highest, time equal to the latest, hash of the exact source text, and identical source
        /// text.
        /// </summary>
        private static bool TransactionMatchesVerifiedLicense(W6320LicenseTransactionState transaction, W6320LicenseState verified)
        {
            W6320LicenseBindingState binding = transaction == null ? null : transaction.TargetBinding;
            return binding != null && binding.Exists && verified != null && verified.IsValid &&
                   String.Equals(binding.LicenseId, verified.LicenseId, StringComparison.Ordinal) &&
                   binding.HighestAdditionalWorkstations == verified.AdditionalWorkstations &&
                   binding.LatestIssuedUtc == verified.IssuedUtc &&
                   String.Equals(binding.ActiveLicenseHash, Sha256Hex(new UTF8Encoding(false, true).GetBytes(verified.SourceText)), StringComparison.Ordinal) &&
                   String.Equals(transaction.TargetLicenseSource, verified.SourceText, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false when no journal file exists; throws when both copies are unreadable or two
        /// readable copies differ. Unlike the other pair loaders it does not rewrite a missing
        /// copy.
        /// </summary>
        private static bool TryLoadPreparedLicenseTransactionPairLocked(out W6320LicenseTransactionState transaction)
        {
            transaction = null;
            bool mainExists = File.Exists(licenseTransactionFile);
            bool mirrorExists = File.Exists(licenseTransactionMirrorFile);
            if (!mainExists && !mirrorExists) return false;
            W6320LicenseTransactionState saved;
            W6320LicenseTransactionState mirror;
            bool savedReadable = TryReadPreparedLicenseTransaction(licenseTransactionFile, out saved);
            bool mirrorReadable = TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirror);
            if (!savedReadable && !mirrorReadable) throw new InvalidDataException("Das vorbereitete BW-Lizenzjournal ist beschädigt.");
            if (savedReadable && mirrorReadable && !LicenseTransactionsEqual(saved, mirror))
                throw new InvalidDataException("Die Spiegel des vorbereiteten BW-Lizenzjournals widersprechen sich.");
            transaction = savedReadable ? saved : mirror;
            return true;
        }

        /// <summary>
        /// Ten lines, with a size limit four times the license limit because the license travels as
        /// Base64 beside other fields. Each field needs its canonical form: generation at least 1
        /// without leading zeros, tier 1 to 4, canonical UTC time and upper-case hash. The embedded
        /// license is re-verified without the clock limit and must match the target binding
        /// exactly.
        /// </summary>
        private static bool TryReadPreparedLicenseTransaction(string path, out W6320LicenseTransactionState transaction)
        {
            transaction = null;
            try
            {
                byte[] plain;
                if (!TryReadProtectedFile(path, LicenseTransactionEntropy(), MaximumLicenseBytes * 4, out plain)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(plain), 10, out lines)) return false;
                if (lines[0] != "BW-LIZENZ-TRANSAKTION-1" || lines[1] != "Phase=PREPARED" ||
                    !lines[2].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("TransactionId=", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("Generation=", StringComparison.Ordinal) ||
                    !lines[5].StartsWith("LicenseId=", StringComparison.Ordinal) ||
                    !lines[6].StartsWith("HighestAdditionalWorkstations=", StringComparison.Ordinal) ||
                    !lines[7].StartsWith("LatestIssuedUtc=", StringComparison.Ordinal) ||
                    !lines[8].StartsWith("ActiveLicenseHash=", StringComparison.Ordinal) ||
                    !lines[9].StartsWith("LicenseSourceBase64=", StringComparison.Ordinal))
                    return false;
                string installationIdValue = lines[2].Substring("InstallationId=".Length);
                string id = lines[3].Substring("TransactionId=".Length);
                string generationText = lines[4].Substring("Generation=".Length);
                string licenseId = lines[5].Substring("LicenseId=".Length);
                string stationsText = lines[6].Substring("HighestAdditionalWorkstations=".Length);
                string issuedText = lines[7].Substring("LatestIssuedUtc=".Length);
                string activeHash = lines[8].Substring("ActiveLicenseHash=".Length);
                string licenseBase64 = lines[9].Substring("LicenseSourceBase64=".Length);
                Guid transactionGuid;
                Int64 generation;
                int stations;
                DateTime issued;
                if (!String.Equals(installationIdValue, installationId, StringComparison.Ordinal) ||
                    !Guid.TryParseExact(id, "N", out transactionGuid) ||
                    !Int64.TryParse(generationText, NumberStyles.None, CultureInfo.InvariantCulture, out generation) ||
                    generation < 1L || !String.Equals(generationText, generation.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !IsSafeIdentifier(licenseId, 16, 96) ||
                    !Int32.TryParse(stationsText, NumberStyles.None, CultureInfo.InvariantCulture, out stations) || stations < 1 || stations > 4 ||
                    !String.Equals(stationsText, stations.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !TryParseCanonicalUtc(issuedText, out issued) || !IsCanonicalSha256Hex(activeHash)) return false;
                byte[] licenseBytes;
                try { licenseBytes = Convert.FromBase64String(licenseBase64); } catch { return false; }
                if (licenseBytes.Length == 0 || licenseBytes.Length > MaximumLicenseBytes ||
                    !String.Equals(Convert.ToBase64String(licenseBytes), licenseBase64, StringComparison.Ordinal)) return false;
                string sourceLicense = new UTF8Encoding(false, true).GetString(licenseBytes);
                W6320LicenseState verified;
                string error;
                W6320LicenseTransactionState parsed = new W6320LicenseTransactionState
                {
                    TransactionId = id,
                    TargetBinding = new W6320LicenseBindingState { Exists = true, Generation = generation, LicenseId = licenseId, HighestAdditionalWorkstations = stations, LatestIssuedUtc = issued, ActiveLicenseHash = activeHash },
                    TargetLicenseSource = sourceLicense
                };
                if (!TryParseAndVerifyCore(sourceLicense, false, out verified, out error) ||
                    !TransactionMatchesVerifiedLicense(parsed, verified))
                    return false;
                transaction = parsed;
                return true;
            }
            catch { return false; }
        }

        private static void WritePreparedLicenseTransactionPairLocked(W6320LicenseTransactionState transaction)
        {
            W6320LicenseState license;
            string licenseError;
            // The same checks as the reader run before writing, so a journal that could never be
            // read back is never put on disk.
            if (transaction == null || transaction.TargetBinding == null || !Guid.TryParseExact(transaction.TransactionId, "N", out _) ||
                !IsValidLicensePersistenceState(transaction.TargetBinding) ||
                !TryParseAndVerifyCore(transaction.TargetLicenseSource, false, out license, out licenseError) ||
                !TransactionMatchesVerifiedLicense(transaction, license))
                throw new InvalidDataException("Ungültiges vorbereitetes BW-Lizenzjournal.");
            W6320LicenseBindingState binding = transaction.TargetBinding;
            string text = "BW-LIZENZ-TRANSAKTION-1" +
                "\nPhase=PREPARED" +
                "\nInstallationId=" + installationId +
                "\nTransactionId=" + transaction.TransactionId +
                "\nGeneration=" + binding.Generation.ToString(CultureInfo.InvariantCulture) +
                "\nLicenseId=" + binding.LicenseId +
                "\nHighestAdditionalWorkstations=" + binding.HighestAdditionalWorkstations.ToString(CultureInfo.InvariantCulture) +
                "\nLatestIssuedUtc=" + FormatUtc(binding.LatestIssuedUtc) +
                "\nActiveLicenseHash=" + binding.ActiveLicenseHash +
                "\nLicenseSourceBase64=" + Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(transaction.TargetLicenseSource)) + "\n";
            byte[] plain = new UTF8Encoding(false, true).GetBytes(text);
            byte[] protectedBytes = ProtectedData.Protect(plain, LicenseTransactionEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(licenseTransactionFile, protectedBytes);
            ReplaceLicenseFileDurably(licenseTransactionMirrorFile, protectedBytes);
            W6320LicenseTransactionState savedVerified;
            W6320LicenseTransactionState mirrorVerified;
            if (!TryReadPreparedLicenseTransaction(licenseTransactionFile, out savedVerified) ||
                !TryReadPreparedLicenseTransaction(licenseTransactionMirrorFile, out mirrorVerified) ||
                !LicenseTransactionsEqual(transaction, savedVerified) || !LicenseTransactionsEqual(transaction, mirrorVerified))
                throw new InvalidDataException("Die Rückleseprüfung des vorbereiteten BW-Lizenzjournals ist fehlgeschlagen.");
        }

        /// <summary>
        /// Equality covers id, license text and the complete target binding.
        /// </summary>
        private static bool LicenseTransactionsEqual(W6320LicenseTransactionState left, W6320LicenseTransactionState right)
        {
            return left != null && right != null &&
                String.Equals(left.TransactionId, right.TransactionId, StringComparison.Ordinal) &&
                String.Equals(left.TargetLicenseSource, right.TargetLicenseSource, StringComparison.Ordinal) &&
                LicensePersistenceStatesEqual(left.TargetBinding, right.TargetBinding);
        }

        /// <summary>
        /// The anchor pair is authoritative; at least one binding copy must equal it, and a
        /// differing or missing copy is overwritten from the anchor. On any error the binding key
        /// is set and Empty is returned without throwing, so later steps see no binding.
        /// </summary>
        private static W6320LicenseBindingState LoadLicenseBinding()
        {
            licenseBindingIntegrityKey = "";
            try
            {
                W6320LicenseBindingState anchor = LoadLicenseAnchorPairLocked();
                W6320LicenseBindingState saved;
                bool savedReadable = TryReadLicenseBinding(licenseBindingFile, out saved);
                W6320LicenseBindingState mirror;
                bool mirrorReadable = TryReadLicenseBinding(licenseBindingMirrorFile, out mirror);
                bool savedMatches = savedReadable && LicensePersistenceStatesEqual(anchor, saved);
                bool mirrorMatches = mirrorReadable && LicensePersistenceStatesEqual(anchor, mirror);
                if (!savedMatches && !mirrorMatches) throw new InvalidDataException("Kein Bindungsspiegel entspricht dem validierten BW-Lizenzanker.");
                if (!savedMatches || !mirrorMatches) WriteLicenseBindingPairLocked(anchor);
                return CloneBinding(anchor);
            }
            catch
            {
                licenseBindingIntegrityKey = "Die geschützte Bindung der BW-Lizenz ist beschädigt. Ein Lizenzwechsel bleibt bis zur sicheren Reparatur gesperrt.";
                return W6320LicenseBindingState.Empty();
            }
        }

        /// <summary>
        /// Both copies unreadable or two differing readable copies throw; a single readable copy is
        /// written back to both paths.
        /// </summary>
        private static W6320LicenseBindingState LoadLicenseAnchorPairLocked()
        {
            W6320LicenseBindingState savedAnchor;
            bool savedAnchorReadable = TryReadLicenseAnchor(licenseBindingMarkerFile, out savedAnchor);
            W6320LicenseBindingState mirrorAnchor;
            bool mirrorAnchorReadable = TryReadLicenseAnchor(licenseBindingMarkerMirrorFile, out mirrorAnchor);
            if (!savedAnchorReadable && !mirrorAnchorReadable)
                throw new InvalidDataException("Der validierte BW-Lizenzanker fehlt oder ist beschädigt.");
            if (savedAnchorReadable && mirrorAnchorReadable && !LicensePersistenceStatesEqual(savedAnchor, mirrorAnchor))
                throw new InvalidDataException("Die Spiegel des BW-Lizenzankers widersprechen sich.");
            W6320LicenseBindingState anchor = savedAnchorReadable ? savedAnchor : mirrorAnchor;
            if (!savedAnchorReadable || !mirrorAnchorReadable) WriteLicenseAnchorPairLocked(anchor);
            return anchor;
        }

        private static bool TryReadLicenseBinding(string path, out W6320LicenseBindingState loaded)
        {
            return TryReadLicensePersistenceState(path, "BW-LIZENZ-BINDUNG-2", LicenseBindingEntropy(), out loaded);
        }

        private static bool TryReadLicenseAnchor(string path, out W6320LicenseBindingState loaded)
        {
            return TryReadLicensePersistenceState(path, "BW-LIZENZ-ANKER-1", LicenseAnchorEntropy(), out loaded);
        }

        /// <summary>
        /// Shared reader for binding and anchor files, which differ only in format line and
        /// entropy. An unbound state (Bound=0) must be entirely empty: generation 0, no id or hash,
        /// tier 0 and the formatted minimum time. A bound state needs generation 1 or more, a safe
        /// id, tier 1 to 4, a real time and a canonical hash.
        /// </summary>
        private static bool TryReadLicensePersistenceState(string path, string format, byte[] entropy, out W6320LicenseBindingState loaded)
        {
            loaded = W6320LicenseBindingState.Empty();
            try
            {
                byte[] plain;
                if (!TryReadProtectedFile(path, entropy, MaximumLicenseBytes, out plain)) return false;
                string[] lines;
                if (!TrySplitStrictLines(new UTF8Encoding(false, true).GetString(plain), 8, out lines)) return false;
                if (!String.Equals(lines[0], format, StringComparison.Ordinal) ||
                    !lines[1].StartsWith("InstallationId=", StringComparison.Ordinal) ||
                    !lines[2].StartsWith("Bound=", StringComparison.Ordinal) ||
                    !lines[3].StartsWith("Generation=", StringComparison.Ordinal) ||
                    !lines[4].StartsWith("LicenseId=", StringComparison.Ordinal) ||
                    !lines[5].StartsWith("HighestAdditionalWorkstations=", StringComparison.Ordinal) ||
                    !lines[6].StartsWith("LatestIssuedUtc=", StringComparison.Ordinal) ||
                    !lines[7].StartsWith("ActiveLicenseHash=", StringComparison.Ordinal))
                    return false;
                string installationIdValue = lines[1].Substring("InstallationId=".Length);
                string bound = lines[2].Substring("Bound=".Length);
                string generationText = lines[3].Substring("Generation=".Length);
                string licenseId = lines[4].Substring("LicenseId=".Length);
                string stationsText = lines[5].Substring("HighestAdditionalWorkstations=".Length);
                string issuedText = lines[6].Substring("LatestIssuedUtc=".Length);
                string activeHash = lines[7].Substring("ActiveLicenseHash=".Length);
                if (!String.Equals(installationIdValue, installationId, StringComparison.Ordinal) ||
                    (bound != "0" && bound != "1") ||
                    !Int64.TryParse(generationText, NumberStyles.None, CultureInfo.InvariantCulture, out long generation) ||
                    generation < 0L || !String.Equals(generationText, generation.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !Int32.TryParse(stationsText, NumberStyles.None, CultureInfo.InvariantCulture, out int stations) ||
                    !String.Equals(stationsText, stations.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                    !TryParseCanonicalUtc(issuedText, out DateTime issued))
                    return false;
                bool exists = bound == "1";
                if (!exists)
                {
                    if (generation != 0L || licenseId.Length != 0 || stations != 0 ||
                        issued != DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) || activeHash.Length != 0)
                        return false;
                }
                else if (generation < 1L || !IsSafeIdentifier(licenseId, 16, 96) || stations < 1 || stations > 4 ||
                         issued == DateTime.MinValue || !IsCanonicalSha256Hex(activeHash))
                {
                    return false;
                }
                loaded = new W6320LicenseBindingState
                {
                    Exists = exists, Generation = generation, LicenseId = licenseId,
                    HighestAdditionalWorkstations = stations, LatestIssuedUtc = issued, ActiveLicenseHash = activeHash
                };
                return true;
            }
            catch { loaded = W6320LicenseBindingState.Empty(); return false; }
        }

        private static void WriteLicenseBindingPairLocked(W6320LicenseBindingState state)
        {
            WriteLicensePersistencePairLocked(state, "BW-LIZENZ-BINDUNG-2", LicenseBindingEntropy(), licenseBindingFile, licenseBindingMirrorFile, false);
        }

        private static void WriteLicenseAnchorPairLocked(W6320LicenseBindingState state)
        {
            WriteLicensePersistencePairLocked(state, "BW-LIZENZ-ANKER-1", LicenseAnchorEntropy(), licenseBindingMarkerFile, licenseBindingMarkerMirrorFile, true);
        }

        /// <summary>
        /// The anchor flag only selects which reader verifies the written copies; format and
        /// entropy are passed in by the two wrappers above.
        /// </summary>
        private static void WriteLicensePersistencePairLocked(W6320LicenseBindingState state, string format, byte[] entropy, string mainPath, string mirrorPath, bool anchor)
        {
            if (!IsValidLicensePersistenceState(state)) throw new InvalidDataException("Ungültiger dauerhafter BW-Lizenzzustand.");
            string text = format + "\nInstallationId=" + installationId +
                "\nBound=" + (state.Exists ? "1" : "0") +
                "\nGeneration=" + state.Generation.ToString(CultureInfo.InvariantCulture) +
                "\nLicenseId=" + state.LicenseId +
                "\nHighestAdditionalWorkstations=" + state.HighestAdditionalWorkstations.ToString(CultureInfo.InvariantCulture) +
                "\nLatestIssuedUtc=" + FormatUtc(state.LatestIssuedUtc) +
                "\nActiveLicenseHash=" + state.ActiveLicenseHash + "\n";
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(text), entropy, DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(mainPath, protectedBytes);
            ReplaceLicenseFileDurably(mirrorPath, protectedBytes);
            W6320LicenseBindingState mainVerified;
            W6320LicenseBindingState mirrorVerified;
            bool mainReadable = anchor ? TryReadLicenseAnchor(mainPath, out mainVerified) : TryReadLicenseBinding(mainPath, out mainVerified);
            bool mirrorReadable = anchor ? TryReadLicenseAnchor(mirrorPath, out mirrorVerified) : TryReadLicenseBinding(mirrorPath, out mirrorVerified);
            if (!mainReadable || !mirrorReadable || !LicensePersistenceStatesEqual(state, mainVerified) || !LicensePersistenceStatesEqual(state, mirrorVerified))
                throw new InvalidDataException("Die Rückleseprüfung des gespiegelten BW-Lizenzzustands ist fehlgeschlagen.");
        }

        /// <summary>
        /// Applies the reader's rules before writing, so an invalid state never reaches disk.
        /// </summary>
        private static bool IsValidLicensePersistenceState(W6320LicenseBindingState state)
        {
            if (state == null) return false;
            if (!state.Exists)
            {
                return state.Generation == 0L && String.IsNullOrEmpty(state.LicenseId) && state.HighestAdditionalWorkstations == 0 &&
                       state.LatestIssuedUtc == DateTime.MinValue && String.IsNullOrEmpty(state.ActiveLicenseHash);
            }
            return state.Generation >= 1L && IsSafeIdentifier(state.LicenseId, 16, 96) &&
                   state.HighestAdditionalWorkstations >= 1 && state.HighestAdditionalWorkstations <= 4 &&
                   state.LatestIssuedUtc != DateTime.MinValue && IsCanonicalSha256Hex(state.ActiveLicenseHash);
        }

        /// <summary>
        /// Needs the binding to be loaded first. Without a binding, any license file is flagged as
        /// damage; with one, a copy counts only when it matches the binding's id, tier, time and
        /// hash. The matching copy is rewritten to both paths when the other differs, and a failed
        /// rewrite flags the license and returns Standard.
        /// </summary>
        private static W6320LicenseState LoadInstalledLicense()
        {
            storedLicenseIntegrityKey = "";
            bool savedExists = File.Exists(installedLicenseFile);
            bool mirrorExists = File.Exists(installedLicenseMirrorFile);
            if (!currentBinding.Exists)
            {
                if (!savedExists && !mirrorExists) return W6320LicenseState.Standard();
                storedLicenseIntegrityKey = "Die gespeicherte BW-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                return W6320LicenseState.Standard();
            }
            W6320LicenseState saved;
            bool savedReadable = TryReadInstalledLicense(installedLicenseFile, out saved);
            W6320LicenseState mirror;
            bool mirrorReadable = TryReadInstalledLicense(installedLicenseMirrorFile, out mirror);
            bool savedMatches = savedReadable && CommittedLicenseMatchesBinding(saved, currentBinding);
            bool mirrorMatches = mirrorReadable && CommittedLicenseMatchesBinding(mirror, currentBinding);
            if (!savedMatches && !mirrorMatches)
            {
                storedLicenseIntegrityKey = "Die gespeicherte BW-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                return W6320LicenseState.Standard();
            }
            W6320LicenseState state = savedMatches ? saved : mirror;
            if (!savedMatches || !mirrorMatches)
            {
                try { WriteInstalledLicensePairLocked(state.SourceText, state); }
                catch
                {
                    storedLicenseIntegrityKey = "Die gespeicherte BW-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                    return W6320LicenseState.Standard();
                }
            }
            return Clone(state);
        }

        /// <summary>
        /// The plaintext is "BW-LIZENZ-LOCAL-1|" plus the installation id and "|", followed by the
        /// license as Base64; the id in both the prefix and the entropy ties the file to this
        /// installation. The license is re-verified without the clock limit.
        /// </summary>
        private static bool TryReadInstalledLicense(string path, out W6320LicenseState parsed)
        {
            parsed = W6320LicenseState.Standard();
            try
            {
                byte[] plain;
                if (!TryReadProtectedFile(path, LicenseEntropy(), MaximumLicenseBytes * 4, out plain)) return false;
                string text = new UTF8Encoding(false, true).GetString(plain);
                string prefix = "BW-LIZENZ-LOCAL-1|" + installationId + "|";
                if (!text.StartsWith(prefix, StringComparison.Ordinal)) return false;
                string base64 = text.Substring(prefix.Length);
                byte[] licenseBytes;
                try { licenseBytes = Convert.FromBase64String(base64); }
                catch { return false; }
                if (licenseBytes.Length == 0 || licenseBytes.Length > MaximumLicenseBytes ||
                    !String.Equals(Convert.ToBase64String(licenseBytes), base64, StringComparison.Ordinal)) return false;
                string error;
                return TryParseAndVerifyCore(new UTF8Encoding(false, true).GetString(licenseBytes), false, out parsed, out error);
            }
            catch { parsed = W6320LicenseState.Standard(); return false; }
        }

        private static void WriteInstalledLicensePairLocked(string sourceText, W6320LicenseState expected)
        {
            if (expected == null || !expected.IsValid || !String.Equals(sourceText, expected.SourceText, StringComparison.Ordinal))
                throw new InvalidDataException("Ungültiger aktiver BW-Lizenzstand.");
            string payload = "BW-LIZENZ-LOCAL-1|" + installationId + "|" +
                Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(sourceText));
            byte[] protectedBytes = ProtectedData.Protect(new UTF8Encoding(false, true).GetBytes(payload), LicenseEntropy(), DataProtectionScope.CurrentUser);
            ReplaceLicenseFileDurably(installedLicenseFile, protectedBytes);
            ReplaceLicenseFileDurably(installedLicenseMirrorFile, protectedBytes);
            W6320LicenseState verifiedSaved;
            W6320LicenseState verifiedMirror;
            if (!TryReadInstalledLicense(installedLicenseFile, out verifiedSaved) ||
                !TryReadInstalledLicense(installedLicenseMirrorFile, out verifiedMirror) ||
                !LicenseStatesEqual(expected, verifiedSaved) || !LicenseStatesEqual(expected, verifiedMirror))
                throw new InvalidDataException(W6320LicenseText.T("Die geschützte Rückleseprüfung der BW-Lizenz ist fehlgeschlagen."));
        }

        /// <summary>
        /// Same field rules as TransactionMatchesVerifiedLicense, applied to a loaded license and
        /// the committed binding.
        /// </summary>
        private static bool CommittedLicenseMatchesBinding(W6320LicenseState state, W6320LicenseBindingState binding)
        {
            return state != null && state.IsValid && binding != null && binding.Exists &&
                String.Equals(state.LicenseId, binding.LicenseId, StringComparison.Ordinal) &&
                state.AdditionalWorkstations == binding.HighestAdditionalWorkstations &&
                state.IssuedUtc == binding.LatestIssuedUtc &&
                String.Equals(Sha256Hex(new UTF8Encoding(false, true).GetBytes(state.SourceText)), binding.ActiveLicenseHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs after both loads: a binding failure forces Standard; with no binding a valid
        /// license is flagged; with a binding the license must match it exactly or it is flagged
        /// and replaced by Standard.
        /// </summary>
        private static void EnsureLicenseBindingConsistency()
        {
            if (!String.IsNullOrWhiteSpace(licenseBindingIntegrityKey)) { current = W6320LicenseState.Standard(); return; }
            if (!currentBinding.Exists)
            {
                if (!current.IsValid) return;
                storedLicenseIntegrityKey = "Die gespeicherte BW-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                current = W6320LicenseState.Standard(); return;
            }
            if (!CommittedLicenseMatchesBinding(current, currentBinding))
            {
                storedLicenseIntegrityKey = "Die gespeicherte BW-Lizenz ist beschädigt oder gehört nicht zu dieser Windows-Installation. Pro bleibt sicher gesperrt.";
                current = W6320LicenseState.Standard();
            }
        }

        /// <summary>
        /// Callers get a copy so the cached binding cannot be changed through the returned object.
        /// </summary>
        private static W6320LicenseBindingState CloneBinding(W6320LicenseBindingState value)
        {
            if (value == null) return W6320LicenseBindingState.Empty();
            return new W6320LicenseBindingState
            {
                Exists = value.Exists,
                Generation = value.Generation,
                LicenseId = value.LicenseId,
                HighestAdditionalWorkstations = value.HighestAdditionalWorkstations,
                LatestIssuedUtc = value.LatestIssuedUtc,
                ActiveLicenseHash = value.ActiveLicenseHash
            };
        }

        private static bool LicensePersistenceStatesEqual(W6320LicenseBindingState left, W6320LicenseBindingState right)
        {
            return left != null && right != null &&
                left.Exists == right.Exists &&
                left.Generation == right.Generation &&
                String.Equals(left.LicenseId, right.LicenseId, StringComparison.Ordinal) &&
                left.HighestAdditionalWorkstations == right.HighestAdditionalWorkstations &&
                left.LatestIssuedUtc == right.LatestIssuedUtc &&
                String.Equals(left.ActiveLicenseHash, right.ActiveLicenseHash, StringComparison.Ordinal);
        }

        private static bool LicenseStatesEqual(W6320LicenseState left, W6320LicenseState right)
        {
            return left != null && right != null &&
                left.IsValid == right.IsValid &&
                String.Equals(left.CustomerId, right.CustomerId, StringComparison.Ordinal) &&
                String.Equals(left.LicenseId, right.LicenseId, StringComparison.Ordinal) &&
                left.IssuedUtc == right.IssuedUtc &&
                left.AdditionalWorkstations == right.AdditionalWorkstations &&
                String.Equals(left.SourceText, right.SourceText, StringComparison.Ordinal);
        }

        /// <summary>
        /// Each file kind uses its own entropy built from a kind label, the compatibility customer
        /// id and the installation id, so a protected file copied to another kind's path or into
        /// another installation fails to unprotect.
        /// </summary>
        private static byte[] LicenseBindingEntropy() { return Sha256("BW-LIZENZ-BINDUNG-2|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] LicenseAnchorEntropy() { return Sha256("BW-LIZENZ-ANKER-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] LicenseTransactionEntropy() { return Sha256("BW-LIZENZ-TRANSAKTION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] LegacyNetworkMigrationEntropy() { return Sha256("BW-NETZWERK-MIGRATION-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }
        private static byte[] NetworkStateInitializationEntropy() { return Sha256("BW-NETZWERK-INITIALISIERUNG-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId); }

        /// <summary>
        /// CreateNew fails if the path already exists, and Flush(true) asks the system to write the
        /// data through to disk before the file is closed.
        /// </summary>
        private static void WriteLicenseBytesDurably(string path, byte[] bytes)
        {
            using (FileStream stream = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// Writes to a unique temporary file beside the target and then swaps it in with
        /// File.Replace, or File.Move when no target exists, so readers see either the old or the
        /// new complete file. The temporary file is removed when it is still present afterwards.
        /// </summary>
        private static void ReplaceLicenseFileDurably(string path, byte[] bytes)
        {
            if (String.IsNullOrWhiteSpace(path) || bytes == null || bytes.Length == 0)
                throw new ArgumentException("Ungültiges Ziel für eine dauerhafte BW-Lizenzdatei.", "path");

            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                WriteLicenseBytesDurably(temporaryPath, bytes);
                if (File.Exists(path))
                {
                    // No backup file is kept, and metadata merge errors are ignored so only the
                    // content swap can fail.
                    File.Replace(temporaryPath, path, null, true);
                }
                else
                {
                    File.Move(temporaryPath, path);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                catch
                {
                    // Eine vollständige neue Datei darf nicht rückwirkend fehlschlagen, wenn nur
                    // die Bereinigung eines vorhandenen eindeutigen Temporärpfads scheitert.
                }
            }
        }

        /// <summary>
        /// Size limits apply both to the file and to the unprotected output; any error, including
        /// another Windows user or the wrong entropy, returns false.
        /// </summary>
        private static bool TryReadProtectedFile(string path, byte[] entropy, int maximumBytes, out byte[] clear)
        {
            clear = null;
            try
            {
                if (String.IsNullOrWhiteSpace(path) || entropy == null || maximumBytes <= 0 || !File.Exists(path)) return false;
                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > maximumBytes) return false;
                byte[] raw = File.ReadAllBytes(path);
                if (raw.Length <= 0 || raw.Length > maximumBytes) return false;
                byte[] result = ProtectedData.Unprotect(raw, entropy, DataProtectionScope.CurrentUser);
                if (result == null || result.Length <= 0 || result.Length > maximumBytes) return false;
                clear = result;
                return true;
            }
            catch { clear = null; return false; }
        }

        /// <summary>
        /// Example: "A\nB\nC\n" with 3 gives A, B and C; a missing final LF, a CR, a tab, a byte
        /// order mark or an empty first or last line fails. Empty lines in the middle are kept and
        /// left to the callers' prefix checks.
        /// </summary>
        private static bool TrySplitStrictLines(string text, int expectedLineCount, out string[] lines)
        {
            lines = null;
            if (String.IsNullOrEmpty(text) || expectedLineCount <= 0 || text[0] == '\uFEFF' || text.IndexOf('\t') >= 0 ||
                text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal)) return false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (Char.IsControl(c) && c != '\n') return false;
            }
            string content = text.Substring(0, text.Length - 1);
            if (content.StartsWith("\n", StringComparison.Ordinal) || content.EndsWith("\n", StringComparison.Ordinal)) return false;
            string[] split = content.Split('\n');
            if (split.Length != expectedLineCount) return false;
            lines = split;
            return true;
        }

        /// <summary>
        /// Attempts both deletions even when the first fails; throws when either file still exists,
        /// and otherwise rethrows the last error even though both files are gone.
        /// </summary>
        private static void DeleteReplicatedFilesStrict(string mainPath, string mirrorPath)
        {
            Exception failure = null;
            foreach (string path in new[] { mainPath, mirrorPath })
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception exception) { failure = exception; }
            }
            if (File.Exists(mainPath) || File.Exists(mirrorPath))
                throw new InvalidDataException("Ein abgeschlossenes geschütztes BW-Journal konnte nicht vollständig entfernt werden.", failure);
            if (failure != null) throw failure;
        }

        /// <summary>
        /// MinValue is relabeled as UTC rather than converted, since converting could shift it by
        /// the local offset; the unbound state therefore always formats to the same text.
        /// </summary>
        private static string FormatUtc(DateTime value)
        {
            return (value == DateTime.MinValue ? DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc) : value.ToUniversalTime()).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only text that formats back to itself, so the stored time and its text form stay
        /// one to one.
        /// </summary>
        internal static bool TryParseCanonicalUtc(string text, out DateTime value)
        {
            value = DateTime.MinValue;
            DateTime parsed;
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return false;
            parsed = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            if (!String.Equals(text, FormatUtc(parsed), StringComparison.Ordinal)) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// Upper-case hex without dashes, 64 characters, which matches IsCanonicalSha256Hex.
        /// </summary>
        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes ?? new byte[0])).Replace("-", "");
        }

        private static bool IsHexText(string value)
        {
            if (String.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < value.Length; i++) if (!Uri.IsHexDigit(value[i])) return false;
            return true;
        }

        /// <summary>
        /// Requires exactly 64 hex characters in upper case; a lower-case hash fails.
        /// </summary>
        private static bool IsCanonicalSha256Hex(string value)
        {
            return value != null && value.Length == 64 && IsHexText(value) && String.Equals(value, value.ToUpperInvariant(), StringComparison.Ordinal);
        }

        private static byte[] InstallationEntropy()
        {
            return Sha256("BW-INSTALLATION-1|" + W1703EditionConfig.CompatibilityCustomerId);
        }

        private static byte[] LicenseEntropy()
        {
            return Sha256("BW-LIZENZ-LOCAL-1|" + W1703EditionConfig.CompatibilityCustomerId + "|" + installationId);
        }

        private static byte[] Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
            }
        }

        /// <summary>
        /// ASCII letters, digits, '-' and '_' only, within the given length; letters outside A to Z
        /// fail.
        /// </summary>
        private static bool IsSafeIdentifier(string value, int minimum, int maximum)
        {
            if (String.IsNullOrWhiteSpace(value) || value.Length < minimum || value.Length > maximum) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < 'A' || c > 'Z') && (c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-' && c != '_') return false;
            }
            return true;
        }

        /// <summary>
        /// Every failure reports the current license, so callers always see which state stayed in
        /// force.
        /// </summary>
        private static W6320LicenseImportResult Failure(W6320LicenseImportResult result, string message)
        {
            result.Success = false;
            result.Message = W6320LicenseText.T(message ?? "Die BW-Freischaltdatei wurde abgelehnt.");
            result.State = Clone(current);
            return result;
        }

        /// <summary>
        /// Returns a copy so callers cannot change the cached license through the result.
        /// </summary>
        private static W6320LicenseState Clone(W6320LicenseState value)
        {
            if (value == null) return W6320LicenseState.Standard();
            return new W6320LicenseState
            {
                IsValid = value.IsValid,
                CustomerId = value.CustomerId,
                LicenseId = value.LicenseId,
                IssuedUtc = value.IssuedUtc,
                AdditionalWorkstations = value.AdditionalWorkstations,
                SourceText = value.SourceText
            };
        }

        /// <summary>
        /// The id is tested too, because an empty id would make every id-bound entropy and file
        /// check meaningless.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (String.IsNullOrWhiteSpace(dataRoot) || String.IsNullOrWhiteSpace(installationId))
                throw new InvalidOperationException(W6320LicenseText.T("Die BW-Lizenzverwaltung ist noch nicht initialisiert."));
        }
    }
}
