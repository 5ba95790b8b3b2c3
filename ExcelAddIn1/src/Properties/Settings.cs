/*
 * Typed access to the add-in's stored settings, built on ApplicationSettingsBase. Each property
 * goes through the base indexer with a key equal to its own name. When nothing has been stored,
 * the provider turns the text in DefaultSettingValue into the declared type. Default hands out one
 * shared, synchronized instance, so a value set by one caller is seen by the others. Setters
 * change values in memory only, and the values are written out when Save is called on that
 * instance. User-scoped entries have getters and setters, while the single application-scoped
 * entry has only a getter and cannot be changed through this class.
 */
using System.Configuration;

namespace ExcelAddIn1.Properties
{
    /// <summary>
    /// The add-in's user settings, kept per Windows user by the settings provider and written by
    /// Save(). The defaults are the values the readers fall back to. FirestoreProjectId is
    /// application-wide and read-only; it is empty, so the licence and managed-configuration
    /// servers are not reached and no licence is granted.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Created once, when the class is first used. Synchronized wraps it so that its property
        /// reads and writes are synchronized across threads, and every access through Default
        /// reaches this same object and its unsaved changes.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            // Always returns the same instance; no reload or new load happens on this call.
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string FirestoreProjectId
        {
            // The key must spell the property name exactly, because the indexer looks the entry up
            // by that string. A mismatch is not caught at compile time; it throws when the
            // property is read.
            get { return (string)this["FirestoreProjectId"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AlwaysUseDocumentPack
        {
            // The cast unboxes the stored object, so it works only because the provider has
            // already converted the default text 'False' to bool. Every getter below likewise
            // relies on its cast type matching the declared property type.
            get { return (bool)this["AlwaysUseDocumentPack"]; }
            // Assigning changes only the value held in memory. The stored user settings change
            // after Save, so a value that is set and never saved is back to the stored or default
            // value in the next session.
            set { this["AlwaysUseDocumentPack"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("20")]
        public int DocumentPackThreshold
        {
            get { return (int)this["DocumentPackThreshold"]; }
            // Any int is stored as given, including zero or negative values. Neither this setter
            // nor the other numeric setters below check the range.
            set { this["DocumentPackThreshold"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CheckForUpdates
        {
            get { return (bool)this["CheckForUpdates"]; }
            set { this["CheckForUpdates"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConfirmOverwriteBeforeSnipWrite
        {
            get { return (bool)this["ConfirmOverwriteBeforeSnipWrite"]; }
            set { this["ConfirmOverwriteBeforeSnipWrite"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool EnablePdfImageOcrAsync
        {
            get { return (bool)this["EnablePdfImageOcrAsync"]; }
            set { this["EnablePdfImageOcrAsync"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double ContinuousScrollSpeed
        {
            // The default text '1' is parsed as a double because the property is declared double;
            // the cast to double would fail if the stored value were a boxed int.
            get { return (double)this["ContinuousScrollSpeed"]; }
            set { this["ContinuousScrollSpeed"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double ZoomSensitivity
        {
            get { return (double)this["ZoomSensitivity"]; }
            set { this["ZoomSensitivity"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double ZoomSmoothness
        {
            get { return (double)this["ZoomSmoothness"]; }
            set { this["ZoomSmoothness"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Down")]
        public string DefaultSnipAutoMoveDirection
        {
            // Kept as free text with the default 'Down'. This accessor accepts any string, so the
            // values that readers understand are not enforced here; the same holds for the two
            // string entries that follow.
            get { return (string)this["DefaultSnipAutoMoveDirection"]; }
            set { this["DefaultSnipAutoMoveDirection"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Auto")]
        public string IconThemeOverride
        {
            get { return (string)this["IconThemeOverride"]; }
            set { this["IconThemeOverride"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("en")]
        public string UiLanguage
        {
            get { return (string)this["UiLanguage"]; }
            set { this["UiLanguage"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int DocSyncDockedWidth
        {
            get { return (int)this["DocSyncDockedWidth"]; }
            set { this["DocSyncDockedWidth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int WorkProgramDockedWidth
        {
            get { return (int)this["WorkProgramDockedWidth"]; }
            set { this["WorkProgramDockedWidth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DocSyncOpenDocked
        {
            get { return (bool)this["DocSyncOpenDocked"]; }
            set { this["DocSyncOpenDocked"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WorkProgramOpenDocked
        {
            get { return (bool)this["WorkProgramOpenDocked"]; }
            set { this["WorkProgramOpenDocked"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int MultiDocOuterSplitterDistance
        {
            get { return (int)this["MultiDocOuterSplitterDistance"]; }
            set { this["MultiDocOuterSplitterDistance"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int MultiDocContentSplitterDistance
        {
            get { return (int)this["MultiDocContentSplitterDistance"]; }
            set { this["MultiDocContentSplitterDistance"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DocSyncPresets
        {
            get { return (string)this["DocSyncPresets"]; }
            set { this["DocSyncPresets"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string NoteTemplatesJson
        {
            // Holds serialized text that this class neither parses nor validates, so a reader has
            // to cope with text that does not parse.
            get { return (string)this["NoteTemplatesJson"]; }
            set { this["NoteTemplatesJson"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenseCacheJson
        {
            // Like the entry above, this is stored as raw text and returned unchanged.
            get { return (string)this["LicenseCacheJson"]; }
            set { this["LicenseCacheJson"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenseKey
        {
            get { return (string)this["LicenseKey"]; }
            set { this["LicenseKey"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenseKeyProtected
        {
            // The accessor stores and returns the string unchanged. No conversion of its contents
            // takes place in this class, for this entry or for the other entries with the same
            // suffix.
            get { return (string)this["LicenseKeyProtected"]; }
            set { this["LicenseKeyProtected"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LicenseDeviceIdProtected
        {
            get { return (string)this["LicenseDeviceIdProtected"]; }
            set { this["LicenseDeviceIdProtected"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PersonalAiApiKeyProtected
        {
            get { return (string)this["PersonalAiApiKeyProtected"]; }
            set { this["PersonalAiApiKeyProtected"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UpdateCheckDismissedVersion
        {
            get { return (string)this["UpdateCheckDismissedVersion"]; }
            set { this["UpdateCheckDismissedVersion"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastNoteTextColor
        {
            get { return (string)this["LastNoteTextColor"]; }
            set { this["LastNoteTextColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastNoteBackgroundColor
        {
            get { return (string)this["LastNoteBackgroundColor"]; }
            set { this["LastNoteBackgroundColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("12")]
        public float LastNoteFontSize
        {
            // Declared float, so the default '12' becomes a boxed float and the getter casts to
            // float; unboxing it as a double would throw.
            get { return (float)this["LastNoteFontSize"]; }
            set { this["LastNoteFontSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TextSnipColor
        {
            // The five snip color entries are plain strings with no format check here; turning the
            // text into a color is left to whoever reads them.
            get { return (string)this["TextSnipColor"]; }
            set { this["TextSnipColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ErrorSnipColor
        {
            get { return (string)this["ErrorSnipColor"]; }
            set { this["ErrorSnipColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TickSnipColor
        {
            get { return (string)this["TickSnipColor"]; }
            set { this["TickSnipColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TableSnipColor
        {
            get { return (string)this["TableSnipColor"]; }
            set { this["TableSnipColor"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SumSnipColor
        {
            get { return (string)this["SumSnipColor"]; }
            set { this["SumSnipColor"] = value; }
        }
    }
}
