namespace Console.Properties {
    
    
    /// <summary>
    ///   The console's user settings, kept per user by the LocalFileSettingsProvider.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// One instance serves the whole process. It is wrapped by Synchronized so it can be read
        /// and written from several threads.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Settings here are user-scoped: each user has their own value. Changes stay in memory
        /// until Save is called, as the options dialog does on OK.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int OpenQueryTool {
            get {
                return ((int)(this["OpenQueryTool"]));
            }
            set {
                this["OpenQueryTool"] = value;
            }
        }
        
        /// <summary>
        /// This starts as an empty string, not null, as do the other Previous settings below.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousBackupFile {
            get {
                return ((string)(this["PreviousBackupFile"]));
            }
            set {
                this["PreviousBackupFile"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousDatabaseName {
            get {
                return ((string)(this["PreviousDatabaseName"]));
            }
            set {
                this["PreviousDatabaseName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousHostInstance {
            get {
                return ((string)(this["PreviousHostInstance"]));
            }
            set {
                this["PreviousHostInstance"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PreviousQueryString {
            get {
                return ((string)(this["PreviousQueryString"]));
            }
            set {
                this["PreviousQueryString"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HideCreateWizardWelcomeScreen {
            get {
                return ((bool)(this["HideCreateWizardWelcomeScreen"]));
            }
            set {
                this["HideCreateWizardWelcomeScreen"] = value;
            }
        }
        
        /// <summary>
        /// The default is GO. The options dialog stores it trimmed and refuses a blank one.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("GO")]
        public string QueryBatchSeparator {
            get {
                return ((string)(this["QueryBatchSeparator"]));
            }
            set {
                this["QueryBatchSeparator"] = value;
            }
        }
        
        /// <summary>
        /// The default is 0, which the options dialog labels as no timeout.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int QueryCommandTimeOut {
            get {
                return ((int)(this["QueryCommandTimeOut"]));
            }
            set {
                this["QueryCommandTimeOut"] = value;
            }
        }
        
        /// <summary>
        /// The default is 0, which the options dialog labels as all rows.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int QueryMaxRowCount {
            get {
                return ((int)(this["QueryMaxRowCount"]));
            }
            set {
                this["QueryMaxRowCount"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int QueryMaxTextSize {
            get {
                return ((int)(this["QueryMaxTextSize"]));
            }
            set {
                this["QueryMaxTextSize"] = value;
            }
        }
        
        /// <summary>
        /// Line numbers, syntax colors and syntax errors are on by default; word wrap is off.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool QueryShowLineNumbers {
            get {
                return ((bool)(this["QueryShowLineNumbers"]));
            }
            set {
                this["QueryShowLineNumbers"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool QueryShowSyntaxColor {
            get {
                return ((bool)(this["QueryShowSyntaxColor"]));
            }
            set {
                this["QueryShowSyntaxColor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool QueryShowSyntaxErrors {
            get {
                return ((bool)(this["QueryShowSyntaxErrors"]));
            }
            set {
                this["QueryShowSyntaxErrors"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool QueryShowWordWrap {
            get {
                return ((bool)(this["QueryShowWordWrap"]));
            }
            set {
                this["QueryShowWordWrap"] = value;
            }
        }
        
        /// <summary>
        /// The default is 10. The options dialog allows 1 to 100 and pulls any other stored value
        /// into that range when it saves.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int QueryThreadCount {
            get {
                return ((int)(this["QueryThreadCount"]));
            }
            set {
                this["QueryThreadCount"] = value;
            }
        }
    }
}
