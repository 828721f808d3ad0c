namespace BlackBox.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class BlackBox : global::System.Configuration.ApplicationSettingsBase {
        
        private static BlackBox defaultInstance = ((BlackBox)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new BlackBox())));
        
        public static BlackBox Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en-GB")]
        public string lang {
            get {
                return ((string)(this["lang"]));
            }
            set {
                this["lang"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("6")]
        public double DURACION_MAXIMA_SUBTITULO {
            get {
                return ((double)(this["DURACION_MAXIMA_SUBTITULO"]));
            }
            set {
                this["DURACION_MAXIMA_SUBTITULO"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public double DURACION_MINIMA_SUBTITULO {
            get {
                return ((double)(this["DURACION_MINIMA_SUBTITULO"]));
            }
            set {
                this["DURACION_MINIMA_SUBTITULO"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("35")]
        public int LONGITUD_DE_LINEA_MAXIMA_SUBTITULO {
            get {
                return ((int)(this["LONGITUD_DE_LINEA_MAXIMA_SUBTITULO"]));
            }
            set {
                this["LONGITUD_DE_LINEA_MAXIMA_SUBTITULO"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("16")]
        public double CPS_MAXIMOS_SUBTITULO {
            get {
                return ((double)(this["CPS_MAXIMOS_SUBTITULO"]));
            }
            set {
                this["CPS_MAXIMOS_SUBTITULO"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8")]
        public double CPS_MINIMOS_SUBTITULO {
            get {
                return ((double)(this["CPS_MINIMOS_SUBTITULO"]));
            }
            set {
                this["CPS_MINIMOS_SUBTITULO"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.25")]
        public double PAUSA_MINIMA_ENTRE_DOS_SUBTITULOS {
            get {
                return ((double)(this["PAUSA_MINIMA_ENTRE_DOS_SUBTITULOS"]));
            }
            set {
                this["PAUSA_MINIMA_ENTRE_DOS_SUBTITULOS"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1.25")]
        public double BETA {
            get {
                return ((double)(this["BETA"]));
            }
            set {
                this["BETA"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BETA_ACTIVA {
            get {
                return ((bool)(this["BETA_ACTIVA"]));
            }
            set {
                this["BETA_ACTIVA"] = value;
            }
        }
    }
}
