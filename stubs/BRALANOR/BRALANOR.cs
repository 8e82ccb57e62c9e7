/*
 * Sustituto de BRALANOR.exe, la app "DJ Music JR" que instala el instalador y que no forma parte
 * de este proyecto. Abre una ventana pequeña con ese título y sigue en marcha hasta que se cierra.
 * Con /salir termina el BRALANOR que ya esté abierto, como espera CerrarBRALANOR.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

internal static class BRALANOR
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (Array.IndexOf(args, "/salir") >= 0)
            {
                int yo = Process.GetCurrentProcess().Id;
                foreach (Process proc in Process.GetProcessesByName("BRALANOR"))
                    if (proc.Id != yo) try { proc.Kill(); } catch {}
                return;
            }
            Application.Run(new Form { Text = "DJ Music JR" });
        }
    }
