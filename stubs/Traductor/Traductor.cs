/*
 * Sustituto local del servicio que traduce los textos de la ventana, que aquí no se puede tener.
 * Recibe lo que envía CambiarIdioma, {"idioma": código, "textos": [...]}, y responde
 * {"textos": {texto: traducción}}. No traduce: cada texto vuelve marcado con el código del idioma,
 * "[fr] Instalar". Escucha en 127.0.0.1, en el puerto dado (8089 si no se da), hasta que se le cierra.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

internal static class Traductor
    {
        static void Main(string[] args)
        {
            var oyente = new HttpListener();
            oyente.Prefixes.Add("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8089") + "/");
            oyente.Start();
            var json = new JavaScriptSerializer();
            while (true)
            {
                HttpListenerContext c = oyente.GetContext();
                string cuerpo;
                using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) cuerpo = sr.ReadToEnd();
                var pedido = (Dictionary<string, object>)json.DeserializeObject(cuerpo);
                string idioma = (string)pedido["idioma"];
                var textos = new Dictionary<string, string>();
                foreach (object t in (object[])pedido["textos"]) textos[(string)t] = "[" + idioma + "] " + t;
                byte[] datos = Encoding.UTF8.GetBytes(json.Serialize(new { textos }));
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.OutputStream.Write(datos, 0, datos.Length);
                c.Response.Close();
            }
        }
    }
