/*
 * Exposes named strings, images, points and flags stored in the assembly's embedded resources
 * through static, read-only properties. Every property reads the shared ResourceManager and passes
 * it the shared culture field. The manager is built on first use and kept in a static field, and
 * setting Culture once changes the language of every later lookup. Strings go through GetString.
 * Images, points and flags go through GetObject and a cast, so the stored value's type must match
 * the property's type. No property caches its value, so each read asks the manager again.
 */
namespace BlackBox {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // Esta clase se generó automáticamente mediante la clase StronglyTypedResourceBuilder
    // a través de una herramienta como ResGen o Visual Studio.
    // Para agregar o quitar un miembro, edite el archivo .ResX y, a continuación, vuelva a ejecutar ResGen
    // con la opción /str o recompile su proyecto de VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class BlackBox {
        
        /// <summary>
        /// Null until the ResourceManager getter first runs. From then on it holds the one manager
        /// that every property reads through. Code that needs a value should go through the
        /// property rather than this field, so that the lazy creation takes place.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Null unless Culture has been set. A null culture is passed straight to GetString and
        /// GetObject, which then use the calling thread's CurrentUICulture, so by default each
        /// thread sees its own UI language.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// Every member is static, so callers never need an instance. The attribute silences the
        /// analyzer rule about private code that is never called, which would otherwise flag this
        /// constructor.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal BlackBox() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Uses a reference check, so no user-defined equality is involved. The manager is
                // created only while the field is still null, and later reads skip straight to the
                // return.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name "BlackBox.BlackBox" must equal the name under which the
                    // .resources data is embedded in this assembly. The manager also uses it to
                    // find culture-specific satellite assemblies. If it stops matching, lookups
                    // throw MissingManifestResourceException instead of returning values.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BlackBox.BlackBox", typeof(BlackBox).Assembly);
                    // The manager is built in a local first and then stored, so the field changes
                    // from null to a fully constructed manager in a single assignment.
                    resourceMan = temp;
                }
                // Later calls return this same instance. The manager keeps the resource sets it
                // has loaded, so repeated property reads do not reload the embedded data for a
                // culture already seen.
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                // Returns whatever was last assigned, or null if nothing has been. Null means each
                // lookup falls back to the calling thread's CurrentUICulture.
                return resourceCulture;
            }
            set {
                // Takes effect on the next property read, for every thread, because the field is
                // static; assigning null restores per-thread behaviour. Example: with Culture null
                // and a thread UI culture of es-ES, a lookup tries es-ES, then es, then the
                // neutral resources in this assembly.
                resourceCulture = value;
            }
        }
        
        internal static string ABRIENDO_FICHERO_LABEL {
            get {
                // GetString returns the value stored under this exact key for the chosen culture
                // after fallback. It returns null when no resource set in the chain has the key,
                // and throws InvalidOperationException if the stored value is not a string. The
                // key text must match the resx entry exactly, including case.
                return ResourceManager.GetString("ABRIENDO_FICHERO_LABEL", resourceCulture);
            }
        }
        
        internal static string ABRIR_LABEL {
            get {
                // Each read of a string property performs a fresh lookup. If Culture changes
                // between two reads, the same property can return different text.
                return ResourceManager.GetString("ABRIR_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The property name is the key with its dot replaced by an underscore. The lookup uses the
        /// dotted key "abrirToolStripMenuItem.Image", and that is what must match the resource
        /// entry.
        /// </summary>
        internal static System.Drawing.Bitmap abrirToolStripMenuItem_Image {
            get {
                object obj = ResourceManager.GetObject("abrirToolStripMenuItem.Image", resourceCulture);
                // If the key is missing, GetObject returns null and this reference cast yields a
                // null Bitmap rather than throwing. An entry of another type throws
                // InvalidCastException here.
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string ACERCA_DE {
            get {
                return ResourceManager.GetString("ACERCA_DE", resourceCulture);
            }
        }
        
        internal static string ACERCA_DE_LABEL {
            get {
                return ResourceManager.GetString("ACERCA_DE_LABEL", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap acercaDeToolStripMenuItem_Image {
            get {
                object obj = ResourceManager.GetObject("acercaDeToolStripMenuItem.Image", resourceCulture);
                // Same pattern as the other image getters: GetObject under the dotted key, then a
                // reference cast, so a missing entry gives null rather than an exception.
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string ANALISIS_GENERAL {
            get {
                return ResourceManager.GetString("ANALISIS_GENERAL", resourceCulture);
            }
        }
        
        internal static string ANALISIS_PRELIMINAR_LABEL {
            get {
                return ResourceManager.GetString("ANALISIS_PRELIMINAR_LABEL", resourceCulture);
            }
        }
        
        internal static string ANALISIS_PRELIMINAR_OK {
            get {
                return ResourceManager.GetString("ANALISIS_PRELIMINAR_OK", resourceCulture);
            }
        }
        
        internal static string ANTERIOR_LABEL {
            get {
                return ResourceManager.GetString("ANTERIOR_LABEL", resourceCulture);
            }
        }
        
        internal static string APP_NAME_LABEL {
            get {
                // Like every string property, this returns whatever text the resource entry holds
                // for the resolved culture. Callers that build messages from it depend on that
                // text, not on the key name.
                return ResourceManager.GetString("APP_NAME_LABEL", resourceCulture);
            }
        }
        
        internal static string ARCHIVO_LABEL {
            get {
                return ResourceManager.GetString("ARCHIVO_LABEL", resourceCulture);
            }
        }
        
        internal static string AYUDA_LABEL {
            get {
                return ResourceManager.GetString("AYUDA_LABEL", resourceCulture);
            }
        }
        
        internal static string AYUDA_MENU_LABEL {
            get {
                return ResourceManager.GetString("AYUDA_MENU_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The key has a 1 before ".Image", and the property name keeps it. Callers must use
        /// ayudaToolStripMenuItem1_Image for this lookup to reach that entry.
        /// </summary>
        internal static System.Drawing.Bitmap ayudaToolStripMenuItem1_Image {
            get {
                object obj = ResourceManager.GetObject("ayudaToolStripMenuItem1.Image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BLACK_BOX_V {
            get {
                return ResourceManager.GetString("BLACK_BOX_V", resourceCulture);
            }
        }
        
        internal static string CAMBIOS_NO_GUARDADOS {
            get {
                return ResourceManager.GetString("CAMBIOS_NO_GUARDADOS", resourceCulture);
            }
        }
        
        /// <summary>
        /// CANTIDAD_DE_SUBTITULOS, CANTIDAD_SUBTITULOS_LABEL and CANTIDAD_TOTAL_SUBTITULOS are
        /// three separate entries. Editing the text of one does not change the others.
        /// </summary>
        internal static string CANTIDAD_DE_SUBTITULOS {
            get {
                return ResourceManager.GetString("CANTIDAD_DE_SUBTITULOS", resourceCulture);
            }
        }
        
        internal static string CANTIDAD_LINEAS_LARGAS {
            get {
                return ResourceManager.GetString("CANTIDAD_LINEAS_LARGAS", resourceCulture);
            }
        }
        
        internal static string CANTIDAD_SUBTITULOS_LABEL {
            get {
                return ResourceManager.GetString("CANTIDAD_SUBTITULOS_LABEL", resourceCulture);
            }
        }
        
        internal static string CANTIDAD_TOTAL_SUBTITULOS {
            get {
                return ResourceManager.GetString("CANTIDAD_TOTAL_SUBTITULOS", resourceCulture);
            }
        }

        internal static string CARACTERES {
            get {
                return ResourceManager.GetString("CARACTERES", resourceCulture);
            }
        }
        
        internal static string CODIGO_FUENTE_LABEL {
            get {
                return ResourceManager.GetString("CODIGO_FUENTE_LABEL", resourceCulture);
            }
        }
        
        internal static string CPS_HEADER_LABEL {
            get {
                return ResourceManager.GetString("CPS_HEADER_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Unlike the string and image getters, this one unboxes the result to bool. A missing
        /// entry makes GetObject return null, and the unboxing then throws NullReferenceException
        /// instead of giving false. An entry holding another type throws InvalidCastException.
        /// </summary>
        internal static bool CPS_UserAddedColumn {
            get {
                object obj = ResourceManager.GetObject("CPS.UserAddedColumn", resourceCulture);
                return ((bool)(obj));
            }
        }
        
        internal static string DEFINIR_PARAMETROS_LABEL {
            get {
                return ResourceManager.GetString("DEFINIR_PARAMETROS_LABEL", resourceCulture);
            }
        }
        
        internal static string DESEA_GUARDARLOS {
            get {
                return ResourceManager.GetString("DESEA_GUARDARLOS", resourceCulture);
            }
        }
        
        internal static string DURACION_LABEL {
            get {
                return ResourceManager.GetString("DURACION_LABEL", resourceCulture);
            }
        }
        
        internal static string DURACION_MAXIMA_SUBTITULO {
            get {
                return ResourceManager.GetString("DURACION_MAXIMA_SUBTITULO", resourceCulture);
            }
        }
        
        internal static string DURACION_MINIMA_SUBTITULO {
            get {
                return ResourceManager.GetString("DURACION_MINIMA_SUBTITULO", resourceCulture);
            }
        }
        
        /// <summary>
        /// Unboxes to bool under the key "Duracion.UserAddedColumn", so the entry must exist and
        /// hold a bool for the read to succeed; otherwise it throws rather than returning a
        /// default.
        /// </summary>
        internal static bool Duracion_UserAddedColumn {
            get {
                object obj = ResourceManager.GetObject("Duracion.UserAddedColumn", resourceCulture);
                return ((bool)(obj));
            }
        }
        
        internal static string ENTRADA_HEADER_LABEL {
            get {
                return ResourceManager.GetString("ENTRADA_HEADER_LABEL", resourceCulture);
            }
        }
        
        internal static string ERROR_ABRIENDO_FICHERO {
            get {
                return ResourceManager.GetString("ERROR_ABRIENDO_FICHERO", resourceCulture);
            }
        }
        
        /// <summary>
        /// ERROR_ABRIENDO_FICHERO_AYUDA and ERROR_ABRIR_FICHERO_AYUDA are distinct keys with
        /// distinct entries. Choosing the wrong property quietly returns a different string, or
        /// null if only one of them exists for the culture.
        /// </summary>
        internal static string ERROR_ABRIENDO_FICHERO_AYUDA {
            get {
                return ResourceManager.GetString("ERROR_ABRIENDO_FICHERO_AYUDA", resourceCulture);
            }
        }
        
        internal static string ERROR_ABRIR_FICHERO_AYUDA {
            get {
                return ResourceManager.GetString("ERROR_ABRIR_FICHERO_AYUDA", resourceCulture);
            }
        }
        
        internal static string ERROR_ACCESO_DENEGADO {
            get {
                return ResourceManager.GetString("ERROR_ACCESO_DENEGADO", resourceCulture);
            }
        }
        
        internal static string ERROR_ENTRADA_SALIDA {
            get {
                return ResourceManager.GetString("ERROR_ENTRADA_SALIDA", resourceCulture);
            }
        }
        
        internal static string ERROR_ESTRUCTURA {
            get {
                return ResourceManager.GetString("ERROR_ESTRUCTURA", resourceCulture);
            }
        }
        
        internal static string ERROR_FICHERO {
            get {
                return ResourceManager.GetString("ERROR_FICHERO", resourceCulture);
            }
        }
        
        internal static string ERROR_FICHERO_NO_ENCONTRADO {
            get {
                return ResourceManager.GetString("ERROR_FICHERO_NO_ENCONTRADO", resourceCulture);
            }
        }
        
        internal static string ERROR_LABEL {
            get {
                return ResourceManager.GetString("ERROR_LABEL", resourceCulture);
            }
        }
        
        internal static string ERROR_LEYENDO_FICHERO {
            get {
                return ResourceManager.GetString("ERROR_LEYENDO_FICHERO", resourceCulture);
            }
        }
        
        internal static string ERROR_MEMORIA_INSUFICIENTE {
            get {
                return ResourceManager.GetString("ERROR_MEMORIA_INSUFICIENTE", resourceCulture);
            }
        }
        
        internal static string ERROR_RUTA_NO_VALIDA {
            get {
                return ResourceManager.GetString("ERROR_RUTA_NO_VALIDA", resourceCulture);
            }
        }
        
        internal static string ERROR_RUTA_VACIA {
            get {
                return ResourceManager.GetString("ERROR_RUTA_VACIA", resourceCulture);
            }
        }
        
        /// <summary>
        /// ERROR_RUTA_VACIA_O_NO_VALIDA is its own entry and is not built from ERROR_RUTA_VACIA and
        /// ERROR_RUTA_NO_VALIDA. Editing either of those leaves this one unchanged.
        /// </summary>
        internal static string ERROR_RUTA_VACIA_O_NO_VALIDA {
            get {
                return ResourceManager.GetString("ERROR_RUTA_VACIA_O_NO_VALIDA", resourceCulture);
            }
        }
        
        internal static string ERROR_SINTAXIS_RUTA_NO_VALIDA {
            get {
                return ResourceManager.GetString("ERROR_SINTAXIS_RUTA_NO_VALIDA", resourceCulture);
            }
        }
        
        internal static string ESTRUCTURA_FICHERO_OK {
            get {
                return ResourceManager.GetString("ESTRUCTURA_FICHERO_OK", resourceCulture);
            }
        }
        
        internal static string FICHERO_MODIFICADO {
            get {
                return ResourceManager.GetString("FICHERO_MODIFICADO", resourceCulture);
            }
        }
        
        internal static string FILTRO_ARCHIVOS_LABEL {
            get {
                return ResourceManager.GetString("FILTRO_ARCHIVOS_LABEL", resourceCulture);
            }
        }
        
        internal static string FORMATO_LABEL {
            get {
                return ResourceManager.GetString("FORMATO_LABEL", resourceCulture);
            }
        }
        
        internal static string GUARDANDO_CAMBIOS_LABEL {
            get {
                return ResourceManager.GetString("GUARDANDO_CAMBIOS_LABEL", resourceCulture);
            }
        }
        
        internal static string GUARDAR_CAMBIOS {
            get {
                return ResourceManager.GetString("GUARDAR_CAMBIOS", resourceCulture);
            }
        }
        
        internal static string GUARDAR_COMO_LABEL {
            get {
                return ResourceManager.GetString("GUARDAR_COMO_LABEL", resourceCulture);
            }
        }
        
        internal static string GUARDAR_LABEL {
            get {
                return ResourceManager.GetString("GUARDAR_LABEL", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap guardarToolStripMenuItem_Image {
            get {
                object obj = ResourceManager.GetObject("guardarToolStripMenuItem.Image", resourceCulture);
                // Same image lookup as the other menu item getters. A null result must be handled
                // by any caller that assigns it, since no default image is supplied here.
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string IDIOMA_LABEL {
            get {
                return ResourceManager.GetString("IDIOMA_LABEL", resourceCulture);
            }
        }
        
        internal static string LEYENDO_FICHERO_LABEL {
            get {
                return ResourceManager.GetString("LEYENDO_FICHERO_LABEL", resourceCulture);
            }
        }
        
        internal static string LISTA_SUBTITULOS {
            get {
                return ResourceManager.GetString("LISTA_SUBTITULOS", resourceCulture);
            }
        }
        
        internal static string LONGITUD_HEADER_LABEL {
            get {
                return ResourceManager.GetString("LONGITUD_HEADER_LABEL", resourceCulture);
            }
        }
        
        internal static string LONGITUD_LINEAS_LABEL {
            get {
                return ResourceManager.GetString("LONGITUD_LINEAS_LABEL", resourceCulture);
            }
        }
        
        internal static string LONGITUD_TOTAL_LABEL {
            get {
                return ResourceManager.GetString("LONGITUD_TOTAL_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The third bool flag, read under "Longitud.UserAddedColumn" with the same unboxing. A
        /// missing or non-bool entry throws instead of returning a value.
        /// </summary>
        internal static bool Longitud_UserAddedColumn {
            get {
                object obj = ResourceManager.GetObject("Longitud.UserAddedColumn", resourceCulture);
                return ((bool)(obj));
            }
        }
        
        internal static string MAX_CPS_SUBTITULO {
            get {
                return ResourceManager.GetString("MAX_CPS_SUBTITULO", resourceCulture);
            }
        }
        
        internal static string MAX_LONGITUD_SUBTITULO {
            get {
                return ResourceManager.GetString("MAX_LONGITUD_SUBTITULO", resourceCulture);
            }
        }
        
        internal static string MEDIA_CPS {
            get {
                return ResourceManager.GetString("MEDIA_CPS", resourceCulture);
            }
        }
        
        internal static string MEDIA_DURACION_PAUSAS {
            get {
                return ResourceManager.GetString("MEDIA_DURACION_PAUSAS", resourceCulture);
            }
        }
        
        internal static System.Drawing.Point menuStrip1_TrayLocation {
            get {
                object obj = ResourceManager.GetObject("menuStrip1.TrayLocation", resourceCulture);
                // Point is a value type, so this getter unboxes. A missing key throws
                // NullReferenceException instead of returning a default point, and a stored value
                // of another type throws InvalidCastException.
                return ((System.Drawing.Point)(obj));
            }
        }
        
        internal static string MIN_B {
            get {
                return ResourceManager.GetString("MIN_B", resourceCulture);
            }
        }
        
        internal static string MIN_CPS_SUBTITULO {
            get {
                return ResourceManager.GetString("MIN_CPS_SUBTITULO", resourceCulture);
            }
        }
        
        internal static string MIN_PAUSA {
            get {
                return ResourceManager.GetString("MIN_PAUSA", resourceCulture);
            }
        }
        
        internal static string NUM_HEADER_LABEL {
            get {
                return ResourceManager.GetString("NUM_HEADER_LABEL", resourceCulture);
            }
        }
        
        internal static string NUMERO_LABEL {
            get {
                return ResourceManager.GetString("NUMERO_LABEL", resourceCulture);
            }
        }
        
        internal static string OPCIONES_LABEL {
            get {
                return ResourceManager.GetString("OPCIONES_LABEL", resourceCulture);
            }
        }
        
        internal static string PARAMETROS_LABEL {
            get {
                return ResourceManager.GetString("PARAMETROS_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The key contains an accented "á", and the property name keeps it, since C# identifiers
        /// allow such letters. The key string is compared character by character, so the resx entry
        /// must use the same form of that letter to be found.
        /// </summary>
        internal static System.Drawing.Bitmap parámetrosToolStripMenuItem_Image {
            get {
                object obj = ResourceManager.GetObject("parámetrosToolStripMenuItem.Image", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string PATH_INSTRUCCIONES_BLACKBOX {
            get {
                return ResourceManager.GetString("PATH_INSTRUCCIONES_BLACKBOX", resourceCulture);
            }
        }
        
        internal static string PAUSAS_BREVES {
            get {
                return ResourceManager.GetString("PAUSAS_BREVES", resourceCulture);
            }
        }
        
        internal static string PORCENTAJE_LABEL {
            get {
                return ResourceManager.GetString("PORCENTAJE_LABEL", resourceCulture);
            }
        }
        
        internal static string SALIDA_HEADER_LABEL {
            get {
                return ResourceManager.GetString("SALIDA_HEADER_LABEL", resourceCulture);
            }
        }
        
        internal static string SALIR_APLICACION {
            get {
                return ResourceManager.GetString("SALIR_APLICACION", resourceCulture);
            }
        }
        
        internal static string SALIR_LABEL {
            get {
                return ResourceManager.GetString("SALIR_LABEL", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap salirToolStripMenuItem_Image {
            get {
                object obj = ResourceManager.GetObject("salirToolStripMenuItem.Image", resourceCulture);
                // Image lookup like the others. Each read goes back to the manager, so callers
                // that need the bitmap repeatedly can keep the returned reference instead of
                // reading the property again.
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SEGUNDOS {
            get {
                return ResourceManager.GetString("SEGUNDOS", resourceCulture);
            }
        }
        
        internal static string SIGUIENTE_LABEL {
            get {
                return ResourceManager.GetString("SIGUIENTE_LABEL", resourceCulture);
            }
        }
        
        internal static System.Drawing.Point statusStrip1_TrayLocation {
            get {
                object obj = ResourceManager.GetObject("statusStrip1.TrayLocation", resourceCulture);
                // Unboxes a Point in the same way as menuStrip1_TrayLocation, so the entry
                // "statusStrip1.TrayLocation" must exist and hold a Point.
                return ((System.Drawing.Point)(obj));
            }
        }
        
        internal static string SUBTITULOS_CORTA_DURACION {
            get {
                return ResourceManager.GetString("SUBTITULOS_CORTA_DURACION", resourceCulture);
            }
        }
        
        /// <summary>
        /// Many names here come in pairs, such as SUBTITULOS_CORTA_DURACION and
        /// SUBTITULOS_CORTA_DURACION_LABEL. Each member of a pair has its own entry and is looked
        /// up independently.
        /// </summary>
        internal static string SUBTITULOS_CORTA_DURACION_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_CORTA_DURACION_LABEL", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_DOS_LINEAS {
            get {
                return ResourceManager.GetString("SUBTITULOS_DOS_LINEAS", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_DOS_LINEAS_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_DOS_LINEAS_LABEL", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_LABEL", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_LARGA_DURACION {
            get {
                return ResourceManager.GetString("SUBTITULOS_LARGA_DURACION", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_LARGA_DURACION_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_LARGA_DURACION_LABEL", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_LARGOS {
            get {
                return ResourceManager.GetString("SUBTITULOS_LARGOS", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_LARGOS_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_LARGOS_LABEL", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_LENTOS {
            get {
                return ResourceManager.GetString("SUBTITULOS_LENTOS", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_LENTOS_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_LENTOS_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        /// This key spells MAS_DE_DOS, while its partner SUBTITULOS_MAS_DOS_LINEAS omits DE. The
        /// two do not share a stem the way the other pairs do, and each is found only under its
        /// exact spelling.
        /// </summary>
        internal static string SUBTITULOS_MAS_DE_DOS_LINEAS_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_MAS_DE_DOS_LINEAS_LABEL", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_MAS_DOS_LINEAS {
            get {
                return ResourceManager.GetString("SUBTITULOS_MAS_DOS_LINEAS", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_RAPIDOS {
            get {
                return ResourceManager.GetString("SUBTITULOS_RAPIDOS", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_RAPIDOS_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_RAPIDOS_LABEL", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_UNA_LINEA {
            get {
                return ResourceManager.GetString("SUBTITULOS_UNA_LINEA", resourceCulture);
            }
        }
        
        internal static string SUBTITULOS_UNA_LINEA_LABEL {
            get {
                return ResourceManager.GetString("SUBTITULOS_UNA_LINEA_LABEL", resourceCulture);
            }
        }
        
        internal static string TEXTO_HEADER_LABEL {
            get {
                return ResourceManager.GetString("TEXTO_HEADER_LABEL", resourceCulture);
            }
        }
        
        internal static string TIEMPO_ENTRADA_LABEL {
            get {
                return ResourceManager.GetString("TIEMPO_ENTRADA_LABEL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like every string getter in this class, this one passes resourceCulture to GetString. A
        /// missing entry returns null rather than an empty string, so callers that use the result
        /// directly must handle null.
        /// </summary>
        internal static string TIEMPO_SALIDA_LABEL {
            get {
                return ResourceManager.GetString("TIEMPO_SALIDA_LABEL", resourceCulture);
            }
        }
    }
}
