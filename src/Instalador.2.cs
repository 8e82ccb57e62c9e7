/*
 * Installs, updates and removes BRALANOR for the current user only. Main picks the mode from its
 * arguments: /desinstalar removes, /actualizar reinstalls into a given folder and relaunches,
 * /silencioso on its own installs to the default folder with both shortcuts, and with no flag the
 * Ventana wizard opens. Every install goes through Instalar. It closes running copies, unpacks the
 * embedded payload.zip, copies the installer into the folder as the uninstaller, creates shortcuts
 * and writes the per-user Uninstall registry key. Desinstalar reads that key back to find the
 * folder, so the key is what ties installing and removing together.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Compression;
using Microsoft.Win32;

// Instalador de BRALANOR. Asistente clásico de Windows: idioma + elegir carpeta.
// No necesita permisos de administrador: instala en el usuario.
// El paquete del programa va dentro del instalador (recurso payload.zip).
static class Instalador
{
	// Textos del asistente en castellano.
	static readonly string[] TextosEs = new string[] {
		"Tu programa de DJ para Windows.\r\nSe instala en tu usuario, sin permisos de administrador.",
		"Carpeta de instalación:", "Cambiar…", "Acceso directo en el escritorio", "Acceso en el menú Inicio",
		"Idioma:", "Instalar", "Instalando…", "Instalado correctamente.", "Abrir BRALANOR",
		"No se pudo instalar: ",
	};
	// Igual en inglés, para mostrarlo mientras se traduce.
	static readonly string[] TextosEn = new string[] {
		"Your DJ software for Windows.\r\nInstalls in your user account, no administrator rights needed.",
		"Install folder:", "Change…", "Desktop shortcut", "Start menu shortcut",
		"Language:", "Install", "Installing…", "Installed successfully.", "Open BRALANOR",
		"Could not install: ",
	};
	// Idiomas del asistente: código y nombre en su propio idioma.
	static readonly string[,] Idiomas = new string[,] {
		{"es","Español"},{"en","English"},{"fr","Français"},{"de","Deutsch"},{"it","Italiano"},{"pt","Português"},{"ca","Català"},{"gl","Galego"},{"eu","Euskara"},
		{"nl","Nederlands"},{"pl","Polski"},{"ro","Română"},{"ru","Русский"},{"uk","Українська"},{"tr","Türkçe"},{"ar","العربية"},{"he","עברית"},{"fa","فارسی"},{"zh","中文"},
		{"ja","日本語"},{"ko","한국어"},{"hi","हिन्दी"},{"bn","বাংলা"},{"ur","اردو"},{"pa","ਪੰਜਾਬੀ"},{"ta","தமிழ்"},{"te","తెలుగు"},{"mr","मराठी"},{"gu","ગુજરાતી"},
		{"kn","ಕನ್ನಡ"},{"ml","മലയാളം"},{"si","සිංහල"},{"ne","नेपाली"},{"th","ไทย"},{"vi","Tiếng Việt"},{"id","Bahasa Indonesia"},{"ms","Bahasa Melayu"},{"tl","Filipino"},{"jv","Basa Jawa"},
		{"my","မြန်မာ"},{"km","ខ្មែរ"},{"lo","ລາວ"},{"mn","Монгол"},{"kk","Қазақ"},{"uz","Oʻzbek"},{"az","Azərbaycan"},{"ka","ქართული"},{"hy","Հայերեն"},{"el","Ελληνικά"},
		{"bg","Български"},{"sr","Српски"},{"hr","Hrvatski"},{"bs","Bosanski"},{"sl","Slovenščina"},{"mk","Македонски"},{"sq","Shqip"},{"cs","Čeština"},{"sk","Slovenčina"},{"hu","Magyar"},
		{"be","Беларуская"},{"lt","Lietuvių"},{"lv","Latviešu"},{"et","Eesti"},{"fi","Suomi"},{"sv","Svenska"},{"no","Norsk"},{"da","Dansk"},{"is","Íslenska"},{"ga","Gaeilge"},
		{"cy","Cymraeg"},{"gd","Gàidhlig"},{"br","Brezhoneg"},{"oc","Occitan"},{"lb","Lëtzebuergesch"},{"fy","Frysk"},{"mt","Malti"},{"af","Afrikaans"},{"sw","Kiswahili"},{"am","አማርኛ"},
		{"ha","Hausa"},{"yo","Yorùbá"},{"ig","Igbo"},{"zu","isiZulu"},{"xh","isiXhosa"},{"so","Soomaali"},{"ln","Lingála"},{"wo","Wolof"},{"mg","Malagasy"},{"ht","Kreyòl ayisyen"},
		{"qu","Runa Simi"},{"gn","Avañeʼẽ"},{"ps","پښتو"},{"sd","سنڌي"},{"ku","Kurdî"},{"tt","Татар"},{"ky","Кыргызча"},{"tg","Тоҷикӣ"},{"tk","Türkmen"},{"eo","Esperanto"},
		{"la","Latina"},
	};
	/// <summary>
	/// Per-user Uninstall key. Windows lists entries under it among installed programs, and
	/// Desinstalar reads InstallLocation from it.
	/// </summary>
	const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BRALANOR";
	/// <summary>
	/// The default install folder is under the user's local AppData, so writing it needs no
	/// administrator rights.
	/// </summary>
	static string DestinoPorDefecto = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		@"Programs\BRALANOR");
	/// <summary>
	/// Roaming AppData folder that holds idioma.txt from the wizard. The uninstaller deletes it
	/// only if the user agrees.
	/// </summary>
	static string Datos = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRALANOR");
	/// <summary>
	/// Written as DisplayVersion in the Uninstall key.
	/// </summary>
	const string Version = "1.0 beta 55";

	[STAThread]
	static void Main(string[] args)
	{
		Application.EnableVisualStyles();
		// /silencioso skips the uninstall prompts. Without /desinstalar or /actualizar, it
		// installs without opening the wizard.
		bool quiet = Array.IndexOf(args, "/silencioso") >= 0;
		if (Array.IndexOf(args, "/desinstalar") >= 0) { Desinstalar(quiet); return; }
		if (Array.IndexOf(args, "/actualizar") >= 0)
		{
			string dir = DestinoPorDefecto;
			// The last /destino: argument wins. Substring(9) drops the nine characters of the
			// prefix, so /destino:"C:\X" gives C:\X once the quotes are trimmed.
			foreach (var a in args) if (a.StartsWith("/destino:")) dir = a.Substring(9).Trim('"');
			// Si algo falla, avisar y volver a abrir la versión que había: nunca un equipo sin BRALANOR.
			try
			{
				string exe = Instalar(dir, false, false, null);
				// Starts the freshly installed exe returned by Instalar, with the install folder
				// as working directory.
				Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true });
			}
			catch (Exception ex)
			{
				// On failure the previous BRALANOR.exe is reopened if it still exists.
				MessageBox.Show("No se pudo actualizar BRALANOR:\n" + ex.Message + "\n\nTu versión anterior sigue instalada.", "BRALANOR");
				try { var vieja = Path.Combine(dir, "BRALANOR.exe"); if (File.Exists(vieja)) Process.Start(vieja); } catch { }
			}
			return;
		}
		// In silent mode errors go to standard error and no dialog is shown.
		if (quiet) { try { Instalar(DestinoPorDefecto, true, true, null); } catch (Exception ex) { Console.Error.WriteLine(ex.Message); } return; }
		Application.Run(new Ventana());
	}

	/// <summary>
	/// Closes every running BRALANOR process so its files can be overwritten or removed.
	/// </summary>
	static void CerrarBRALANOR()
	{
		foreach (var p in Process.GetProcessesByName("BRALANOR"))
		{
			// First asks the instance to quit by launching its own exe with /salir, then waits up
			// to 5 seconds; if it exits, the loop moves to the next process. Reading MainModule
			// can throw, and that also falls through to the kill below.
			try { Process.Start(p.MainModule.FileName, "/salir"); if (p.WaitForExit(5000)) continue; }
			catch { }
			// Forced kill when the request failed or timed out, with up to 3 more seconds to exit;
			// errors are ignored.
			try { p.Kill(); p.WaitForExit(3000); } catch { }
		}
	}

	// Icono de la aplicación (escritorio / menú Inicio) con WScript.Shell vía COM.
	static void Acceso(string lnk, string destino, string carpeta, string descr)
	{
		// Late-bound COM through reflection, so no interop assembly is referenced. Each property
		// is set by name, and Save writes the .lnk file.
		Type t = Type.GetTypeFromProgID("WScript.Shell");
		object shell = Activator.CreateInstance(t);
		object acc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
		Type at = acc.GetType();
		at.InvokeMember("TargetPath", BindingFlags.SetProperty, null, acc, new object[] { destino });
		at.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, acc, new object[] { carpeta });
		// ",0" selects the first icon inside the target exe.
		at.InvokeMember("IconLocation", BindingFlags.SetProperty, null, acc, new object[] { destino + ",0" });
		at.InvokeMember("Description", BindingFlags.SetProperty, null, acc, new object[] { descr });
		at.InvokeMember("Save", BindingFlags.InvokeMethod, null, acc, null);
	}

	/// <summary>
	/// Progress goes to 30 after the payload is unpacked to a temp file, rises from 30 to 85 while
	/// files are extracted, then reaches 100. progreso may be null. Returns the installed
	/// BRALANOR.exe path; exceptions propagate to the caller, which shows them.
	/// </summary>
	public static string Instalar(string destino, bool escritorio, bool inicio, Action<int> progreso)
	{
		// Running copies are closed first because their files cannot be overwritten while in use.
		CerrarBRALANOR();
		Directory.CreateDirectory(destino);
		// 1. Sacar a un temporal el paquete que va dentro del instalador.
		string tmp = Path.Combine(Path.GetTempPath(), "bralanor_inst_" + Guid.NewGuid().ToString("N") + ".zip");
		// payload.zip is an embedded resource. It is copied to a uniquely named temp file because
		// ZipFile.OpenRead needs a path.
		using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
			using (var f = File.Create(tmp)) src.CopyTo(f);
		if (progreso != null) progreso(30);
		// 2. Limpiar y extraer.
		try { string js = Path.Combine(destino, "js"); if (Directory.Exists(js)) Directory.Delete(js, true); } catch { }
		// Like the js folder above, firma.json is removed before extracting so no old copy
		// remains. Every other file is only overwritten entry by entry.
		try { File.Delete(Path.Combine(destino, "firma.json")); } catch { }
		try
		{
			using (ZipArchive z = ZipFile.OpenRead(tmp))
			{
				int i = 0, n = z.Entries.Count;
				foreach (ZipArchiveEntry e in z.Entries)
				{
					// Zip entry names use forward slashes, so they are converted before being
					// resolved to an absolute path.
					string rel = e.FullName.Replace('/', '\\');
					string ruta = Path.GetFullPath(Path.Combine(destino, rel));
					// Entries whose resolved path does not start with the destination folder are
					// skipped.
					if (!ruta.StartsWith(Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase)) continue;
					// Names ending in / are directory entries.
					if (e.FullName.EndsWith("/")) Directory.CreateDirectory(ruta);
					else
					{
						Directory.CreateDirectory(Path.GetDirectoryName(ruta));
						ZipFileExtensions.ExtractToFile(e, ruta, true);
						// Only files advance i, while n counts every entry, so directory entries
						// keep the bar below 85 here. Example: with 10 entries, the 5th file gives
						// 30 + 55*5/10 = 57.
						if (progreso != null) progreso(30 + (int)(55.0 * ++i / n));
					}
				}
			}
		}
		finally { File.Delete(tmp); }
		// 3. Accesos directos y registro.
		string exe = Path.Combine(destino, "BRALANOR.exe");
		string desinstaladorExe = Path.Combine(destino, "Desinstalar BRALANOR.exe");
		// The running installer copies itself into the folder. This copy, started with
		// /desinstalar, is the uninstaller that the registry and the Start menu point to.
		File.Copy(Assembly.GetExecutingAssembly().Location, desinstaladorExe, true);
		if (escritorio) Acceso(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRALANOR.lnk"), exe, destino, "BRALANOR");
		if (inicio)
		{
			string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BRALANOR");
			Directory.CreateDirectory(menu);
			Acceso(Path.Combine(menu, "BRALANOR.lnk"), exe, destino, "BRALANOR");
			// Acceso para desinstalar desde el propio menú Inicio.
			Acceso(Path.Combine(menu, "Desinstalar BRALANOR.lnk"), desinstaladorExe, destino, "Quitar BRALANOR");
		}
		// CreateSubKey opens the key if it already exists, so a reinstall overwrites the same
		// values.
		using (var k = Registry.CurrentUser.CreateSubKey(Clave))
		{
			k.SetValue("DisplayName", "BRALANOR");
			k.SetValue("DisplayVersion", Version);
			k.SetValue("Publisher", "BRALANOR");
			k.SetValue("InstallLocation", destino);
			k.SetValue("DisplayIcon", exe);
			k.SetValue("UninstallString", "\"" + desinstaladorExe + "\" /desinstalar");
			// NoModify and NoRepair set to 1 make Windows offer only removal for this entry.
			k.SetValue("NoModify", 1, RegistryValueKind.DWord);
			k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
		}
		if (progreso != null) progreso(100);
		return exe;
	}

	/// <summary>
	/// Removes the shortcuts, the registry key, optionally the user data, and finally the install
	/// folder. When silencioso is true nothing is asked and the user data is kept.
	/// </summary>
	static void Desinstalar(bool silencioso)
	{
		// La carpeta que hay que quitar es la registrada al instalar.
		string destino = null;
		using (var k = Registry.CurrentUser.OpenSubKey(Clave))
			if (k != null) destino = k.GetValue("InstallLocation") as string;
		// If the key or its value is missing, the default folder is assumed.
		if (string.IsNullOrEmpty(destino)) destino = DestinoPorDefecto;
		bool quitarDatos = false;
		if (!silencioso)
		{
			if (MessageBox.Show("¿Quitar BRALANOR de este ordenador?", "BRALANOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			quitarDatos = MessageBox.Show("¿Borrar también tus datos (carátulas guardadas, asignaciones de la mesa y carpetas)?\r\nTu música NO se toca.", "BRALANOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}
		// The app is closed first so its folder and shortcuts can be deleted.
		CerrarBRALANOR();
		// Quitar accesos directos y registro.
		try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRALANOR.lnk")); } catch { }
		// Deletes the whole Start menu folder, including the uninstall shortcut.
		try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BRALANOR"), true); } catch { }
		try { Registry.CurrentUser.DeleteSubKeyTree(Clave, false); } catch { }
		if (quitarDatos) { try { Directory.Delete(Datos, true); } catch { } }
		// El aviso va antes: con él abierto el proceso seguiría vivo y su exe no dejaría borrar la carpeta.
		if (!silencioso) MessageBox.Show("BRALANOR se ha quitado.", "BRALANOR");
		// No se puede borrar la carpeta donde está en ejecución: la borra cmd unos segundos después.
		string cmd = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + destino.Replace("\"", "") + "\"";
		// cmd runs hidden and keeps going after this process ends.
		Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false });
	}

	// ---------- ventana ----------
	class Ventana : Form
	{
		TextBox ruta = new TextBox();
		CheckBox cEsc = new CheckBox(), cIni = new CheckBox();
		Button bi = new Button(), bn = new Button();
		ProgressBar pb = new ProgressBar();
		Label s, l, msg = new Label(), li;
		ComboBox cIdi = new ComboBox();
		/// <summary>
		/// Current wizard texts, indexed 0 to 10 in TextosEs order: intro, folder label, change
		/// button, the two checkboxes, language label, install, installing, success, open button
		/// and error prefix.
		/// </summary>
		string[] T = TextosEs;
		string idiomaElegido = "es";
		string exe; // ruta del BRALANOR.exe instalado; si hay, el botón abre el programa

		/// <summary>
		/// Needs s, l and li to exist, so it can only run after the constructor has created them.
		/// The main button reads Install until exe is set, and Open after that.
		/// </summary>
		void PonerTextos()
		{
			s.Text = T[0]; l.Text = T[1]; bn.Text = T[2]; cEsc.Text = T[3]; cIni.Text = T[4]; li.Text = T[5];
			if (exe == null) bi.Text = T[6]; else bi.Text = T[9];
		}

		// Cambiar el idioma del asistente: español e inglés van dentro; para los demás
		// se muestra el inglés y se pide la traducción al servidor en segundo plano.
		void CambiarIdioma()
		{
			// SelectedIndex matches the row in Idiomas because the items were added in that order.
			int i = cIdi.SelectedIndex;
			if (i < 0) return;
			string cod = Idiomas[i, 0];
			idiomaElegido = cod;
			if (cod == "es") { T = TextosEs; PonerTextos(); return; }
			if (cod == "en") { T = TextosEn; PonerTextos(); return; }
			// Other languages show English at once while the request runs.
			T = TextosEn; PonerTextos();
			new Thread(delegate()
			{
				try
				{
					// Forces TLS 1.2 for the HTTPS request.
					ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
					var js = new JavaScriptSerializer();
					// Line breaks become spaces here. The reply is keyed by these same flattened
					// strings, and the lookup key below is built the same way.
					string datos = js.Serialize(new { idioma = cod, textos = TextosEs.Select(x => x.Replace("\r\n", " ")).ToArray() });
					var w = (HttpWebRequest)WebRequest.Create("https://traductor-ui.example/api/traducir_ui");
					w.Method = "POST"; w.ContentType = "application/json"; w.Timeout = 20000;
					w.UserAgent = "BRALANOR-Instalador";
					byte[] b = Encoding.UTF8.GetBytes(datos);
					using (var f = w.GetRequestStream()) f.Write(b, 0, b.Length);
					string resp;
					using (var r = w.GetResponse()) using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd();
					// The reply must be a JSON object whose textos object maps each flattened
					// Spanish string to its translation. Any other shape throws or returns early,
					// the error is swallowed, and the English texts stay.
					var dat = (Dictionary<string, object>)js.DeserializeObject(resp);
					var tx = dat.ContainsKey("textos") ? dat["textos"] as Dictionary<string, object> : null;
					if (tx == null) return;
					// Lo que no se haya traducido, en inglés.
					string[] nuevo = TextosEs.Select(x =>
					{
						string cl = x.Replace("\r\n", " ");
						// Array.IndexOf finds the Spanish string's position, so the English
						// fallback comes from the same slot.
						return tx.ContainsKey(cl) ? tx[cl].ToString() : TextosEn[Array.IndexOf(TextosEs, x)];
					}).ToArray();
					// BeginInvoke applies the texts on the UI thread. The check drops a late reply
					// if the user has picked another language since.
					BeginInvoke(new Action(delegate { if (idiomaElegido == cod) { T = nuevo; PonerTextos(); } }));
				}
				catch { }
			}) { IsBackground = true }.Start();
		}
		/// <summary>
		/// Builds a fixed 520x380 dark dialog, fills the language list and picks the starting
		/// language.
		/// </summary>
		public Ventana()
		{
			Text = "BRALANOR"; ClientSize = new Size(520, 380);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
			BackColor = Color.FromArgb(20, 10, 34); ForeColor = Color.FromArgb(235, 225, 250);
			Font = new Font("Segoe UI", 10f);
			try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

			var t = new Label { Text = "R J D J", Font = new Font("Georgia", 26f, FontStyle.Bold),
				ForeColor = Color.FromArgb(200, 140, 255), Location = new Point(24, 14), AutoSize = true };
			s = new Label { Location = new Point(28, 70), Size = new Size(470, 44) };
			l = new Label { Location = new Point(28, 126), AutoSize = true };
			li = new Label { Location = new Point(28, 247), AutoSize = true };
			cIdi.DropDownStyle = ComboBoxStyle.DropDownList; cIdi.Location = new Point(150, 243); cIdi.Width = 348;
			cIdi.BackColor = Color.FromArgb(34, 18, 56); cIdi.ForeColor = Color.White; cIdi.FlatStyle = FlatStyle.Flat;
			cIdi.MaxDropDownItems = 20;
			string sis = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			// Idioma elegido: primero el que se usó otras veces aquí (si no, el del ordenador).
			int sel = 1;
			// English (row 1) is the default. The system UI language wins if it is listed, and a
			// code saved in idioma.txt wins over both.
			for (int k = 0; k < Idiomas.GetLength(0); k++) { cIdi.Items.Add(Idiomas[k, 1]); if (Idiomas[k, 0] == sis) sel = k; }
			try
			{
				string f = Path.Combine(Datos, "idioma.txt");
				if (File.Exists(f))
				{
					string guardado = File.ReadAllText(f).Trim();
					for (int k = 0; k < Idiomas.GetLength(0); k++) if (Idiomas[k, 0] == guardado) sel = k;
				}
			}
			catch { }
			// The handler is attached after the list is filled, so adding items does not call
			// CambiarIdioma before the labels exist.
			cIdi.SelectedIndexChanged += (_, __) => CambiarIdioma();
			ruta.Text = DestinoPorDefecto; ruta.Location = new Point(28, 150); ruta.Width = 380;
			ruta.BackColor = Color.FromArgb(34, 18, 56); ruta.ForeColor = Color.White; ruta.BorderStyle = BorderStyle.FixedSingle;
			bn.Location = new Point(416, 148); bn.Size = new Size(82, 27);
			Estilo(bn);
			bn.Click += delegate
			{
				// The chosen folder gets a BRALANOR subfolder appended, so D:\Apps becomes
				// D:\Apps\BRALANOR.
				using (var d = new FolderBrowserDialog())
					if (d.ShowDialog() == DialogResult.OK) ruta.Text = Path.Combine(d.SelectedPath, "BRALANOR");
			};
			cEsc.Checked = true; cEsc.Location = new Point(28, 188); cEsc.AutoSize = true;
			cIni.Checked = true; cIni.Location = new Point(28, 214); cIni.AutoSize = true;
			pb.Location = new Point(28, 302); pb.Size = new Size(470, 14); pb.Visible = false;
			msg.Location = new Point(28, 282); msg.AutoSize = true; msg.ForeColor = Color.FromArgb(46, 230, 200);
			bi.Location = new Point(390, 330); bi.Size = new Size(108, 34);
			Estilo(bi); bi.BackColor = Color.FromArgb(150, 70, 230);
			bi.Click += Pulsar;

			Controls.AddRange(new Control[] { t, s, l, ruta, bn, cEsc, cIni, li, cIdi, msg, pb, bi });
			cIdi.SelectedIndex = sel;
			CambiarIdioma();
		}

		static void Estilo(Button b)
		{
			b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(120, 70, 190);
			b.BackColor = Color.FromArgb(44, 24, 72);
			b.ForeColor = Color.White;
		}

		/// <summary>
		/// The same button has a second role: once exe is set, a click launches the installed
		/// program and closes the wizard.
		/// </summary>
		void Pulsar(object o, EventArgs e)
		{
			if (exe != null)
			{
				try { Process.Start(exe); } catch { }
				Close(); return;
			}
			bi.Enabled = false; bn.Enabled = false; pb.Visible = true;
			msg.ForeColor = Color.FromArgb(46, 230, 200); msg.Text = T[7];
			// Installation runs on the UI thread, so Update repaints now to show the new text
			// before the work starts.
			Update();
			try
			{
				// Saves the chosen language code for the next run of the wizard; failures are
				// ignored.
				Directory.CreateDirectory(Datos); File.WriteAllText(Path.Combine(Datos, "idioma.txt"), idiomaElegido);
			}
			catch { }
			try
			{
				exe = Instalar(ruta.Text.Trim(), cEsc.Checked, cIni.Checked,
					delegate(int p) { pb.Value = Math.Min(100, p); Application.DoEvents(); });
				msg.Text = "✔ " + T[8]; bi.Text = T[9]; bi.Enabled = true;
			}
			catch (Exception ex)
			{
				msg.ForeColor = Color.FromArgb(255, 120, 120);
				msg.Text = T[10] + ex.Message;
				// On error both buttons are enabled again so the user can change the folder and
				// retry.
				bi.Enabled = true; bn.Enabled = true;
			}
		}
	}
}
