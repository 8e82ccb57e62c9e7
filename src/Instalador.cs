/*
 * A per-user installer that is also its own uninstaller and its own folder remover. Main chooses a
 * mode from command-line switches. It can uninstall, run as a temporary copy that deletes the
 * install folder once its parent exits, update silently and reopen the app, install silently, or
 * show the Ventana window. Instalar is the shared core: it closes the running app, extracts the
 * embedded zip, copies this executable in as the uninstaller, creates shortcuts through
 * WScript.Shell and writes the uninstall key under HKEY_CURRENT_USER. Desinstalar reads
 * InstallLocation back from that same key. The window keeps its texts in a position-indexed array
 * T, swapped between Spanish, English or a translation fetched on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Every member is static, and the nested Ventana form reads Idiomas, the text arrays and
/// DestinoPorDefecto directly.
/// </summary>
internal static class Instalador
    {
        /// <summary>
        /// Instalar writes this subkey, and Desinstalar reads InstallLocation from it and then
        /// deletes the whole tree, so both sides depend on this one path.
        /// </summary>
        const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BRALANOR";
        const string Version = "1.0 beta 111";
        /// <summary>
        /// The default target is %LOCALAPPDATA%\Programs\BRALANOR. It is used by silent install, by
        /// /actualizar without /destino:, as the uninstall fallback and as the initial text of the
        /// folder box.
        /// </summary>
        static readonly string DestinoPorDefecto = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\BRALANOR");
        /// <summary>
        /// The user-data folder under %APPDATA%. Uninstall removes it only when the user answers
        /// yes to the second question. The window stores idioma.txt in it.
        /// </summary>
        static readonly string Datos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRALANOR");

        // Los 100 idiomas de la app, con sus nombres reales. La instalación arranca en el
        // idioma del Windows y el usuario lo puede cambiar, como en la propia aplicación.
        static readonly string[,] Idiomas = {
            {"es","Español"}, {"en","English"}, {"fr","Français"}, {"de","Deutsch"}, {"it","Italiano"}, {"pt","Português"},
            {"ca","Català"}, {"gl","Galego"}, {"eu","Euskara"}, {"nl","Nederlands"}, {"pl","Polski"}, {"ro","Română"},
            {"ru","Русский"}, {"uk","Українська"}, {"tr","Türkçe"}, {"ar","العربية"}, {"he","עברית"}, {"fa","فارسی"},
            {"zh","中文"}, {"ja","日本語"}, {"ko","한국어"}, {"hi","हिन्दी"}, {"bn","বাংলা"}, {"ur","اردو"},
            {"pa","ਪੰਜਾਬੀ"}, {"ta","தமிழ்"}, {"te","తెలుగు"}, {"mr","मराठी"}, {"gu","ગુજરાતી"}, {"kn","ಕನ್ನಡ"},
            {"ml","മലയാളം"}, {"si","සිංහල"}, {"ne","नेपाली"}, {"th","ไทย"}, {"vi","Tiếng Việt"}, {"id","Bahasa Indonesia"},
            {"ms","Bahasa Melayu"}, {"tl","Filipino"}, {"jv","Basa Jawa"}, {"my","မြန်မာ"}, {"km","ខ្មែរ"}, {"lo","ລາວ"},
            {"mn","Монгол"}, {"kk","Қазақ"}, {"uz","Oʻzbek"}, {"az","Azərbaycan"}, {"ka","ქართული"}, {"hy","Հայերեն"},
            {"el","Ελληνικά"}, {"bg","Български"}, {"sr","Српски"}, {"hr","Hrvatski"}, {"bs","Bosanski"}, {"sl","Slovenščina"},
            {"mk","Македонски"}, {"sq","Shqip"}, {"cs","Čeština"}, {"sk","Slovenčina"}, {"hu","Magyar"}, {"be","Беларуская"},
            {"lt","Lietuvių"}, {"lv","Latviešu"}, {"et","Eesti"}, {"fi","Suomi"}, {"sv","Svenska"}, {"no","Norsk"},
            {"da","Dansk"}, {"is","Íslenska"}, {"ga","Gaeilge"}, {"cy","Cymraeg"}, {"gd","Gàidhlig"}, {"br","Brezhoneg"},
            {"oc","Occitan"}, {"lb","Lëtzebuergesch"}, {"fy","Frysk"}, {"mt","Malti"}, {"af","Afrikaans"}, {"sw","Kiswahili"},
            {"am","አማርኛ"}, {"ha","Hausa"}, {"yo","Yorùbá"}, {"ig","Igbo"}, {"zu","isiZulu"}, {"xh","isiXhosa"},
            {"so","Soomaali"}, {"ln","Lingála"}, {"wo","Wolof"}, {"mg","Malagasy"}, {"ht","Kreyòl ayisyen"}, {"qu","Runa Simi"},
            {"gn","Avañeʼẽ"}, {"ps","پښتو"}, {"sd","سنڌي"}, {"ku","Kurdî"}, {"tt","Татар"}, {"ky","Кыргызча"},
            {"tg","Тоҷикӣ"}, {"tk","Türkmen"}, {"eo","Esperanto"}, {"la","Latina"},
        };

        // Textos de la ventana, en español y en inglés. Para cualquier otro idioma se piden
        // traducidos al servicio, con los saltos de línea \r\n cambiados por espacios; lo que
        // no llegue traducido se queda en inglés. El tamaño y el orden de la lista no cambian.
        static readonly string[] TextosEs = {
            "Tu programa de DJ para Windows.\r\nSe instala en tu usuario, sin permisos de administrador.",
            "Carpeta de instalación:", "Cambiar…", "Acceso directo en el escritorio",
            "Acceso en el menú Inicio", "Idioma:", "Instalar", "Instalando…", "Instalado correctamente.",
            "Abrir DJ Music JR", "No se pudo instalar: ",
        };
        /// <summary>
        /// Same positions as TextosEs: 0 subtitle, 1 folder label, 2 change button, 3 desktop box,
        /// 4 Start menu box, 5 language label, 6 install, 7 installing, 8 success, 9 open app, 10
        /// error prefix. PonerTextos and Pulsar index by these numbers.
        /// </summary>
        static readonly string[] TextosEn = {
            "Your DJ software for Windows.\r\nInstalls in your user account, no administrator rights needed.",
            "Install folder:", "Change…", "Desktop shortcut",
            "Start menu shortcut", "Language:", "Install", "Installing…", "Installed successfully.",
            "Open DJ Music JR", "Could not install: ",
        };

        /// <summary>
        /// Windows Forms, the WScript.Shell COM object and FolderBrowserDialog all need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Switches are matched exactly and case-sensitively, anywhere in args. /silencioso
            // also makes uninstall skip its questions.
            bool silencioso = Array.IndexOf(args, "/silencioso") >= 0;
            // Uninstall is checked first, so /desinstalar wins over every other switch.
            if (Array.IndexOf(args, "/desinstalar") >= 0) { Desinstalar(silencioso); return; }

            // El desinstalador es una copia de este mismo programa: al quitar la app, una copia
            // lanzada desde %TEMP% borra la carpeta. Se espera al proceso que la ha lanzado antes de
            // tocar nada, y no se borra ninguna carpeta sin comprobar antes que es la de la app.
            foreach (string a in args)
            {
                // Only the first /borrar_carpeta: argument is acted on, because the loop returns
                // after handling it.
                if (!a.StartsWith("/borrar_carpeta:")) continue;
                // Substring(16) drops the 16-character prefix "/borrar_carpeta:", and Trim removes
                // the quotes that Desinstalar puts around the path.
                string destino = a.Substring(16).Trim('"');
                int padre = 0;
                foreach (string b in args)
                    if (b.StartsWith("/esperar:")) int.TryParse(b.Substring(9), out padre);
                // This waits at most 30 seconds for the launching uninstaller. If that process is
                // already gone, GetProcessById throws, the exception is swallowed and deletion
                // goes ahead immediately.
                try { if (padre > 0) System.Diagnostics.Process.GetProcessById(padre).WaitForExit(30000); } catch {}
                // GetFullPath normalises the path and TrimEnd strips a trailing backslash, so a
                // drive root such as C:\ becomes C:, only 2 characters long.
                string carpeta = Path.GetFullPath(destino).TrimEnd('\\');
                // Se protege la ruta suelta también: una carpeta demasiado corta (la raíz de una
                // unidad) no se borra nunca.
                if (carpeta.Length > 10 && Directory.Exists(carpeta)
                    && (File.Exists(Path.Combine(carpeta, "BRALANOR.exe"))
                        || File.Exists(Path.Combine(carpeta, "Desinstalar BRALANOR.exe"))))
                    BorrarCarpeta(carpeta);
                // This returns whether or not anything was deleted; this copy never shows a
                // window.
                return;
            }

            // Actualización desde la propia app: reinstala en su carpeta sin mostrar la ventana
            // y vuelve a abrir la aplicación.
            if (Array.IndexOf(args, "/actualizar") >= 0)
            {
                // The default folder is used unless /destino: is given; Substring(9) strips the
                // 9-character "/destino:" prefix.
                string destino = DestinoPorDefecto;
                foreach (string a in args) if (a.StartsWith("/destino:")) destino = a.Substring(9).Trim('"');
                try
                {
                    // No shortcuts are requested here, but Instalar still rebuilds them when
                    // old-named shortcuts exist. No progress callback is passed.
                    string exe = Instalar(destino, false, false, null);
                    // The installed executable starts through the shell with the install folder as
                    // its working directory.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                    { WorkingDirectory = destino, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // The message is fixed Spanish text, since no window or language choice exists
                    // in this mode.
                    MessageBox.Show("No se pudo actualizar DJ Music JR:\n" + ex.Message +
                        "\n\nTu versión anterior sigue instalada.", "DJ Music JR");
                    // La app se ha cerrado para actualizar: se vuelve a abrir la que haya en la carpeta.
                    try { string viejo = Path.Combine(destino, "BRALANOR.exe"); if (File.Exists(viejo)) System.Diagnostics.Process.Start(viejo); } catch {}
                }
                return;
            }

            if (silencioso)
            {
                // A silent install goes to the default folder with both shortcuts. Any error is
                // written to standard error and nothing is shown.
                try { Instalar(DestinoPorDefecto, true, true, null); }
                catch (Exception x) { Console.Error.WriteLine(x.Message); }
                return;
            }
            // With no recognised switch, the interactive window runs on this thread until it is
            // closed.
            Application.Run(new Ventana());
        }

        /// <summary>Cierra el BRALANOR si está abierto: primero se le pide salir con <c>/salir</c> en su
        /// propia ruta y, si no termina a tiempo, se le mata.</summary>
        static void CerrarBRALANOR()
        {
            // GetProcessesByName matches the name without .exe, so every running process with that
            // name is closed, whichever folder it runs from.
            foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcessesByName("BRALANOR"))
            {
                // The same executable is started again with /salir, followed by a 5-second wait.
                // If that wait fails or anything throws, such as access to MainModule being
                // refused, control falls through to Kill.
                try { System.Diagnostics.Process.Start(proc.MainModule.FileName, "/salir"); if (proc.WaitForExit(5000)) continue; } catch {}
                // Kill is followed by a 3-second wait, with errors ignored, so the caller can
                // continue while the process is still exiting.
                try { proc.Kill(); proc.WaitForExit(3000); } catch {}
            }
        }

        /// <summary>
        /// Builds a .lnk file through the late-bound WScript.Shell COM object. IconLocation
        /// "path,0" takes the first icon of the target. Nothing here catches errors, so a failure
        /// propagates and aborts Instalar.
        /// </summary>
        static void Acceso(string lnk, string destino, string carpeta, string descr)
        {
            // Donde no hay COM (Mono), el sustituto de stubs/WScript hace el acceso.
            Type t;
            try { t = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { t = typeof(WScript.Shell); }
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type s = sc.GetType();
            s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { destino });
            s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { carpeta });
            s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { destino + ",0" });
            s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { descr });
            s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        /// <summary>
        /// Runs the install steps in order: close app, unpack, uninstaller copy, shortcuts,
        /// registry. Progress reports 30 after the resource copy, 30 to 85 during extraction and
        /// 100 at the end. It returns the app's executable path and throws on failure. Example:
        /// with 10 file entries, after the 5th the bar gets 30 + (int)(55.0*5/10) = 57.
        /// </summary>
        public static string Instalar(string destino, bool escritorio, bool inicio, Action<int> progreso)
        {
            // La app puede estar abierta en este mismo destino: instalando encima de ella falla.
            // Se le cierra antes de escribir nada.
            CerrarBRALANOR();
            Directory.CreateDirectory(destino);
            // A GUID in "N" format (32 hex digits) gives a temp file name that cannot clash with a
            // parallel run.
            string zip = Path.Combine(Path.GetTempPath(), "bralanor_inst_" + Guid.NewGuid().ToString("N") + ".zip");
            // The package is the manifest resource named "payload.zip", copied out to disk so
            // ZipFile can open it by path.
            using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (FileStream fs = File.Create(zip)) rs.CopyTo(fs);
            if (progreso != null) progreso(30);
            // js/ se vacía entera antes de extraer y firma.json se quita, para que la instalación
            // quede exactamente como el paquete. Lo del usuario vive en %APPDATA%, no aquí.
            try { string jsAntiguo = Path.Combine(destino, "js"); if (Directory.Exists(jsAntiguo)) Directory.Delete(jsAntiguo, true); } catch {}
            try { File.Delete(Path.Combine(destino, "firma.json")); } catch {}
            try
            {
                using (ZipArchive paquete = ZipFile.OpenRead(zip))
                {
                    int n = 0, total = paquete.Entries.Count;
                    foreach (var e in paquete.Entries)
                    {
                        // Zip entry names use '/'. Converting them and calling GetFullPath resolves
                        // any "..", so the result can be compared with the destination.
                        string ruta = Path.GetFullPath(Path.Combine(destino, e.FullName.Replace('/', '\\')));
                        // Entries whose resolved path falls outside the destination are skipped
                        // without error.
                        if (!ruta.StartsWith(Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase)) continue;
                        // Directory entries end in '/'. They are created but not counted in n, while
                        // total counts them, so the bar can stay below 85 until the final 100.
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(ruta); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                        // true overwrites files left by a previous install.
                        e.ExtractToFile(ruta, true);
                        if (progreso != null) progreso(30 + (int)(55.0 * (++n) / total));
                    }
                }
            }
            // The temporary zip is deleted once extraction has finished, and also when it fails.
            finally { File.Delete(zip); }

            // The executable inside the package; this path becomes the shortcut target,
            // DisplayIcon and return value.
            string exe = Path.Combine(destino, "BRALANOR.exe");
            // El desinstalador es esta misma aplicación: extraído junto a la otra, funciona igual.
            string desinstalador = Path.Combine(destino, "Desinstalar BRALANOR.exe");
            // Location is the path of the running installer, so each install or update refreshes
            // the uninstaller with the same build.
            File.Copy(Assembly.GetExecutingAssembly().Location, desinstalador, true);

            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Programs is the current user's Start menu Programs folder, not the all-users one.
            string startmenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string accesoAntiguo = Path.Combine(desk, "BRALANOR.lnk");
            string grupoAntiguo = Path.Combine(startmenu, "BRALANOR");
            string grupo = Path.Combine(startmenu, "DJ Music JR");
            // Si ya había accesos con los nombres antiguos, se rehacen igual que la instalación
            // inicial los habría hecho, para que al actualizar el nombre también cambie.
            bool teniaAccesoAntiguo = File.Exists(accesoAntiguo);
            bool teniaGrupoAntiguo = Directory.Exists(grupoAntiguo);
            // The new desktop shortcut is written before the old one is deleted, so a failure in
            // Acceso never leaves the user with neither.
            if (escritorio || teniaAccesoAntiguo)
            {
                Acceso(Path.Combine(desk, "DJ Music JR.lnk"), exe, destino, "DJ Music JR");
                try { File.Delete(accesoAntiguo); } catch {}
            }
            // The Start menu group holds two links: one to the app and one to the uninstaller
            // copy.
            if (inicio || teniaGrupoAntiguo)
            {
                Directory.CreateDirectory(grupo);
                Acceso(Path.Combine(grupo, "DJ Music JR.lnk"), exe, destino, "DJ Music JR");
                Acceso(Path.Combine(grupo, "Desinstalar DJ Music JR.lnk"), desinstalador, destino, "Quitar DJ Music JR");
                try { if (teniaGrupoAntiguo) Directory.Delete(grupoAntiguo, true); } catch {}
            }

            // CreateSubKey opens the key or creates it, and each install overwrites the values.
            using (var k = Registry.CurrentUser.CreateSubKey(Clave))
            {
                k.SetValue("DisplayName", "DJ Music JR");
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "DJ Music JR");
                k.SetValue("InstallLocation", destino);
                k.SetValue("DisplayIcon", exe);
                // The path is quoted because the uninstaller's file name contains spaces;
                // /desinstalar routes Main to Desinstalar.
                k.SetValue("UninstallString", "\"" + desinstalador + "\" /desinstalar");
                // NoModify and NoRepair as DWORD 1 hide the Modify and Repair options in Windows'
                // installed-programs list.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            if (progreso != null) progreso(100);
            return exe;
        }

        /// <summary>
        /// Removes shortcuts, registry key, optional user data and finally the install folder. That
        /// last step happens either directly or through a temp copy when this process runs from
        /// inside that folder.
        /// </summary>
        static void Desinstalar(bool silencioso)
        {
            string destino = null;
            using (var k = Registry.CurrentUser.OpenSubKey(Clave))
                if (k != null) destino = k.GetValue("InstallLocation") as string;
            // Falls back to the default folder when the key or its InstallLocation value is
            // missing or empty.
            if (string.IsNullOrEmpty(destino)) destino = DestinoPorDefecto;

            // User data is only ever deleted after an interactive yes; a silent uninstall never
            // removes it.
            bool quitarDatos = false;
            if (!silencioso)
            {
                // Answering no returns before anything has been closed or deleted.
                if (MessageBox.Show("¿Quitar DJ Music JR de este ordenador?", "DJ Music JR",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                quitarDatos = MessageBox.Show("¿Borrar también tus datos (carátulas guardadas, asignaciones de la mesa y carpetas)?\r\nTu música NO se toca.",
                    "DJ Music JR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }

            // La app en marcha mantiene archivos abiertos dentro de la propia carpeta y no
            // dejaría borrarla: se cierra antes.
            CerrarBRALANOR();

            // El acceso del escritorio con su nombre nuevo y el antiguo, y las carpetas de Inicio
            // en sus dos nombres, nuevo y antiguo.
            try
            {
                // File.Delete does nothing for a missing file. Both calls share one try, so an
                // error on the first skips the second.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DJ Music JR.lnk"));
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRALANOR.lnk"));
            }
            catch {}
            // Each Start menu group is deleted in its own try, so a missing first group does not
            // stop the second.
            foreach (string g in new[] { "DJ Music JR", "BRALANOR" })
                try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), g), true); } catch {}
            // false stops DeleteSubKeyTree from throwing when the key is already gone.
            try { Registry.CurrentUser.DeleteSubKeyTree(Clave, false); } catch {}
            if (quitarDatos)
                try { Directory.Delete(Datos, true); } catch {}

            // El propio desinstalador es un archivo de la carpeta: Windows no deja borrarlo
            // mientras está en ejecución. Se copia a temporal y se lanza desde allí, y esa copia
            // borra la carpeta entera cuando este proceso ha terminado.
            string este = Assembly.GetExecutingAssembly().Location;
            // Solo se hace si el desinstalador es DE ESA carpeta; si no, se borra desde aquí.
            if (este.StartsWith(Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The temp name adds 8 hex characters of a GUID, so repeated uninstalls do not
                    // collide.
                    string tmp = Path.Combine(Path.GetTempPath(), "DJMusicJR-desinstalar-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(este, tmp, true);
                    // The quoted folder and this process's id become the /borrar_carpeta: and
                    // /esperar: arguments that Main parses in the temp copy.
                    var pi = new System.Diagnostics.ProcessStartInfo(tmp,
                        "/borrar_carpeta:\"" + destino + "\" /esperar:" + System.Diagnostics.Process.GetCurrentProcess().Id);
                    pi.UseShellExecute = false;
                    // A failure to copy or start is swallowed, in which case the install folder
                    // stays on disk.
                    System.Diagnostics.Process.Start(pi);
                }
                catch {}
            }
            else BorrarCarpeta(destino);

            // The confirmation appears before the temp copy has removed the folder, since that
            // copy waits for this process to exit.
            if (!silencioso) MessageBox.Show("DJ Music JR se ha quitado.", "DJ Music JR");
        }

        /// <summary>
        /// Tries up to 20 times with a 500 ms pause after each failure, about 10 seconds at most.
        /// It stops as soon as the folder no longer exists and gives up silently.
        /// </summary>
        static void BorrarCarpeta(string destino)
        {
            for (int i = 0; i < 20 && Directory.Exists(destino); i++)
            {
                try { Directory.Delete(destino, true); }
                catch { Thread.Sleep(500); }
            }
        }

        // ------------------------------------------------------------------ ventana
        class Ventana : Form
        {
            TextBox ruta = new TextBox();
            CheckBox cEsc = new CheckBox(), cIni = new CheckBox();
            Button bi = new Button(), bn = new Button();
            ProgressBar pb = new ProgressBar();
            Label s, msg = new Label(), l, li = new Label();
            ComboBox cIdi = new ComboBox();
            /// <summary>
            /// Null until an install succeeds; once set, the main button opens the app instead of
            /// installing.
            /// </summary>
            string exe;
            /// <summary>
            /// Always one whole 11-entry array, replaced and never edited in place, so a reader
            /// never sees a half-updated set.
            /// </summary>
            string[] T = TextosEs;
            // El idioma puede cambiar mientras llega una traducción: solo se aplica la respuesta
            // del último idioma elegido, así que una respuesta tardía nunca pisa la última elección.
            string idiomaElegido = "es";

            /// <summary>
            /// Applies T to every static label and button. msg is not touched, so a status line
            /// keeps the language it was written in.
            /// </summary>
            void PonerTextos()
            {
                s.Text = T[0]; l.Text = T[1]; bn.Text = T[2]; cEsc.Text = T[3]; cIni.Text = T[4]; li.Text = T[5];
                if (exe == null) bi.Text = T[6]; else bi.Text = T[9];
            }

            /// <summary>
            /// Maps the combo position to a row of Idiomas. Spanish and English apply at once. Any
            /// other language shows English and starts a background request for translated texts.
            /// </summary>
            void CambiarIdioma()
            {
                int sel = cIdi.SelectedIndex;
                // SelectedIndex is -1 when nothing is selected.
                if (sel < 0) return;
                string codigo = Idiomas[sel, 0];
                idiomaElegido = codigo;
                if (codigo == "es") { T = TextosEs; PonerTextos(); return; }
                if (codigo == "en") { T = TextosEn; PonerTextos(); return; }
                // Mientras llega la traducción, la ventana se queda en inglés.
                T = TextosEn; PonerTextos();
                // The request runs off the UI thread so the window stays responsive. IsBackground
                // stops it from keeping the process alive after the window closes.
                new Thread(() =>
                {
                    try
                    {
                        // This sets TLS 1.2 for the whole process, since .NET Framework 4.5 does
                        // not enable it by default.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        var json = new JavaScriptSerializer();
                        // The JSON body carries the language code and the Spanish texts with line
                        // breaks replaced by spaces, which are the same keys looked up below.
                        string cuerpo = json.Serialize(new { idioma = codigo, textos = TextosEs.Select(x => x.Replace("\r\n", " ")).ToArray() });
                        var req = (HttpWebRequest)WebRequest.Create(System.Configuration.ConfigurationManager.AppSettings["servicioTraduccion"]);
                        req.Method = "POST";
                        req.ContentType = "application/json";
                        // A 20-second limit applies. A timeout, an HTTP error status (GetResponse
                        // throws) or a malformed reply all end in the empty catch, leaving English
                        // on screen.
                        req.Timeout = 20000;
                        req.UserAgent = "BRALANOR-Instalador";
                        byte[] datos = Encoding.UTF8.GetBytes(cuerpo);
                        using (Stream rs = req.GetRequestStream()) rs.Write(datos, 0, datos.Length);
                        string respuesta;
                        using (WebResponse resp = req.GetResponse())
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                            respuesta = sr.ReadToEnd();
                        // The reply must be a JSON object whose "textos" member maps each
                        // space-joined Spanish text to its translation. Any other shape returns or
                        // throws into the catch.
                        var obj = (Dictionary<string, object>)json.DeserializeObject(respuesta);
                        var tx = obj.ContainsKey("textos") ? obj["textos"] as Dictionary<string, object> : null;
                        if (tx == null) return;
                        // The array is rebuilt in TextosEs order, so indexes stay valid. A missing
                        // key falls back to English at the same position, found through
                        // Array.IndexOf; the Spanish texts are all distinct. Example: no
                        // "Instalar" key gives "Install" at position 6.
                        string[] nuevo = TextosEs.Select(x =>
                        {
                            string clave = x.Replace("\r\n", " ");
                            if (!tx.ContainsKey(clave)) return TextosEn[Array.IndexOf(TextosEs, x)];
                            return tx[clave].ToString();
                        }).ToArray();
                        // BeginInvoke moves the update to the UI thread. The comparison runs there
                        // because idiomaElegido is only written on that thread.
                        BeginInvoke(new Action(() =>
                        {
                            if (idiomaElegido == codigo) { T = nuevo; PonerTextos(); }
                        }));
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Builds the fixed-size dialog, fills the language list and picks the start language.
            /// The system language is used, unless idioma.txt from an earlier run names a listed
            /// code.
            /// </summary>
            public Ventana()
            {
                Text = "DJ Music JR"; ClientSize = new Size(520, 380);
                StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                BackColor = Color.FromArgb(20, 10, 34);
                ForeColor = Color.FromArgb(235, 225, 250);
                Font = new Font("Segoe UI", 10f);
                // The window icon comes from this executable; any failure keeps the default icon.
                try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

                var t = new Label { Text = "DJ MUSIC JR", Font = new Font("Georgia", 26f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(200, 140, 255), Location = new Point(24, 14), AutoSize = true };
                s = new Label { Location = new Point(28, 70), Size = new Size(470, 44) };
                l = new Label { Location = new Point(28, 126), AutoSize = true };
                li.Location = new Point(28, 247); li.AutoSize = true;
                cIdi.DropDownStyle = ComboBoxStyle.DropDownList; cIdi.Location = new Point(150, 243); cIdi.Width = 348;
                cIdi.BackColor = Color.FromArgb(34, 18, 56); cIdi.ForeColor = Color.White; cIdi.FlatStyle = FlatStyle.Flat;
                cIdi.MaxDropDownItems = 20;
                // El idioma en el que arranca el instalador es el del Windows; el inglés por defecto
                // solo existe para que nunca se quede vacío si el equipo tiene un idioma raro.
                string idiomaSistema = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                int ini = 1;
                // Items are added in Idiomas row order, so a combo index is a row index, which
                // CambiarIdioma relies on.
                for (int k = 0; k < Idiomas.GetLength(0); k++)
                {
                    cIdi.Items.Add(Idiomas[k, 1]);
                    if (Idiomas[k, 0] == idiomaSistema) ini = k;
                }
                // Y si ya se había elegido otro idioma en una instalación anterior, el instalador
                // se pone en ESE.
                try
                {
                    string datosIdioma = Path.Combine(Datos, "idioma.txt");
                    if (File.Exists(datosIdioma))
                    {
                        // Matching is exact and case-sensitive. An unknown saved code leaves the
                        // system-based choice in place.
                        string guardado = File.ReadAllText(datosIdioma).Trim();
                        for (int k = 0; k < Idiomas.GetLength(0); k++)
                            if (Idiomas[k, 0] == guardado) ini = k;
                    }
                }
                catch { }
                // The handler is attached before SelectedIndex is set below. Setting it raises the
                // event, and the explicit call that follows runs CambiarIdioma a second time with
                // the same code.
                cIdi.SelectedIndexChanged += (a, b) => CambiarIdioma();

                ruta.Text = DestinoPorDefecto; ruta.Location = new Point(28, 150);
                ruta.Width = 380; ruta.BackColor = Color.FromArgb(34, 18, 56); ruta.ForeColor = Color.White; ruta.BorderStyle = BorderStyle.FixedSingle;
                bn.Location = new Point(416, 148); bn.Size = new Size(82, 27); Estilo(bn);
                // The app's own subfolder is appended to the chosen folder. Cancelling leaves the
                // path unchanged.
                bn.Click += (a, b) => { using (var d = new FolderBrowserDialog()) { if (d.ShowDialog() == DialogResult.OK) ruta.Text = Path.Combine(d.SelectedPath, "BRALANOR"); } };

                // Both shortcuts are offered ticked by default.
                cEsc.Checked = true; cEsc.Location = new Point(28, 188); cEsc.AutoSize = true;
                cIni.Checked = true; cIni.Location = new Point(28, 214); cIni.AutoSize = true;

                pb.Location = new Point(28, 302); pb.Size = new Size(470, 14);
                pb.Visible = false;
                msg.Location = new Point(28, 282); msg.AutoSize = true; msg.ForeColor = Color.FromArgb(46, 230, 200);

                bi.Location = new Point(390, 330); bi.Size = new Size(108, 34);
                Estilo(bi); bi.BackColor = Color.FromArgb(150, 70, 230);
                // One button serves two roles, installing first and opening the app afterwards, as
                // decided in Pulsar.
                bi.Click += Pulsar;

                Controls.AddRange(new Control[] { t, s, l, ruta, bn, cEsc, cIni, li, cIdi, msg, pb, bi });
                cIdi.SelectedIndex = ini;
                CambiarIdioma();
            }

            /// <summary>
            /// Gives both buttons the same flat dark style; the install button's colour is then
            /// overridden.
            /// </summary>
            static void Estilo(Button b)
            {
                b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(120, 70, 190);
                b.BackColor = Color.FromArgb(44, 24, 72); b.ForeColor = Color.White;
            }

            /// <summary>
            /// Opens the app and closes the window if already installed. Otherwise it saves the
            /// language and runs Instalar synchronously on the UI thread.
            /// </summary>
            void Pulsar(object o, EventArgs e)
            {
                if (exe != null)
                {
                    try { System.Diagnostics.Process.Start(exe); } catch { }
                    Close();
                    return;
                }
                // Disabling both buttons blocks a second install or a folder change mid-run.
                // Update repaints once before the blocking call.
                bi.Enabled = false; bn.Enabled = false;
                pb.Visible = true; msg.ForeColor = Color.FromArgb(46, 230, 200); msg.Text = T[7];
                Update();
                // Recordar el idioma elegido.
                try
                {
                    Directory.CreateDirectory(Datos);
                    // The chosen code is saved before installing, so it is kept even when the
                    // install fails. The constructor reads it on the next run.
                    File.WriteAllText(Path.Combine(Datos, "idioma.txt"), idiomaElegido);
                }
                catch { }
                try
                {
                    // The progress callback caps the value at 100, the bar's default maximum. It
                    // calls DoEvents so the window repaints while Instalar blocks this thread.
                    exe = Instalar(ruta.Text.Trim(), cEsc.Checked, cIni.Checked,
                                   p => { pb.Value = Math.Min(100, p); Application.DoEvents(); });
                    // On success the button switches to its open role, and the change-folder
                    // button stays disabled.
                    msg.Text = "✔ " + T[8];
                    bi.Text = T[9];
                    bi.Enabled = true;
                }
                catch (Exception x)
                {
                    // On failure the message turns red and both buttons are re-enabled, so another
                    // folder can be chosen and the install retried.
                    msg.ForeColor = Color.FromArgb(255, 120, 120);
                    msg.Text = T[10] + x.Message;
                    bi.Enabled = true;
                    bn.Enabled = true;
                }
            }
        }
    }
