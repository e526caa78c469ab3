/*
 * Plain data holders for license import and binding, installation identity and network-migration
 * status. W6320LicenseState.Standard supplies the unlicensed default that every new import result
 * starts with. W6320LicenseBindingState.Empty supplies the no-binding default that every new
 * transaction state starts with. As a result these objects begin with empty strings, zero counts
 * and DateTime.MinValue rather than null references.
 */
using System;
using System.Security.Cryptography;

namespace ZenneRia
{
    internal sealed class W6320LicenseState
    {
        public bool IsValid;
        public string CustomerId = "";
        public string LicenseId = "";
        public DateTime IssuedUtc;
        public int AdditionalWorkstations;
        public string SourceText = "";

        /// <summary>
        /// The default is not valid, has no license id, uses DateTime.MinValue as its issue time
        /// and grants zero extra workstations; only CustomerId takes a real value, from
        /// W1703EditionConfig.
        /// </summary>
        public static W6320LicenseState Standard()
        {
            return new W6320LicenseState
            {
                IsValid                = false,
                CustomerId             = W1703EditionConfig.CompatibilityCustomerId,
                LicenseId              = "",
                IssuedUtc              = DateTime.MinValue,
                AdditionalWorkstations = 0,
                SourceText             = ""
            };
        }
    }

    internal sealed class W6320LicenseImportResult
    {
        public bool Success;
        public bool AlreadyActive;
        public bool DowngradeRejected;
        public string Message = "";
        /// <summary>
        /// Starts as the standard unlicensed state, so State is non-null even when an import
        /// reports failure.
        /// </summary>
        public W6320LicenseState State = W6320LicenseState.Standard();
    }

    internal sealed class W6320LicenseBindingState
    {
        public bool Exists;
        public string LicenseId = "";
        public long Generation;
        public int HighestAdditionalWorkstations;
        public DateTime LatestIssuedUtc;
        public string ActiveLicenseHash = "";

        /// <summary>
        /// Exists false marks the absence of a binding; because LatestIssuedUtc is
        /// DateTime.MinValue, no issue time compares earlier than it.
        /// </summary>
        public static W6320LicenseBindingState Empty()
        {
            return new W6320LicenseBindingState
            {
                Exists                       = false,
                LicenseId                    = "",
                Generation                   = 0,
                HighestAdditionalWorkstations = 0,
                LatestIssuedUtc              = DateTime.MinValue,
                ActiveLicenseHash            = ""
            };
        }
    }

    internal sealed class W6320LicenseTransactionState
    {
        public string TransactionId = "";
        /// <summary>
        /// Defaults to an empty binding, so a new transaction never carries a null TargetBinding.
        /// </summary>
        public W6320LicenseBindingState TargetBinding = W6320LicenseBindingState.Empty();
        public string TargetLicenseSource = "";
    }

    internal sealed class W6320IdentityBootstrapState
    {
        public string InstallationId = "";
        public string LegacyNetworkSettingsHash = "";
    }

    internal sealed class W6320InstallationIdentityState
    {
        public W6320NetworkInitializationPhase NetworkStateInitialization;
        public string InstallationId = "";
        public bool LegacyFormat;
    }

    internal sealed class W6320LegacyNetworkMigrationState
    {
        public bool Completed;
        public string InstallationId = "";
        public string LegacyNetworkSettingsHash = "";
    }

    internal sealed class W6320NetworkInitializationState
    {
        public bool Completed;
        public string InstallationId = "";
    }
}
