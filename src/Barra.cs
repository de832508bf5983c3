/*
 * Builds a borderless, always-on-top strip across the top of the primary screen's working area,
 * with one button per state the server sends back. The constructor reads the server address and
 * key, builds a single row holding a status label, and calls Cargar right away. Cargar fetches the
 * list through Pedir and turns it into buttons. Each button runs Cambiar, which may ask for a
 * reason, posts the chosen state and shows the outcome in the same label. Pedir adds the key to
 * every request and returns null on any failure, and Error turns that null or the server's "error"
 * field into label text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BarraEstadosGM
{
    // La barra de arriba de la pantalla: un botón por cada estado que define el servidor.
    internal class Barra : Form
    {
        /// <summary>
        /// Shown whenever Pedir returns null, or the reply lacks a non-null "error" value.
        /// </summary>
        private const string SinConexion = "No hay conexión con el servidor. Revisa el internet e intenta de nuevo.";
        private readonly string servidor, clave;
        private FlowLayoutPanel fila;
        private Label actual;
        /// <summary>
        /// Becomes true only after the whole list has become buttons; it decides whether Cargar
        /// shows an error and whether a label click reloads.
        /// </summary>
        private bool cargada;

        public Barra()
        {
            Config.Leer(out servidor, out clave);
            Text = "Barra de estados de Contoso";
            Font = new Font("Segoe UI", 10f);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;

            fila = new FlowLayoutPanel();
            // With no wrapping and GrowAndShrink, PreferredSize.Height follows the tallest control
            // on one line, and Cargar uses it as the bar's height.
            fila.WrapContents = false;
            fila.AutoSize = true;
            fila.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            actual = new Label(); actual.AutoSize = true; actual.Anchor = AnchorStyles.Left;
            actual.Margin = new Padding(12, 3, 3, 3);
            // Si los estados no cargaron, un clic en el aviso los pide otra vez.
            actual.Click += delegate { if (!cargada) Cargar(); };
            fila.Controls.Add(actual);
            Controls.Add(fila);
            Cargar();
        }

        private void Cargar()
        {
            // Update repaints now because Pedir blocks the UI thread; without it "Conectando…"
            // would not show before the request ends.
            actual.ForeColor = Color.Firebrick; actual.Text = "Conectando…"; Update();
            Dictionary<string, object> r = Pedir("/api/barra/estados", new Dictionary<string, object>());
            object lista;
            try
            {
                if (r != null && r.TryGetValue("estados", out lista) && lista is IEnumerable)
                {
                    // The whole list is read before any button is added, so a bad entry leaves
                    // the bar empty and retryable instead of half built.
                    List<EstadoDef> estados = new List<EstadoDef>();
                    // Each entry must deserialize to an object with key, label, color and trabajo;
                    // a missing field throws KeyNotFoundException and a non-object throws
                    // InvalidCastException, and the catch below handles both.
                    foreach (Dictionary<string, object> e in (IEnumerable)lista)
                        estados.Add(new EstadoDef(Convert.ToString(e["key"]), Convert.ToString(e["label"]), Convert.ToString(e["color"]), Convert.ToBoolean(e["trabajo"])));
                    foreach (EstadoDef e in estados)
                    {
                        Button b = new Button(); b.Text = e.Label; b.BackColor = e.Color; b.AutoSize = true;
                        // Each foreach iteration has its own e, so every button's handler sends
                        // its own state.
                        b.Click += delegate { Cambiar(e); };
                        fila.Controls.Add(b);
                    }
                    // Moves the label from the first slot to the last, so it sits after all
                    // buttons.
                    fila.Controls.SetChildIndex(actual, fila.Controls.Count - 1);
                    cargada = true;
                    actual.Text = "";
                }
            }
            catch (Exception) { }
            // A reply that parsed but lacks a usable list shows the server's error text, for
            // example a bar whose key is unknown.
            if (!cargada) actual.Text = Error(r);
            Rectangle pantalla = Screen.PrimaryScreen.WorkingArea;
            // Runs after a failed load too, so a bar showing only the error label still gets its
            // height; a retry from the label recomputes it.
            Bounds = new Rectangle(pantalla.Left, pantalla.Top, pantalla.Width, fila.PreferredSize.Height);
        }

        private void Cambiar(EstadoDef e)
        {
            string nota = "";
            // Work states skip the prompt and send an empty note.
            if (!e.Trabajo)
            {
                nota = EntradaTexto.Pedir("¿Por qué pasas a " + e.Label + "?", 100);
                if (nota == "") return; // sin motivo el estado no cambia
            }
            Dictionary<string, object> datos = new Dictionary<string, object>();
            datos["estado"] = e.Key;
            datos["nota"] = nota;
            Dictionary<string, object> r = Pedir("/api/barra/estado", datos);
            object ok;
            // true.Equals only matches a deserialized boolean true; a string "true" or the number
            // 1 falls through to the error branch.
            if (r != null && r.TryGetValue("ok", out ok) && true.Equals(ok))
            {
                actual.ForeColor = e.Color; actual.Text = e.Label;
                return;
            }
            actual.ForeColor = Color.Firebrick; actual.Text = Error(r);
        }

        // The server's "error" text, or the no-connection message when there is no usable answer.
        private static string Error(Dictionary<string, object> r)
        {
            object error;
            // A reply of {"error":null} gives the no-connection text, not an empty label.
            return r != null && r.TryGetValue("error", out error) && error != null ? Convert.ToString(error) : SinConexion;
        }

        // Sends the key and the data as Registro does; null when there is no answer or it isn't JSON.
        private Dictionary<string, object> Pedir(string ruta, Dictionary<string, object> datos)
        {
            // Writes into the caller's dictionary; both callers pass a fresh one.
            datos["clave"] = clave;
            Cursor = Cursors.WaitCursor;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(datos));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(servidor + ruta);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "Contoso-BarraEstados";
                // Both limits are 20000 ms, which is 20 seconds.
                req.Timeout = 20000; req.ReadWriteTimeout = 20000;
                // Byte count, not character count: "ñ" is one character but two bytes in UTF-8.
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                string respuesta;
                try
                {
                    using (WebResponse resp = req.GetResponse())
                    using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        respuesta = r.ReadToEnd();
                }
                catch (WebException e)
                {
                    // An HTTP error status still carries a JSON body with the server's "error".
                    if (e.Response == null) throw;
                    using (StreamReader r = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                        respuesta = r.ReadToEnd();
                }
                // Text that is not a JSON object throws here and comes back as null, the same as a
                // failure with no HTTP response rethrown above.
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(respuesta);
            }
            catch (Exception) { return null; }
            finally { Cursor = Cursors.Default; }
        }
    }
}
