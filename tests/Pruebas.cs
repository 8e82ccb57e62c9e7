/*
 * Pruebas del instalador. Los modos con interruptor se prueban con el Instalador.exe compilado, como
 * lo arranca el usuario (mono, MONO_IOMAP=all y un HOME de pruebas); la ventana, dentro de este mismo
 * proceso, que corre bajo xvfb-run con su propio HOME de pruebas.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The installer is reached only through reflection: its type by assembly-qualified name, the
/// nested Ventana type and its private fields by name. Renaming any of those fields breaks these
/// tests at run time, not at build time. Tests run one at a time because they share the port Puerto
/// and the BRALANOR processes found by Apps.
/// </summary>
public class Pruebas
{
    /// <summary>
    /// Passing true makes a missing Instalador assembly fail when the class loads, instead of
    /// leaving a null type behind.
    /// </summary>
    static readonly Type Instalador = Type.GetType("Instalador, Instalador", true);

    // Un HOME vacío con su escritorio, que en Windows siempre existe.
    static string NuevoHome()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder;
        // these folders are not deleted afterwards.
        string home = Path.Combine(Path.GetTempPath(), "pruebas_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        return home;
    }

    static string Destino(string home)
    {
        // This is where the tests look for the install when no /destino is given.
        return Path.Combine(home, ".local/share/Programs/BRALANOR");
    }

    // La clave de desinstalación, en los archivos del registro de Mono.
    const string Clave = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/bralanor";

    // Un programa como lo arranca el usuario, con mono; la carpeta de trabajo y la temporal son el
    // HOME, donde Mono deja también el grupo del menú Inicio.
    static Process Lanzar(string home, string exe, string argumentos)
    {
        // The exe path is quoted so that spaces survive. UseShellExecute must be false for
        // EnvironmentVariables to reach the child. MONO_IOMAP=all lets Mono resolve paths
        // regardless of case and backslashes.
        var pi = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos) { UseShellExecute = false, WorkingDirectory = home };
        pi.EnvironmentVariables["HOME"] = home;
        pi.EnvironmentVariables["TMPDIR"] = home;
        pi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(pi);
    }

    static void Correr(string home, string argumentos, string exe = null)
    {
        // The exit code is not checked, so outcomes are judged only by the files left behind; the
        // only failure raised here is the process running past 60 seconds.
        using (Process p = Lanzar(home, exe ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instalador.exe"), argumentos))
            Assert.True(p.WaitForExit(60000));
    }

    // Los BRALANOR.exe en marcha. Mono llama "mono-sgen" a los que abre Process.Start, así que se
    // buscan por su línea de órdenes.
    static Process[] Apps()
    {
        // /proc cmdline separates arguments with NUL bytes, and Contains still finds the path
        // inside it. A process that ends mid-scan, or whose file cannot be read, throws and is
        // skipped.
        return Process.GetProcesses().Where(p =>
        {
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("/BRALANOR.exe"); }
            catch { return false; }
        }).ToArray();
    }

    static void CerrarApps()
    {
        // Waiting after Kill keeps a dying app from still showing up in Apps() during the next
        // test.
        foreach (Process p in Apps()) { p.Kill(); p.WaitForExit(); }
    }

    // El puerto al que lleva la ventana tests/App.config.
    const int Puerto = 47613;

    static void Elegir(Form v, string idioma)
    {
        // The form is shown first, then the language is chosen by its displayed name. If the name
        // is not in the list, IndexOf returns -1 and the selection is cleared.
        v.Show();
        ComboBox c = Campo<ComboBox>(v, "cIdi");
        c.SelectedIndex = c.Items.IndexOf(idioma);
    }

    // La respuesta del servicio llega por BeginInvoke: se atienden los mensajes hasta que se cumple.
    static void Esperar(Func<bool> hecho)
    {
        // This allows at most 100 rounds of 100 ms, about 10 seconds. On timeout it returns
        // silently and leaves the failure to the assertion that follows.
        for (int i = 0; i < 100 && !hecho(); i++) { Application.DoEvents(); Thread.Sleep(100); }
    }

    static Form NuevaVentana()
    {
        // Ventana is non-public, and passing true lets CreateInstance use its non-public
        // parameterless constructor.
        return (Form)Activator.CreateInstance(Instalador.GetNestedType("Ventana", BindingFlags.NonPublic), true);
    }

    static T Campo<T>(object o, string nombre)
    {
        // A wrong field name gives a null FieldInfo, so the test fails with a
        // NullReferenceException rather than an assertion message.
        return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void LaVentanaArrancaConLosCienIdiomasYEnIngles()
    {
        using (Form v = NuevaVentana())
        {
            Assert.Equal("DJ Music JR", v.Text);
            // The window must start in English without any service call, with 100 entries in the
            // language list.
            Assert.Equal(100, Campo<ComboBox>(v, "cIdi").Items.Count);
            Assert.Equal("English", Campo<ComboBox>(v, "cIdi").SelectedItem);
            Assert.Equal("Install", Campo<Button>(v, "bi").Text);
        }
    }

    [Fact]
    public void SilenciosoInstalaConAccesosYClave()
    {
        string home = NuevoHome();
        Correr(home, "/silencioso");
        Assert.True(File.Exists(Path.Combine(Destino(home), "BRALANOR.exe")));
        Assert.True(File.Exists(Path.Combine(Destino(home), "Desinstalar BRALANOR.exe")));
        // With no destination given, the start menu group lands in the working directory, which
        // Lanzar sets to HOME.
        Assert.Contains("BRALANOR.exe", File.ReadAllText(Path.Combine(home, "Desktop/DJ Music JR.lnk")));
        Assert.Contains("BRALANOR.exe", File.ReadAllText(Path.Combine(home, "DJ Music JR/DJ Music JR.lnk")));
        Assert.Contains("Desinstalar BRALANOR.exe", File.ReadAllText(Path.Combine(home, "DJ Music JR/Desinstalar DJ Music JR.lnk")));
        // Mono keeps each registry key as a folder with a values.xml; the uninstall command stored
        // there must carry /desinstalar.
        Assert.Contains("/desinstalar", File.ReadAllText(Path.Combine(home, Clave, "values.xml")));
    }

    [Fact]
    public void ActualizarEnOtraCarpetaRehaceLosAccesosAntiguosYAbreLaApp()
    {
        string home = NuevoHome(), otra = Path.Combine(home, "otra");
        // An old-style shortcut and an old BRALANOR folder are planted in HOME, and the update
        // must remove both.
        File.WriteAllText(Path.Combine(home, "Desktop/BRALANOR.lnk"), "");
        Directory.CreateDirectory(Path.Combine(home, "BRALANOR"));
        try
        {
            Correr(home, "/actualizar /destino:\"" + otra + "\"");
            Assert.True(File.Exists(Path.Combine(otra, "BRALANOR.exe")));
            // The new desktop shortcut must point into the chosen folder, not into the default
            // Destino.
            Assert.Contains(otra, File.ReadAllText(Path.Combine(home, "Desktop/DJ Music JR.lnk")));
            Assert.True(File.Exists(Path.Combine(home, "DJ Music JR/Desinstalar DJ Music JR.lnk")));
            Assert.False(File.Exists(Path.Combine(home, "Desktop/BRALANOR.lnk")));
            Assert.False(Directory.Exists(Path.Combine(home, "BRALANOR")));
            // La app abierta tarda un poco en aparecer con su nombre.
            for (int i = 0; i < 50 && Apps().Length == 0; i++) System.Threading.Thread.Sleep(200);
            // An update ends by starting the app, so at least one BRALANOR.exe process must
            // appear.
            Assert.NotEmpty(Apps());
        }
        finally { CerrarApps(); }
    }

    [Fact]
    public void OtroIdiomaMuestraLosTextosDelServicio()
    {
        // The stub service gets its own HOME, and the window finds it on Puerto through
        // tests/App.config.
        Process traductor = Lanzar(NuevoHome(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Traductor.exe"), Puerto.ToString());
        try
        {
            // This polls up to 50 times, 200 ms apart, until a TCP connect succeeds, which shows
            // the listener is up. The probe connection is closed at once.
            for (int i = 0; i < 50; i++)
                try { using (new TcpClient("127.0.0.1", Puerto)) break; } catch (SocketException) { Thread.Sleep(200); }
            using (Form v = NuevaVentana())
            {
                Elegir(v, "Français");
                Esperar(() => Campo<Button>(v, "bi").Text != "Install");
                // The stub echoes each text with "[fr] " in front, so these values show the window
                // sends its Spanish texts, such as "Instalar", and not the English ones on screen.
                Assert.Equal("[fr] Instalar", Campo<Button>(v, "bi").Text);
                Assert.Equal("[fr] Tu programa de DJ para Windows. Se instala en tu usuario, sin permisos de administrador.", Campo<Label>(v, "s").Text);
            }
        }
        finally { traductor.Kill(); traductor.WaitForExit(); }
    }

    [Fact]
    public void UnTextoQueNoLlegaTraducidoSeQuedaEnIngles()
    {
        // The test itself plays the service on the same port and answers a single request,
        // translating only "Instalar".
        var oyente = new HttpListener();
        oyente.Prefixes.Add("http://127.0.0.1:" + Puerto + "/");
        oyente.Start();
        oyente.BeginGetContext(r =>
        {
            // The request body is never read, so the answer is the same whatever the window asks
            // for.
            HttpListenerResponse respuesta = oyente.EndGetContext(r).Response;
            byte[] datos = Encoding.UTF8.GetBytes("{\"textos\":{\"Instalar\":\"Installer\"}}");
            respuesta.OutputStream.Write(datos, 0, datos.Length);
            respuesta.Close();
        }, null);
        try
        {
            using (Form v = NuevaVentana())
            {
                Elegir(v, "Français");
                Esperar(() => Campo<Button>(v, "bi").Text != "Install");
                Assert.Equal("Installer", Campo<Button>(v, "bi").Text);
                // Label l is missing from the answer, so it must keep its English text rather than
                // turn blank or Spanish.
                Assert.Equal("Install folder:", Campo<Label>(v, "l").Text);
            }
        }
        finally { oyente.Close(); }
    }

    [Fact]
    public void LaVentanaInstalaYGuardaElIdiomaElegido()
    {
        // This test uses the process's own HOME, set by xvfb-run, and creates the desktop folder
        // the install writes to.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        string idioma = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRALANOR", "idioma.txt");
        try
        {
            using (Form v = NuevaVentana())
            {
                Elegir(v, "Español");
                // Sin grupo del menú Inicio, que Mono dejaría en la carpeta de trabajo.
                Campo<CheckBox>(v, "cIni").Checked = false;
                // The assertions right after PerformClick rely on the click finishing the install
                // before it returns.
                Campo<Button>(v, "bi").PerformClick();
                Assert.Equal("✔ Instalado correctamente.", Campo<Label>(v, "msg").Text);
                Assert.Equal("Abrir DJ Music JR", Campo<Button>(v, "bi").Text);
            }
            // The choice is saved as the code "es", and a fresh window reads it back and
            // preselects Español.
            Assert.Equal("es", File.ReadAllText(idioma));
            using (Form v = NuevaVentana()) Assert.Equal("Español", Campo<ComboBox>(v, "cIdi").SelectedItem);
        }
        finally { File.Delete(idioma); }
    }

    [Fact]
    public void UnaCarpetaQueNoSePuedeEscribirDaElErrorEnRojoYDejaReintentar()
    {
        using (Form v = NuevaVentana())
        {
            v.Show();
            // GetTempFileName creates an empty file, and a folder cannot be made beneath a file,
            // so the install must fail.
            Campo<TextBox>(v, "ruta").Text = Path.Combine(Path.GetTempFileName(), "BRALANOR");
            Campo<Button>(v, "bi").PerformClick();
            Assert.StartsWith("Could not install: ", Campo<Label>(v, "msg").Text);
            Assert.Equal(Color.FromArgb(255, 120, 120), Campo<Label>(v, "msg").ForeColor);
            // After the error both buttons stay enabled so the user can pick another folder and
            // retry.
            Assert.True(Campo<Button>(v, "bi").Enabled && Campo<Button>(v, "bn").Enabled);
        }
    }

    [Fact]
    public void InstalarConLaAppAbiertaTermina()
    {
        string home = NuevoHome();
        Correr(home, "/silencioso");
        string desinstalador = Path.Combine(Destino(home), "Desinstalar BRALANOR.exe");
        try
        {
            using (Lanzar(home, Path.Combine(Destino(home), "BRALANOR.exe"), ""))
            {
                // Se deja cargar la app antes de instalar encima.
                Esperar(() => Apps().Length > 0);
                // An extra two seconds after the process appears give the app time to hold its
                // files open.
                Thread.Sleep(2000);
                // The uninstaller is deleted and must reappear, which proves the second install
                // copied files instead of stopping early.
                File.Delete(desinstalador);
                Correr(home, "/silencioso");
                Assert.True(File.Exists(desinstalador));
            }
        }
        finally { CerrarApps(); }
    }

    [Fact]
    public void DesinstalarDesdeLaCarpetaLaBorraConUnaCopiaTemporal()
    {
        string home = NuevoHome();
        Correr(home, "/silencioso");
        File.WriteAllText(Path.Combine(home, "Desktop/BRALANOR.lnk"), "");
        Directory.CreateDirectory(Path.Combine(home, "BRALANOR"));
        Directory.CreateDirectory(Path.Combine(home, ".config/BRALANOR"));
        // Here the uninstaller runs from inside the install folder it has to delete.
        Correr(home, "/desinstalar /silencioso", Path.Combine(Destino(home), "Desinstalar BRALANOR.exe"));
        // The uninstaller must leave a temporary copy of itself in TMPDIR, which Lanzar sets to
        // HOME. The folder disappears later, which is why the test waits for it.
        Assert.NotEmpty(Directory.GetFiles(home, "DJMusicJR-desinstalar-*.exe"));
        Esperar(() => !Directory.Exists(Destino(home)));
        Assert.False(Directory.Exists(Destino(home)));
        // The desktop must end up empty, with both the new shortcut and the old BRALANOR.lnk gone.
        Assert.Empty(Directory.GetFiles(Path.Combine(home, "Desktop")));
        Assert.False(Directory.Exists(Path.Combine(home, "DJ Music JR")));
        Assert.False(Directory.Exists(Path.Combine(home, "BRALANOR")));
        Assert.False(Directory.Exists(Path.Combine(home, Clave)));
        // .config/BRALANOR must be left in place by the uninstall.
        Assert.True(Directory.Exists(Path.Combine(home, ".config/BRALANOR")));
    }

    [Fact]
    public void DesinstalarDesdeFueraBorraLaCarpetaDirectamente()
    {
        string home = NuevoHome();
        Correr(home, "/silencioso");
        // Run from the test folder, the uninstaller deletes the install directly and leaves no
        // temporary copy.
        Correr(home, "/desinstalar /silencioso");
        Assert.False(Directory.Exists(Destino(home)));
        Assert.Empty(Directory.GetFiles(home, "DJMusicJR-desinstalar-*.exe"));
    }

    [Fact]
    public void BorrarCarpetaSoloBorraLaDeLaApp()
    {
        // corta is a short folder directly under /tmp, named by 5 hex digits. It holds a
        // BRALANOR.exe yet must survive, so the presence of that file alone is not enough for
        // deletion.
        string home = NuevoHome(), corta = "/tmp/" + Guid.NewGuid().ToString("N").Substring(0, 5);
        string app = Path.Combine(home, "app"), otra = Path.Combine(home, "otra");
        foreach (string d in new[] { app, otra, corta }) Directory.CreateDirectory(d);
        File.WriteAllText(Path.Combine(app, "BRALANOR.exe"), "");
        File.WriteAllText(Path.Combine(corta, "BRALANOR.exe"), "");
        try
        {
            // Only app, which lies under HOME and holds BRALANOR.exe, may be removed; otra has no
            // BRALANOR.exe and stays.
            foreach (string d in new[] { app, otra, corta }) Correr(home, "/borrar_carpeta:\"" + d + "\"");
            Assert.False(Directory.Exists(app));
            Assert.True(Directory.Exists(otra));
            Assert.True(Directory.Exists(corta));
        }
        finally { Directory.Delete(corta, true); }
    }
}
