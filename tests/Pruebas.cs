/*
 * Pruebas del instalador. Los modos con interruptor se prueban con el Instalador.exe compilado, como
 * lo arranca el usuario (mono, MONO_IOMAP=all y un HOME de pruebas); la ventana, dentro de este mismo
 * proceso, que corre bajo xvfb-run con su propio HOME de pruebas.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Pruebas
{
    static readonly Type Instalador = Type.GetType("Instalador, Instalador", true);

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
}
