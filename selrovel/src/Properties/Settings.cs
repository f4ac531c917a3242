/*
 * Declares the typed settings object that the rest of the program reads and writes through
 * Settings.Default. Each property maps one named entry of the ApplicationSettingsBase property bag
 * to a typed getter, and for user-scoped entries a setter. The two attributes above each property
 * set its scope and give the text of its default, which the settings system converts to the
 * property's type when no stored value exists. One instance is built on first use of the type and
 * shared by all callers, so a value set anywhere is seen everywhere. Nothing in this class writes
 * to disk; stored values change only when Save is called on that instance.
 */
namespace selrovel.Properties
{
    /// <summary>
    /// The program's settings. User settings are kept per user and saved on close; LsmUrl is an
    /// application setting that lcvu.exe.config can change.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Built once by the static initializer, so there is exactly one instance per process.
        /// Synchronized turns on locked access to the property bag, so properties may be read and
        /// written from more than one thread. The cast to Settings succeeds because the same object
        /// comes back with synchronization switched on.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Every caller goes through this property, so there is no way to get a second instance
        /// with separate in-memory values.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Application scope makes this value read-only at run time, so there is no setter. It is
        /// read from the application's configuration, and the default text applies only when the
        /// configuration gives none.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://www.uploadservice.example/catUpload")]
        public string LsmUrl
        {
            // The indexer key must match the property name exactly. A misspelt key throws when it
            // is looked up, not when the program is built. The same holds for every property
            // below.
            get { return ((string)(this["LsmUrl"])); }
        }

        /// <summary>
        /// Starts true for a user with no stored settings. Because it is user-scoped, setting it to
        /// false only lasts past this run if the settings are saved afterwards.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CdlUpgradeRequired
        {
            // The stored value is unboxed straight to bool. If the property bag held a value of
            // another type, this cast would throw InvalidCastException instead of falling back to
            // the default.
            get { return ((bool)(this["CdlUpgradeRequired"])); }
            set { this["CdlUpgradeRequired"] = value; }
        }

        /// <summary>
        /// Each bool flag below follows the same pattern: a user-scoped value whose default text
        /// "False" is converted to a bool when nothing is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DebugComms
        {
            get { return ((bool)(this["DebugComms"])); }
            set { this["DebugComms"] = value; }
        }

        /// <summary>
        /// The window flag and the four window doubles after it are all user-scoped, so each user
        /// has their own window state.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool WindowMaximised
        {
            get { return ((bool)(this["WindowMaximised"])); }
            set { this["WindowMaximised"] = value; }
        }

        /// <summary>
        /// Defaults to off, so a new user has this switched off until it is set and saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LsmEnableUse
        {
            get { return ((bool)(this["LsmEnableUse"])); }
            set { this["LsmEnableUse"] = value; }
        }

        /// <summary>
        /// Another per-user flag that defaults to off. As with the rest, it is only kept past this
        /// run once Save is called on Default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UnpairBluetoothLocators
        {
            get { return ((bool)(this["UnpairBluetoothLocators"])); }
            set { this["UnpairBluetoothLocators"] = value; }
        }

        /// <summary>
        /// Height, width, left and top are doubles because the default text is converted to the
        /// property type. Fractional values round-trip unchanged; they are not rounded to whole
        /// numbers here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("720")]
        public double WindowHeight
        {
            get { return ((double)(this["WindowHeight"])); }
            set { this["WindowHeight"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1100")]
        public double WindowWidth
        {
            get { return ((double)(this["WindowWidth"])); }
            set { this["WindowWidth"] = value; }
        }

        /// <summary>
        /// Left and top share the same default, so a user with no stored position starts with both
        /// values equal.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double WindowLeft
        {
            get { return ((double)(this["WindowLeft"])); }
            set { this["WindowLeft"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double WindowTop
        {
            get { return ((double)(this["WindowTop"])); }
            set { this["WindowTop"] = value; }
        }

        /// <summary>
        /// An int, so a fractional number of seconds cannot be stored. The getter returns whatever
        /// was last set; no range is checked here, so zero or a negative number would be returned
        /// as is.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public int ConnectionTimeoutSeconds
        {
            get { return ((int)(this["ConnectionTimeoutSeconds"])); }
            set { this["ConnectionTimeoutSeconds"] = value; }
        }

        /// <summary>
        /// The default text is converted to a DateTime with no time zone marker in it. The three
        /// report dates share one default, so with nothing stored the range from RptLatDateFrom to
        /// RptLatDateTo starts empty, with both ends equal.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2016-01-01T00:00:00")]
        public global::System.DateTime RptIncDateTime
        {
            get { return ((global::System.DateTime)(this["RptIncDateTime"])); }
            set { this["RptIncDateTime"] = value; }
        }

        /// <summary>
        /// Start of a date range stored separately from its end. Nothing here checks that it is
        /// earlier than RptLatDateTo.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2016-01-01T00:00:00")]
        public global::System.DateTime RptLatDateFrom
        {
            get { return ((global::System.DateTime)(this["RptLatDateFrom"])); }
            set { this["RptLatDateFrom"] = value; }
        }

        /// <summary>
        /// End of the range begun by RptLatDateFrom. Setting one bound never moves the other.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2016-01-01T00:00:00")]
        public global::System.DateTime RptLatDateTo
        {
            get { return ((global::System.DateTime)(this["RptLatDateTo"])); }
            set { this["RptLatDateTo"] = value; }
        }

        /// <summary>
        /// The ints from here to RptLat640HzGood come in Avg and Good pairs. There are seven pairs
        /// per prefix (Power, Radio, 8kHz, 33kHz, Auto, 512Hz and 640Hz), first under RptInc and
        /// then under RptLat. Every one is user-scoped with default 0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptIncPowerAvg
        {
            get { return ((int)(this["RptIncPowerAvg"])); }
            set { this["RptIncPowerAvg"] = value; }
        }

        /// <summary>
        /// Stored independently of its Avg partner; nothing here keeps the two values in any order
        /// relative to each other.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptIncPowerGood
        {
            get { return ((int)(this["RptIncPowerGood"])); }
            set { this["RptIncPowerGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptIncRadioAvg
        {
            get { return ((int)(this["RptIncRadioAvg"])); }
            set { this["RptIncRadioAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptIncRadioGood
        {
            get { return ((int)(this["RptIncRadioGood"])); }
            set { this["RptIncRadioGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc8kHzAvg
        {
            get { return ((int)(this["RptInc8kHzAvg"])); }
            set { this["RptInc8kHzAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc8kHzGood
        {
            get { return ((int)(this["RptInc8kHzGood"])); }
            set { this["RptInc8kHzGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc33kHzAvg
        {
            get { return ((int)(this["RptInc33kHzAvg"])); }
            set { this["RptInc33kHzAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc33kHzGood
        {
            get { return ((int)(this["RptInc33kHzGood"])); }
            set { this["RptInc33kHzGood"] = value; }
        }

        /// <summary>
        /// The Auto pair sits between 33kHz and 512Hz in both groups. Code that walks the pairs by
        /// name must use these exact spellings.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptIncAutoAvg
        {
            get { return ((int)(this["RptIncAutoAvg"])); }
            set { this["RptIncAutoAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptIncAutoGood
        {
            get { return ((int)(this["RptIncAutoGood"])); }
            set { this["RptIncAutoGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc512HzAvg
        {
            get { return ((int)(this["RptInc512HzAvg"])); }
            set { this["RptInc512HzAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc512HzGood
        {
            get { return ((int)(this["RptInc512HzGood"])); }
            set { this["RptInc512HzGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc640HzAvg
        {
            get { return ((int)(this["RptInc640HzAvg"])); }
            set { this["RptInc640HzAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptInc640HzGood
        {
            get { return ((int)(this["RptInc640HzGood"])); }
            set { this["RptInc640HzGood"] = value; }
        }

        /// <summary>
        /// Second group of seven pairs. Keys are built as "RptLat" plus the same suffixes as the
        /// RptInc group above, so the two groups can be read side by side without sharing any
        /// stored value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLatPowerAvg
        {
            get { return ((int)(this["RptLatPowerAvg"])); }
            set { this["RptLatPowerAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLatPowerGood
        {
            get { return ((int)(this["RptLatPowerGood"])); }
            set { this["RptLatPowerGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLatRadioAvg
        {
            get { return ((int)(this["RptLatRadioAvg"])); }
            set { this["RptLatRadioAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLatRadioGood
        {
            get { return ((int)(this["RptLatRadioGood"])); }
            set { this["RptLatRadioGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat8kHzAvg
        {
            get { return ((int)(this["RptLat8kHzAvg"])); }
            set { this["RptLat8kHzAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat8kHzGood
        {
            get { return ((int)(this["RptLat8kHzGood"])); }
            set { this["RptLat8kHzGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat33kHzAvg
        {
            get { return ((int)(this["RptLat33kHzAvg"])); }
            set { this["RptLat33kHzAvg"] = value; }
        }

        /// <summary>
        /// As with every int here, a missing stored value gives the default 0 rather than throwing.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat33kHzGood
        {
            get { return ((int)(this["RptLat33kHzGood"])); }
            set { this["RptLat33kHzGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLatAutoAvg
        {
            get { return ((int)(this["RptLatAutoAvg"])); }
            set { this["RptLatAutoAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLatAutoGood
        {
            get { return ((int)(this["RptLatAutoGood"])); }
            set { this["RptLatAutoGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat512HzAvg
        {
            get { return ((int)(this["RptLat512HzAvg"])); }
            set { this["RptLat512HzAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat512HzGood
        {
            get { return ((int)(this["RptLat512HzGood"])); }
            set { this["RptLat512HzGood"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat640HzAvg
        {
            get { return ((int)(this["RptLat640HzAvg"])); }
            set { this["RptLat640HzAvg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int RptLat640HzGood
        {
            get { return ((int)(this["RptLat640HzGood"])); }
            set { this["RptLat640HzGood"] = value; }
        }

        /// <summary>
        /// The string settings below with empty default text keep the same per-user scope. Each is
        /// returned as stored and is not trimmed or checked here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TransferredBy
        {
            get { return ((string)(this["TransferredBy"])); }
            set { this["TransferredBy"] = value; }
        }

        /// <summary>
        /// The four Lsm strings from here on are separate entries. Writing a new start code does
        /// not clear the stored sender or user values, so code that changes one must update the
        /// others itself.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LsmStartCode
        {
            get { return ((string)(this["LsmStartCode"])); }
            set { this["LsmStartCode"] = value; }
        }

        /// <summary>
        /// Sender name and department are stored apart, so they are set one after the other.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LsmSenderName
        {
            get { return ((string)(this["LsmSenderName"])); }
            set { this["LsmSenderName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LsmSenderDepartment
        {
            get { return ((string)(this["LsmSenderDepartment"])); }
            set { this["LsmSenderDepartment"] = value; }
        }

        /// <summary>
        /// Like the sender pair, user name and user department are two independent per-user
        /// entries.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LsmUserName
        {
            get { return ((string)(this["LsmUserName"])); }
            set { this["LsmUserName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LsmUserDepartment
        {
            get { return ((string)(this["LsmUserDepartment"])); }
            set { this["LsmUserDepartment"] = value; }
        }

        /// <summary>
        /// Each report keeps its own serial number entry, RptInc, RptLat and RptSum, so choosing a
        /// serial for one report does not change the others.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptIncSerialNumber
        {
            get { return ((string)(this["RptIncSerialNumber"])); }
            set { this["RptIncSerialNumber"] = value; }
        }

        /// <summary>
        /// Kept as a string even though its default text is numeric. Callers must parse it and deal
        /// with text that is not a number, because a stored non-numeric value is returned
        /// unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("15")]
        public string RptIncPeriod
        {
            get { return ((string)(this["RptIncPeriod"])); }
            set { this["RptIncPeriod"] = value; }
        }

        /// <summary>
        /// Free text with an empty default, returned exactly as last set.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptIncFor
        {
            get { return ((string)(this["RptIncFor"])); }
            set { this["RptIncFor"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptIncLocation
        {
            get { return ((string)(this["RptIncLocation"])); }
            set { this["RptIncLocation"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptIncType
        {
            get { return ((string)(this["RptIncType"])); }
            set { this["RptIncType"] = value; }
        }

        /// <summary>
        /// Like RptIncSerialNumber, but for the RptLat report only.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptLatSerialNumber
        {
            get { return ((string)(this["RptLatSerialNumber"])); }
            set { this["RptLatSerialNumber"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptLatFor
        {
            get { return ((string)(this["RptLatFor"])); }
            set { this["RptLatFor"] = value; }
        }

        /// <summary>
        /// The RptSum entries are only a serial and a For field, with no dates or Avg/Good pairs of
        /// their own.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptSumSerialNumber
        {
            get { return ((string)(this["RptSumSerialNumber"])); }
            set { this["RptSumSerialNumber"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RptSumFor
        {
            get { return ((string)(this["RptSumFor"])); }
            set { this["RptSumFor"] = value; }
        }

        /// <summary>
        /// Holds a culture name as plain text. Nothing here checks that it names a real culture, so
        /// any parsing of it happens elsewhere.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en-GB")]
        public string Language
        {
            get { return ((string)(this["Language"])); }
            // Assigning a new value only changes the shared instance in memory. The change is kept
            // for the next run once Save is called on Default.
            set { this["Language"] = value; }
        }
    }
}
