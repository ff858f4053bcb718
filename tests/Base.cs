/*
 * Shared base for the integration tests. A static constructor puts the configuration file's
 * appSettings back and a static field starts one fake SMTP server for all tests. Each test's
 * constructor then resets settings, tables and mailbox, and seeds one medium and one program.
 * Helpers write settings into the otherwise read-only AppSettings, run SQL with the DSN from
 * Parameters, insert items and channels, and flatten query rows or mail recipients into strings
 * and arrays the tests compare. The assembly attribute turns off parallel runs because all tests
 * share the database, the settings and the mailbox.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Reflection;
using System.Web;
using System.Xml;
using netDumbster.smtp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServicioCanalesInteligentes.Tests
{
    /// <summary>
    /// Each test starts on empty tables, the shipped settings (no sleeping between channels) and
    /// an empty mailbox on the fake SMTP server of 127.0.0.1:25.
    /// </summary>
    public abstract class Base
    {
        /// <summary>
        /// Created once when Base is first used. The constructor only clears its mail, so each test
        /// sees just the mail its own run sent.
        /// </summary>
        protected static readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start(25);

        static Base()
        {
            // Under Mono, System.Web swaps in its own configuration system when it first loads
            // in a secondary AppDomain such as xunit's, and that one holds none of the test's
            // appSettings: load it now and put the settings of the configuration file back.
            HttpUtility.HtmlDecode("");
            XmlDocument Config = new XmlDocument();
            Config.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Each add element's key and value goes through Setting, so values the tests override
            // later start from the file's.
            foreach (XmlElement Add in Config.SelectNodes("/configuration/appSettings/add")) Setting(Add.GetAttribute("key"), Add.GetAttribute("value"));
        }

        protected Base()
        {
            Setting("SOLTALIO_Minutes2Sleep", "0");
            Setting("SOLTALIO_PROCESA_CANALES", "true");
            Setting("VDO3_Insert_debug", "false");
            Setting("VDO3_ProcessOnlyMyID", "false");
            Setting("VDO3_CANALES_GLOBALES", "50");
            Setting("VDO3_Platform", "WIN");
            // Every table the tests query is emptied, so an expected "" means this test wrote no
            // rows there.
            Sql("delete from productos; delete from noticias; delete from programas; delete from medios; delete from noticias_productos; delete from noticias_editables; delete from noticias_procesar; delete from log_canales_inteligentes; delete from debug_canales_inteligentes");
            // Noticia puts every item on program 1, which belongs to medium 1 of type R in AR. The
            // filter tests rely on these values.
            Sql("insert into medios (id_medio, nombre_medio, tipo_medio, country_code) values (1, 'Radio', 'R', 'AR'); insert into programas (id_programa, nombre_programa, id_medio) values (1, 'Noticiero', 1)");
            Smtp.ClearReceivedEmail();
        }

        protected static void Setting(string Nombre, string Valor)
        {
            NameValueCollection Settings = ConfigurationManager.AppSettings;
            // AppSettings is read-only once loaded. Clearing the non-public IsReadOnly flag of
            // NameObjectCollectionBase lets Set change it in place, so code reading
            // ConfigurationManager.AppSettings sees the new value.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Settings, false);
            Settings.Set(Nombre, Valor);
        }

        protected static List<object[]> Sql(string Texto, params object[] Valores)
        {
            List<object[]> Filas = new List<object[]>();
            using (SqlConnection conn = new SqlConnection(new Parameters().DSN))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(Texto, conn);
                // Arguments bind in order as @p0, @p1 and so on. A null becomes DBNull.Value,
                // because a parameter whose value is null is treated as not supplied.
                for (int i = 0; i < Valores.Length; i++) cmd.Parameters.AddWithValue("@p" + i, Valores[i] ?? DBNull.Value);
                // ExecuteReader also runs inserts, updates and deletes that return no rows; then
                // Filas stays empty.
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        object[] Fila = new object[dr.FieldCount];
                        dr.GetValues(Fila);
                        Filas.Add(Fila);
                    }
                }
            }
            return Filas;
        }

        protected static void Noticia(int Id, string Titulo)
        {
            // The item is dated a day back, with last_change now and estado 'P'.
            Sql("insert into noticias (id_noticia, fecha_hora, last_change, estado, tipo_noticia, id_tema, id_programa, titulo) values (@p0, getdate()-1, getdate(), 'P', 'N', 1, 1, @p1)", Id, Titulo);
        }

        protected static void Canal(int Id, string Palabras, string Negativas = null, int Editable = 0, int Manual = 1)
        {
            // Manual defaults to mode 1, where maximo_noticias applies. A null Negativas is stored
            // as NULL.
            Sql("insert into productos (id_producto, nombre_producto, tipo_producto, procesar_manual, editable, palabras_clave, palabras_negativas) values (@p0, 'Canal', 'P', @p1, @p2, @p3, @p4)", Id, Manual, Editable, Palabras, Negativas);
        }

        protected static string[] Destinos()
        {
            List<string> Lista = new List<string>();
            // Takes the first recipient of each mail and sorts them, so comparisons do not depend
            // on the order of delivery.
            foreach (var Mail in Smtp.ReceivedEmail) Lista.Add(Mail.ToAddresses[0].Address);
            Lista.Sort();
            return Lista.ToArray();
        }

        protected static string Ids(string Texto, params object[] Valores)
        {
            List<string> Lista = new List<string>();
            // Columns join with a space and rows with a comma. DBNull prints as empty, so a null
            // column leaves a trailing space.
            foreach (object[] Fila in Sql(Texto, Valores)) Lista.Add(string.Join(" ", Array.ConvertAll(Fila, v => v.ToString())));
            return string.Join(",", Lista);
        }
    }
}
