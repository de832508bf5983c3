/*
 * Runs a single-instance Windows Forms program that reads a server address and key from a per-user
 * config file, registers this machine with that server when no key is stored, and then runs the
 * Barra form. Main takes a named mutex and reads Config. If the key is empty, it shows Registro,
 * which posts the user's name, area, code and machine name as JSON and keeps the returned key in
 * its Clave field. Main then writes that key through Config.Guardar before starting the bar.
 * EstadoDef and EntradaTexto are small helpers: a state record with a parsed color, and a modal
 * one-line text prompt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BarraEstadosGM
{
    internal class EstadoDef
    {
        public string Key, Label;
        public Color Color;
        public bool Trabajo;
        /// <summary>
        /// Any color string that ColorTranslator.FromHtml rejects falls back to gray instead of
        /// throwing, so a bad color value never stops the state from being built.
        /// </summary>
        public EstadoDef(string key, string label, string color, bool trabajo)
        {
            Key = key; Label = label; Trabajo = trabajo;
            try { Color = ColorTranslator.FromHtml(color); } catch (Exception) { Color = Color.Gray; }
        }
    }

    internal static class EntradaTexto
    {
        /// <summary>
        /// Shows a modal, topmost dialog and returns the trimmed text on Aceptar or Enter.
        /// Cancelar, Escape or closing the window returns an empty string, so callers cannot tell a
        /// cancel from blank input. maximo caps the typed length through MaxLength.
        /// </summary>
        public static string Pedir(string pregunta, int maximo)
        {
            using (Form f = new Form())
            {
                f.Text = "Barra de estados de Contoso";
                f.Font = new Font("Segoe UI", 10f);
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.TopMost = true;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(420, 145);
                Label rot = new Label(); rot.Text = pregunta; rot.SetBounds(16, 12, 388, 40);
                TextBox caja = new TextBox(); caja.MaxLength = maximo; caja.SetBounds(16, 55, 388, 28);
                Button si = new Button(); si.Text = "Aceptar"; si.DialogResult = DialogResult.OK; si.SetBounds(208, 100, 94, 30);
                Button no = new Button(); no.Text = "Cancelar"; no.DialogResult = DialogResult.Cancel; no.SetBounds(310, 100, 94, 30);
                f.Controls.AddRange(new Control[] { rot, caja, si, no });
                f.AcceptButton = si; f.CancelButton = no;
                return f.ShowDialog() == DialogResult.OK ? caja.Text.Trim() : "";
            }
        }
    }

    // Datos de este equipo (la clave se guarda en AppData.)
    internal static class Config
    {
        /// <summary>
        /// Recomputed on each access, and placed under local AppData rather than the roaming
        /// profile, so the settings stay on this machine.
        /// </summary>
        public static string Carpeta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BarraEstadosGM"); }
        }
        public static void Leer(out string servidor, out string clave)
        {
            servidor = ""; clave = "";
            try
            {
                foreach (string linea in File.ReadAllLines(Path.Combine(Carpeta, "config.txt")))
                {
                    int i = linea.IndexOf('=');
                    if (i < 1) continue;
                    string k = linea.Substring(0, i).Trim(), v = linea.Substring(i + 1).Trim();
                    if (k == "servidor") servidor = v.TrimEnd('/');
                    if (k == "clave") clave = v;
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Rewrites the whole file with both keys; CreateDirectory does nothing if the folder
        /// already exists. Exceptions propagate to Main, which reports them and exits.
        /// </summary>
        public static void Guardar(string servidor, string clave)
        {
            Directory.CreateDirectory(Carpeta);
            File.WriteAllLines(Path.Combine(Carpeta, "config.txt"), new string[] { "servidor=" + servidor, "clave=" + clave });
        }
    }

    // Se muestra solo la primera vez en esta máquina.
    internal class Registro : Form
    {
        private readonly string servidor;
        private TextBox nombre, codigo;
        private ComboBox area;
        private Label aviso;
        private Button empezar;
        /// <summary>
        /// Set only when the server answers with a non-empty clave. Main reads it after ShowDialog
        /// returns OK.
        /// </summary>
        public string Clave = "";

        public Registro(string servidorUrl)
        {
            servidor = servidorUrl;
            Text = "Barra de estados de Contoso";
            Font = new Font("Segoe UI", 10f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            FlowLayoutPanel stack = new FlowLayoutPanel();
            stack.FlowDirection = FlowDirection.TopDown;
            stack.WrapContents = false;
            stack.AutoSize = true;
            stack.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            stack.Location = new Point(16, 16);

            int ancho;
            // Scales a 340-pixel width designed for 96 DPI to the screen's DPI. For example, at
            // 144 DPI the width becomes 340 × 144 / 96 = 510 pixels.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { ancho = (int)(340f * g.DpiX / 96f); }
            stack.Controls.Add(Rotulo("Esta barra va a quedar arriba de tu pantalla. Para empezar, dinos quién eres."));
            stack.Controls.Add(Rotulo("Tu nombre y apellido"));
            nombre = new TextBox(); nombre.Width = ancho; nombre.MaxLength = 60;
            stack.Controls.Add(nombre);
            stack.Controls.Add(Rotulo("Tu área"));
            area = new ComboBox(); area.DropDownStyle = ComboBoxStyle.DropDownList; area.Width = ancho;
            area.Items.AddRange(new object[] { "Obamacare", "Suplementarios", "Customer Service", "Oficina" });
            stack.Controls.Add(area);
            stack.Controls.Add(Rotulo("Código de instalación (te lo da el administrador)"));
            codigo = new TextBox(); codigo.Width = ancho; codigo.MaxLength = 20;
            codigo.CharacterCasing = CharacterCasing.Upper;
            stack.Controls.Add(codigo);
            // A zero maximum height with a fixed width makes long error texts wrap to the field
            // width and grow downward.
            aviso = Rotulo(""); aviso.ForeColor = Color.Firebrick; aviso.MaximumSize = new Size(ancho, 0);
            stack.Controls.Add(aviso);
            empezar = new Button(); empezar.Text = "Empezar"; empezar.AutoSize = true;
            empezar.Padding = new Padding(10, 3, 10, 3);
            empezar.Click += delegate { Enviar(); };
            stack.Controls.Add(empezar);
            Controls.Add(stack);
            AcceptButton = empezar;
        }

        private static Label Rotulo(string texto)
        {
            return new Label { Text = texto, AutoSize = true, Margin = new Padding(3, 8, 3, 2) };
        }

        private void Enviar()
        {
            // Validation stops at the first missing field and shows its message, without
            // contacting the server.
            if (nombre.Text.Trim().Length < 2) { aviso.Text = "Escribe tu nombre."; return; }
            if (area.SelectedItem == null) { aviso.Text = "Elige tu área."; return; }
            if (codigo.Text.Trim() == "") { aviso.Text = "Escribe el código de instalación."; return; }
            // Update() repaints now because the request below runs synchronously on the UI thread
            // and blocks message handling until it finishes or hits the 20-second timeouts.
            empezar.Enabled = false; aviso.Text = "Conectando…"; Cursor = Cursors.WaitCursor; Update();
            string error = "No hay conexión con el servidor. Revisa el internet e intenta de nuevo.";
            try
            {
                Dictionary<string, object> datos = new Dictionary<string, object>();
                datos["nombre"] = nombre.Text.Trim();
                datos["area"] = Convert.ToString(area.SelectedItem);
                datos["codigo"] = codigo.Text.Trim();
                datos["maquina"] = Environment.MachineName;
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(datos));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(servidor + "/api/barra/registrar");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "Contoso-BarraEstados";
                req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                string respuesta = "";
                try
                {
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        respuesta = r.ReadToEnd();
                }
                catch (WebException e)
                {
                    // A WebException without a response means no reply at all (no connection, DNS
                    // failure or timeout). Rethrowing it reaches the outer catch, which keeps the
                    // default connection message. With a response, the server sent an error
                    // status, and its body is still read so its JSON error can be shown.
                    if (e.Response == null) throw;
                    using (StreamReader r = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                        respuesta = r.ReadToEnd();
                }
                // A body that is not JSON makes Deserialize throw, which also ends in the default
                // message.
                Dictionary<string, object> resultado = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(respuesta);
                object valor;
                if (resultado != null && resultado.TryGetValue("clave", out valor) && valor != null && Convert.ToString(valor) != "")
                {
                    Clave = Convert.ToString(valor);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // An error text from the server replaces the default one. Either way, the code
                // below restores the cursor and button so the user can retry.
                if (resultado != null && resultado.TryGetValue("error", out valor) && valor != null) error = Convert.ToString(valor);
            }
            catch (Exception) { }
            Cursor = Cursors.Default;
            empezar.Enabled = true;
            aviso.Text = error;
        }
    }

    internal static class Programa
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            bool primera;
            // The mutex is held for the whole run and released on dispose. The Local\ prefix
            // scopes it to the current session, so a second launch in the same session exits at
            // once.
            using (new Mutex(true, @"Local\ContosoBarraEstados", out primera))
            {
                if (!primera) return; // ya hay una barra corriendo
                // DPI awareness must be set before any window is created. A failure of either
                // setting is ignored, and startup continues.
                try { SetProcessDPIAware(); } catch (Exception) { }
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch (Exception) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string servidor, clave;
                Config.Leer(out servidor, out clave);
                // An empty server means the config file is missing, unreadable or lacks a servidor
                // line.
                if (servidor == "")
                {
                    MessageBox.Show("Esta barra no está instalada. Ábrela con Instalar.bat.", "Barra de estados de Contoso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (clave == "")
                {
                    using (Registro reg = new Registro(servidor))
                    {
                        // Cancelling registration exits without writing the config, so the next
                        // launch shows the form again.
                        if (reg.ShowDialog() != DialogResult.OK) return;
                        try { Config.Guardar(servidor, reg.Clave); }
                        catch (Exception e) { MessageBox.Show("No se pudo guardar la configuración: " + e.Message, "Barra de estados de Contoso", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    }
                }
                Application.Run(new Barra());
            }
        }
    }
}
