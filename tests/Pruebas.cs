/*
 * Pruebas del instalador. Los modos con interruptor se prueban con el Instalador.exe compilado, como
 * lo arranca el usuario (mono, MONO_IOMAP=all y un HOME de pruebas); la ventana, dentro de este mismo
 * proceso, que corre bajo xvfb-run con su propio HOME de pruebas.
 */
using System;
using System.Diagnostics;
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

public class Pruebas
{
    static readonly Type Instalador = Type.GetType("Instalador, Instalador", true);

    // Un HOME vacío con su escritorio, que en Windows siempre existe.
    static string NuevoHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "pruebas_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        return home;
    }

    static string Destino(string home)
    {
        return Path.Combine(home, ".local/share/Programs/BRALANOR");
    }

    // Instalador.exe como lo arranca el usuario; la carpeta de trabajo es el HOME, donde Mono deja
    // el grupo del menú Inicio.
    static void Correr(string home, string argumentos)
    {
        var pi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instalador.exe") + "\" " + argumentos)
        { UseShellExecute = false, WorkingDirectory = home };
        pi.EnvironmentVariables["HOME"] = home;
        pi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(pi)) Assert.True(p.WaitForExit(60000));
    }

    // Los BRALANOR.exe en marcha. Mono llama "mono-sgen" a los que abre Process.Start, así que se
    // buscan por su línea de órdenes.
    static Process[] Apps()
    {
        return Process.GetProcesses().Where(p =>
        {
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("/BRALANOR.exe"); }
            catch { return false; }
        }).ToArray();
    }

    static void CerrarApps()
    {
        foreach (Process p in Apps()) { p.Kill(); p.WaitForExit(); }
    }

    // El puerto al que lleva la ventana tests/App.config.
    const int Puerto = 47613;

    static void Elegir(Form v, string idioma)
    {
        v.Show();
        ComboBox c = Campo<ComboBox>(v, "cIdi");
        c.SelectedIndex = c.Items.IndexOf(idioma);
    }

    // La respuesta del servicio llega por BeginInvoke: se atienden los mensajes hasta que se cumple.
    static void Esperar(Func<bool> hecho)
    {
        for (int i = 0; i < 100 && !hecho(); i++) { Application.DoEvents(); Thread.Sleep(100); }
    }

    static Form NuevaVentana()
    {
        return (Form)Activator.CreateInstance(Instalador.GetNestedType("Ventana", BindingFlags.NonPublic), true);
    }

    static T Campo<T>(object o, string nombre)
    {
        return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void LaVentanaArrancaConLosCienIdiomasYEnIngles()
    {
        using (Form v = NuevaVentana())
        {
            Assert.Equal("DJ Music JR", v.Text);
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
        Assert.Contains("BRALANOR.exe", File.ReadAllText(Path.Combine(home, "Desktop/DJ Music JR.lnk")));
        Assert.Contains("BRALANOR.exe", File.ReadAllText(Path.Combine(home, "DJ Music JR/DJ Music JR.lnk")));
        Assert.Contains("Desinstalar BRALANOR.exe", File.ReadAllText(Path.Combine(home, "DJ Music JR/Desinstalar DJ Music JR.lnk")));
        Assert.Contains("/desinstalar", File.ReadAllText(Path.Combine(home,
            ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/bralanor/values.xml")));
    }

    [Fact]
    public void ActualizarEnOtraCarpetaRehaceLosAccesosAntiguosYAbreLaApp()
    {
        string home = NuevoHome(), otra = Path.Combine(home, "otra");
        File.WriteAllText(Path.Combine(home, "Desktop/BRALANOR.lnk"), "");
        Directory.CreateDirectory(Path.Combine(home, "BRALANOR"));
        try
        {
            Correr(home, "/actualizar /destino:\"" + otra + "\"");
            Assert.True(File.Exists(Path.Combine(otra, "BRALANOR.exe")));
            Assert.Contains(otra, File.ReadAllText(Path.Combine(home, "Desktop/DJ Music JR.lnk")));
            Assert.True(File.Exists(Path.Combine(home, "DJ Music JR/Desinstalar DJ Music JR.lnk")));
            Assert.False(File.Exists(Path.Combine(home, "Desktop/BRALANOR.lnk")));
            Assert.False(Directory.Exists(Path.Combine(home, "BRALANOR")));
            // La app abierta tarda un poco en aparecer con su nombre.
            for (int i = 0; i < 50 && Apps().Length == 0; i++) System.Threading.Thread.Sleep(200);
            Assert.NotEmpty(Apps());
        }
        finally { CerrarApps(); }
    }

    [Fact]
    public void OtroIdiomaMuestraLosTextosDelServicio()
    {
        Process traductor = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Traductor.exe") + "\" " + Puerto) { UseShellExecute = false });
        try
        {
            for (int i = 0; i < 50; i++)
                try { using (new TcpClient("127.0.0.1", Puerto)) break; } catch (SocketException) { Thread.Sleep(200); }
            using (Form v = NuevaVentana())
            {
                Elegir(v, "Français");
                Esperar(() => Campo<Button>(v, "bi").Text != "Install");
                Assert.Equal("[fr] Instalar", Campo<Button>(v, "bi").Text);
                Assert.Equal("[fr] Tu programa de DJ para Windows. Se instala en tu usuario, sin permisos de administrador.", Campo<Label>(v, "s").Text);
            }
        }
        finally { traductor.Kill(); traductor.WaitForExit(); }
    }

    [Fact]
    public void UnTextoQueNoLlegaTraducidoSeQuedaEnIngles()
    {
        var oyente = new HttpListener();
        oyente.Prefixes.Add("http://127.0.0.1:" + Puerto + "/");
        oyente.Start();
        oyente.BeginGetContext(r =>
        {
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
                Assert.Equal("Install folder:", Campo<Label>(v, "l").Text);
            }
        }
        finally { oyente.Close(); }
    }
}
