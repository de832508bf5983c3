/*
 * xUnit tests that start a Python stub server and drive the Registro and Barra forms directly,
 * reading their private fields by reflection. Servidor is a class fixture shared by all tests in
 * Pruebas. It collects the stub's stdout so tests can wait for the log line that shows what the
 * server received. Each test fills fields, clicks with PerformClick, and checks labels, buttons
 * and server output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BarraEstadosGM
{
    // Arranca stubs/servidor.py en un puerto libre y aparta config.txt en una carpeta temporal.
    public class Servidor : IDisposable
    {
        /// <summary>
        /// Passed to the stub on its command line; tests use it as the valid installation code.
        /// </summary>
        public const string Codigo = "PRUEBA1";
        public readonly string Url;
        private readonly Process proceso;
        private readonly List<string> salida = new List<string>();

        public Servidor()
        {
            // Each fixture gets a new random path; nothing here creates the directory.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0); libre.Start();
            // Port 0 lets the OS pick a free port; the listener is stopped so Python can bind the
            // same port.
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port; libre.Stop();
            Url = "http://127.0.0.1:" + puerto;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "servidor.py"))) dir = Path.GetDirectoryName(dir);
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "servidor.py") + "\" " + puerto + " " + Codigo);
            psi.UseShellExecute = false; psi.RedirectStandardOutput = true;
            proceso = Process.Start(psi);
            // The handler runs on another thread, so salida is locked here and in Imprimio; it is
            // attached before BeginOutputReadLine so no line is missed.
            proceso.OutputDataReceived += (s, e) => { if (e.Data != null) lock (salida) salida.Add(e.Data); };
            proceso.BeginOutputReadLine();
            // The fixture fails at once if the stub's start line does not appear within the wait.
            Assert.True(Imprimio("Servidor de prueba"));
        }

        // Espera hasta 10 s a que el servidor imprima una línea que empiece así.
        public bool Imprimio(string inicio)
        {
            // 100 checks with 100 ms between them gives about 10 s; the sleep sits in the loop
            // step, so the first check happens at once.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                lock (salida) if (salida.Any(l => l.StartsWith(inicio))) return true;
            return false;
        }

        public void Dispose() { proceso.Kill(); }
    }

    public class Pruebas : IClassFixture<Servidor>
    {
        private readonly Servidor servidor;
        public Pruebas(Servidor s) { servidor = s; }

        private static T Campo<T>(object o, string nombre)
        {
            // A missing field makes GetField return null and this throws NullReferenceException; a
            // wrong T throws InvalidCastException.
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // Llena el registro y pulsa Empezar, como el agente.
        private Registro Registrar(string nombre, string codigo)
        {
            Registro reg = new Registro(servidor.Url);
            // PerformClick does nothing unless the button can be selected, so the form is shown
            // first.
            reg.Show();
            Campo<TextBox>(reg, "nombre").Text = nombre;
            Campo<ComboBox>(reg, "area").SelectedIndex = 0;
            Campo<TextBox>(reg, "codigo").Text = codigo;
            // The click handler runs synchronously, so the result is ready when Registrar returns.
            Campo<Button>(reg, "empezar").PerformClick();
            return reg;
        }

        // Contesta el próximo EntradaTexto.Pedir con este texto; con "" lo cancela.
        private static void Contestar(string texto)
        {
            // Windows Forms timer ticks come through the UI message loop, so they fire while the
            // modal dialog's own loop is running.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
                if (f == null) return;
                // Stopped first so the timer answers only one dialog.
                t.Stop();
                f.Controls.OfType<TextBox>().First().Text = texto;
                // Setting DialogResult on a modal form closes it and ends its ShowDialog call.
                f.DialogResult = texto == "" ? DialogResult.Cancel : DialogResult.OK;
            };
            t.Start();
        }

        private Barra AbrirBarra(string clave)
        {
            // Saved before the constructor, because Barra reads the config and loads the states
            // inside its constructor.
            Config.Guardar(servidor.Url, clave);
            Barra barra = new Barra();
            barra.Show();
            return barra;
        }

        [Fact]
        public void RegistroDaLaClaveOElAviso()
        {
            using (Registro bien = Registrar("Ana Pérez", Servidor.Codigo))
            using (Registro corto = Registrar("A", Servidor.Codigo))
            using (Registro malo = Registrar("Ana Pérez", "OTRO"))
            {
                Assert.Equal(DialogResult.OK, bien.DialogResult);
                Assert.NotEqual("", bien.Clave);
                Assert.True(servidor.Imprimio("Registrado: Ana Pérez"));
                // A one-letter name is rejected with this notice.
                Assert.Equal("Escribe tu nombre.", Campo<Label>(corto, "aviso").Text);
                Assert.Equal("Código de instalación no válido.", Campo<Label>(malo, "aviso").Text);
                Assert.NotEqual(DialogResult.OK, malo.DialogResult);
            }
        }

        [Fact]
        public void BarraMuestraLosEstadosYCambiaDeEstado()
        {
            string clave;
            using (Registro reg = Registrar("Luis Gómez", Servidor.Codigo)) clave = reg.Clave;
            using (Barra barra = AbrirBarra(clave))
            {
                List<Button> botones = Campo<FlowLayoutPanel>(barra, "fila").Controls.OfType<Button>().ToList();
                Label actual = Campo<Label>(barra, "actual");
                Assert.Equal(new[] { "Disponible", "En llamada", "Almuerzo", "Baño" }, botones.Select(b => b.Text));
                Assert.Equal(ColorTranslator.FromHtml("#2E7D32"), botones[0].BackColor);
                Assert.Equal("", actual.Text);

                // A work state, so no reason is asked and the label changes directly.
                botones[1].PerformClick();
                Assert.Equal("En llamada", actual.Text);
                Assert.True(servidor.Imprimio("Estado: Luis Gómez -> En llamada"));

                // Un estado que no es de trabajo pide el motivo; cancelarlo deja el estado como estaba.
                Contestar("");
                botones[2].PerformClick();
                Assert.Equal("En llamada", actual.Text);
                // The timer is armed before the click because PerformClick blocks until the dialog
                // closes.
                Contestar("almorzar");
                botones[2].PerformClick();
                Assert.Equal("Almuerzo", actual.Text);
                Assert.True(servidor.Imprimio("Estado: Luis Gómez -> Almuerzo (almorzar)"));
            }
        }

        [Fact]
        public void BarraSinEstadosMuestraElErrorOLaFaltaDeConexion()
        {
            // A key the stub does not know returns an error body, which the label shows, and no
            // buttons are added.
            using (Barra barra = AbrirBarra("desconocida"))
            {
                Assert.Equal("Esta barra no está registrada.", Campo<Label>(barra, "actual").Text);
                Assert.Empty(Campo<FlowLayoutPanel>(barra, "fila").Controls.OfType<Button>());
            }
            // Port 1 on loopback normally has no listener, so Pedir returns null and the fixed
            // no-connection text appears.
            Config.Guardar("http://127.0.0.1:1", "x");
            using (Barra barra = new Barra())
                Assert.Equal("No hay conexión con el servidor. Revisa el internet e intenta de nuevo.", Campo<Label>(barra, "actual").Text);
        }

        [Fact]
        public void ConfigSaltaLineasSinClaveYGuardaLoQueLee()
        {
            string servidorLeido, claveLeida;
            Directory.CreateDirectory(Config.Carpeta);
            // The expected values show that lines without "=" or with an empty name are skipped, a
            // trailing slash is trimmed, and only the first "=" splits the value.
            File.WriteAllLines(Path.Combine(Config.Carpeta, "config.txt"), new[] { "sin igual", "=nada", "servidor=http://equipo:8080/", "clave=ab=cd" });
            Config.Leer(out servidorLeido, out claveLeida);
            Assert.Equal("http://equipo:8080", servidorLeido);
            Assert.Equal("ab=cd", claveLeida);
            // Writing and reading again must return exactly what was saved.
            Config.Guardar("http://otro", "k1");
            Config.Leer(out servidorLeido, out claveLeida);
            Assert.Equal("http://otro", servidorLeido);
            Assert.Equal("k1", claveLeida);
        }
    }
}
