/*
 * Sustituto del objeto COM WScript.Shell para donde no hay COM (Mono). Solo tiene lo que usa
 * Acceso: CreateShortcut y, en el acceso, TargetPath, WorkingDirectory, IconLocation, Description
 * y Save, que escribe el acceso como texto plano en la ruta dada.
 */
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Acceso CreateShortcut(string ruta) { return new Acceso { Ruta = ruta }; }

        public class Acceso
        {
            public string Ruta;
            public string TargetPath { get; set; }
            public string WorkingDirectory { get; set; }
            public string IconLocation { get; set; }
            public string Description { get; set; }

            public void Save()
            {
                File.WriteAllLines(Ruta, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory,
                    "IconLocation=" + IconLocation, "Description=" + Description });
            }
        }
    }
}
