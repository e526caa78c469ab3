/*
 * Describes the single sport module the program treats as active, and rejects writes that name any
 * other module id. Active builds its descriptor from fixed values, BowPlanningBoundary returns
 * exactly what Active returns, and AssertActiveWriteNamespace checks a caller's id against
 * ActiveModuleId before a write goes ahead.
 */
using System;

namespace ZenneRia
{
    /// <summary>
    /// Read-only once built: every property has a private setter and is set only in the
    /// constructor.
    /// </summary>
    sealed class W6100SportModuleDescriptor
    {
        public string Id           { get; private set; }
        public string DisplayName  { get; private set; }
        public string DataNamespace { get; private set; }
        public string CatalogFormat { get; private set; }
        public bool Enabled        { get; private set; }
        public bool RequiresIndependentValidation { get; private set; }

        public W6100SportModuleDescriptor(
            string id,
            string displayName,
            string dataNamespace,
            string catalogFormat,
            bool enabled,
            bool requiresIndependentValidation)
        {
            // Null arguments become empty strings, so the string properties are never null after
            // construction.
            Id            = id             ?? "";
            DisplayName   = displayName    ?? "";
            DataNamespace = dataNamespace  ?? "";
            CatalogFormat = catalogFormat  ?? "";
            Enabled       = enabled;
            RequiresIndependentValidation = requiresIndependentValidation;
        }
    }

    static class W6100SportBoundary
    {
        public const string ActiveModuleId = "bogen-armbrust";

        /// <summary>
        /// Each read constructs a new descriptor, so two reads have equal values but are different
        /// objects.
        /// </summary>
        public static W6100SportModuleDescriptor Active
        {
            get
            {
                return new W6100SportModuleDescriptor(
                    ActiveModuleId,
                    "Bogen / Armbrust",
                    "MILELOR-SPORT",
                    "MILELOR-CATALOG-1",
                    enabled: true,
                    requiresIndependentValidation: true);
            }
        }

        public static W6100SportModuleDescriptor BowPlanningBoundary
        {
            get { return Active; }
        }

        /// <summary>
        /// The comparison ignores case, so "Bogen-Armbrust" passes; null or any other id throws
        /// InvalidOperationException with the text looked up for "invalid".
        /// </summary>
        public static void AssertActiveWriteNamespace(string moduleId)
        {
            if (!string.Equals(moduleId, ActiveModuleId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(BW0300UiText.T("invalid"));
            }
        }
    }
}
