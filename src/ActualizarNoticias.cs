/*
 * Runs one processing pass that assigns news items to "intelligent" channels. Start may first run
 * a priority or cluster stored procedure for this server id. It then reads rows from
 * Canales_Inteligentes_GetNoticias. For each row it removes the item's earlier 'I' assignments and
 * tests every channel loaded into Can against the item's topic, program, country, outlet, outlet
 * type, global channels and keyword rules. A matching channel is queued for editing or written to
 * noticias_productos. ActualizarDefinicionCanales must have filled Can before the loop, and Start
 * must create xConn before ContienePalabra's debug insert can run. Counters and static debug
 * strings are shared across the pass and reported through dbInsertaLog.
 */
using System;
using System.Web;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace ServicioCanalesInteligentes
{
    /// <summary>
    /// The counters and the per-item fields describe the most recent call to Start. The object is
    /// meant to be reused between passes, so Can, OrdenFIFO and CanalesModificados carry over from
    /// one pass to the next.
    /// </summary>
    public class ActualizarNoticias
    {
        /// <summary>
        /// These debug strings are static, so every instance shares them. When VDO3_Insert_debug is
        /// on, strMatch_canales gathers ",id" for each matched channel of the current item and is
        /// cleared after each analyzed item.
        /// </summary>
        static public string strMatch_canales = "";
        /// <summary>
        /// Holds the normalized text of the last channel that passed the filters, with single
        /// quotes doubled so it can sit inside the SQL literal of the per-item debug insert.
        /// </summary>
        static public string TextoDebug = "";
        /// <summary>
        /// Cleared at the start of Start and after each analyzed item, and written into the
        /// per-item debug row.
        /// </summary>
        static public string strAnalisisPalabrasDebug = "";
        /// <summary>
        /// Start resets the outcome counters once per pass, not per item, so each grows across the
        /// whole batch.
        /// </summary>
        public int Descartadas;
        /// <summary>
        /// Counts matched channels whose editor row for this item has state "D".
        /// </summary>
        public int Editada_Descartada;
        /// <summary>
        /// Counts direct inserts into noticias_productos for channels with isEditable &lt;= 0.
        /// </summary>
        public int Agregadas_Sin_Editar;
        /// <summary>
        /// Counts inserts for editable channels whose editor row has state "E".
        /// </summary>
        public int Agregadas_Editadas_Autorizadas;
        /// <summary>
        /// Counts items queued into noticias_editables with state 'S' for an editable channel.
        /// </summary>
        public int Agregadas_Editar;
        /// <summary>
        /// Counts matched editable channels whose editor row still has state "S".
        /// </summary>
        public int Pendientes_de_Editar;
        /// <summary>
        /// Incremented once for each row read from the GetNoticias reader, including rows skipped
        /// because of their estado.
        /// </summary>
        public int Procesadas;
        public int Agregadas;
        /// <summary>
        /// Incremented by every catch block in Start and set back to 0 after the inner block of a
        /// pass completes. An outer-catch increment therefore survives into the next pass.
        /// </summary>
        public int Errores;
        /// <summary>
        /// Holds the text of the last error mail built by Start or ActualizarDefinicionCanales.
        /// </summary>
        public string txtError;

        public int gIdProducto = 0;
        /// <summary>
        /// When true, the next ActualizarDefinicionCanales call rebuilds Can. It starts true so the
        /// first pass loads the definitions. It is set again after any error and whenever an
        /// unprocessed visible product exists.
        /// </summary>
        public bool CanalesModificados = true;
        /// <summary>
        /// Picks the ASC or DESC suffix of the cluster procedure called in Start.
        /// </summary>
        public bool OrdenFIFO = true;
        /// <summary>
        /// When true, Start flips OrdenFIFO after each read, so consecutive passes use ASC, DESC,
        /// ASC and so on.
        /// </summary>
        public bool AlternarOrden = true;
        // - DEFAULT VALUES
        public int NoticiasPorPasada = 10;
        public int IdServer = 10; // -- instancia
        /// <summary>
        /// Reset before each item. The fields below it are reset the same way.
        /// </summary>
        public int IdProducto = 0;
        public string PalabrasNegativas = "";
        public int isEditable = 0;
        /// <summary>
        /// Start replaces this with the upper-cased setting, so it holds "FALSE" or "TRUE" rather
        /// than the lower-case default.
        /// </summary>
        public string VDO3_PROCESA_CANALES = "false";

        /// <summary>
        /// Read once in the constructor. A missing appSettings key leaves it null, which takes the
        /// last branch of SacarAcentos.
        /// </summary>
        private string VDO3_Platform;

        public ActualizarNoticias()
        {
            VDO3_Platform = System.Configuration.ConfigurationManager.AppSettings.Get("VDO3_Platform");
        }

        /// <summary>
        /// Opens the shared log file in append mode for each call and writes one line prefixed with
        /// the local time. FileShare.ReadWrite lets other handles keep the file open while this one
        /// writes. Closing the writer also closes the FileStream.
        /// </summary>
        public void AddInfo(string Texto)
        {
            FileStream fs = new FileStream(CalbeMex.LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter m_streamWriter = new StreamWriter(fs);
            m_streamWriter.WriteLine(System.DateTime.Now.ToString() + " " + Texto);
            m_streamWriter.Flush();
            m_streamWriter.Close();
        }

        /// <summary>
        /// Same as the instance overload, but writes to the file named by the caller, so it can be
        /// used without an instance.
        /// </summary>
        public static void AddInfo(string Texto, string FileName)
        {
            FileStream fs = new FileStream(FileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter m_streamWriter = new StreamWriter(fs);
            m_streamWriter.WriteLine(System.DateTime.Now.ToString() + " " + Texto);
            m_streamWriter.Flush();
            m_streamWriter.Close();
        }

        /// <summary>
        /// Holds the channel definitions and is null until the first successful load. Start indexes
        /// into it for every item.
        /// </summary>
        private Canales Can;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first elapsed-time check gives a very large number
        /// of minutes.
        /// </summary>
        private DateTime lastReloadDefinitions;

        /// <summary>
        /// Rebuilds Can when it is flagged or when more than VDO3_Reload_Time minutes have passed.
        /// For example, with a 5 minute setting and a load at 10:00, a call at 10:06 gives 6 &gt; 5
        /// and reloads. A call at exactly 10:05 gives 5, which is not &gt; 5, so it reloads only if
        /// the flag is set.
        /// </summary>
        public void ActualizarDefinicionCanales()
        {
            Parameters par = new Parameters();

            DateTime dt = DateTime.Now;
            TimeSpan ts = dt - lastReloadDefinitions;
            Double mins = ts.TotalMinutes;

            if (mins > par.VDO3_Reload_Time)
            {
                CanalesModificados = true;
            }

            if (CanalesModificados)
            {
                try
                {
                    // The flag and timestamp are updated only after the constructor returns. A
                    // failed load therefore keeps CanalesModificados true and leaves the previous
                    // Can in place for the next attempt.
                    Can = new Canales(0);
                    CanalesModificados = false;
                    lastReloadDefinitions = DateTime.Now;

                    // Copies the global channel and OR-group totals so dbInsertaLog can write them
                    // with every item.
                    qtyGlobales = Canales.GlobalCantidadCanales;
                    qtyOres = Canales.GlobalOres;
                }
                catch (Exception e)
                {
                    // The exception is mailed but not rethrown, so Start goes on with whatever Can
                    // held before.
                    NotifyException mn = new NotifyException();
                    txtError = System.DateTime.Now.ToString() + " 2 Falla en CalbeMex. Shutdown del servicio en progreso.";
                    mn.ErrorMail(txtError, "CalbeMex", e);
                }
            }
        }

        public DateTime dtNoticiaFechaHora;
        public DateTime dtNoticiaLastChange;
        public DateTime FechaInicioProcesamiento;
        public TimeSpan TiempoProcesamiento;
        public TimeSpan TiempoLastChange;
        public int qtyGlobales;
        public int qtyOres;

        /// <summary>
        /// A separate connection used only by ContienePalabra's debug insert. Start recreates it
        /// every pass, and ContienePalabra opens and closes it around each insert.
        /// </summary>
        public SqlConnection xConn;
        bool VDO3_DetailedDebug = false;
        bool VDO3_Private_Insert_debug = false;

        /// <summary>
        /// Counts of 'I' and global rows the current item had before this pass deleted anything.
        /// dbInsertaLog writes them.
        /// </summary>
        public int CanalesIAnteriores = 0;
        public int CanalesGAnteriores = 0;
        public int idNoticiaProcesada = 0;

        /// <summary>
        /// Executes one pass. It runs the selection procedure, reads the batch, analyzes each row
        /// in order, and logs each analyzed item. An error in the loop stops the rest of the batch,
        /// and conn is closed on every path.
        /// </summary>
        public void Start()
        {
            // Settings are read again on every pass, so changed values take effect on the next
            // call.
            Parameters par = new Parameters();

            SqlDataReader dr = null;

            SqlDataReader drCG = null;
            SqlDataReader dr2 = null;
            SqlDataReader drProductos = null;

            // The reader dr keeps conn busy until it is closed, so per-item queries, deletes and
            // inserts go through dbAux instead. db is used only for the products check.
            SWPKTools.DBControl db = new SWPKTools.DBControl(par.DSN);
            SWPKTools.DBControl dbAux = new SWPKTools.DBControl(par.DSN);
            SqlConnection conn = new SqlConnection(par.DSN);

            xConn = new SqlConnection(par.DSN);

            // These setting copies must be made before the loop, because ContienePalabra reads
            // VDO3_Private_Insert_debug and IdServer.
            IdServer = par.VDO3_Instance;
            VDO3_PROCESA_CANALES = par.VDO3_PROCESA_CANALES.ToUpper();
            VDO3_DetailedDebug = par.VDO3_DetailedDebug;
            VDO3_Private_Insert_debug = par.VDO3_Insert_debug;
            strAnalisisPalabrasDebug = "";

            try
            {
                // The counters below are reset here once per pass, which is why each log row shows
                // the batch totals so far.
                Procesadas = 0;
                Agregadas = 0;
                Descartadas = 0;
                Editada_Descartada = 0;
                Agregadas_Sin_Editar = 0;
                Agregadas_Editadas_Autorizadas = 0;
                Agregadas_Editar = 0;
                Pendientes_de_Editar = 0;
                IdProducto = 0;
                PalabrasNegativas = "";
                isEditable = 0;
                idNoticiaProcesada = 0;
                dtNoticiaFechaHora = DateTime.Today;
                dtNoticiaLastChange = DateTime.Today;

                SqlCommand cmd = null;
                SqlParameter parameter = null;

                conn.Open();
                // Unless VDO3_ProcessOnlyMyID is set, a procedure runs first. With
                // VDO3_Procesa_prioridad it is Canales_Inteligentes_Prioridad_4. Otherwise it is
                // Canales_Inteligentes_Cluster_ASC or _DESC according to OrdenFIFO.
                if (par.VDO3_ProcessOnlyMyID == false)
                {
                    if (par.VDO3_Procesa_prioridad)
                    {
                        cmd = new SqlCommand("Canales_Inteligentes_Prioridad_4", conn);
                    }
                    else
                    {
                        cmd = new SqlCommand("Canales_Inteligentes_Cluster_" + (OrdenFIFO ? "ASC" : "DESC"), conn);
                    }

                    cmd.CommandType = CommandType.StoredProcedure;
                    parameter = new SqlParameter("@idServer", SqlDbType.Int);
                    parameter.Direction = ParameterDirection.Input;
                    parameter.Value = IdServer;
                    cmd.Parameters.Add(parameter);

                    try
                    {
                        // A failure here is only logged, so the pass still reads whatever
                        // GetNoticias returns.
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception excep)
                    {
                        this.AddInfo(excep.Message + excep.StackTrace);
                    }
                }

                cmd = new SqlCommand("Canales_Inteligentes_GetNoticias", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                parameter = new SqlParameter("@idServer", SqlDbType.Int);
                parameter.Direction = ParameterDirection.Input;
                parameter.Value = IdServer;
                cmd.Parameters.Add(parameter);
                try
                {
                    // The exception is logged and rethrown into the outer catch, which mails it.
                    // The finally block then closes conn.
                    dr = cmd.ExecuteReader();
                }
                catch (Exception e)
                {
                    this.AddInfo(e.Message + e.StackTrace);
                    throw;
                }

                // The flip happens after the procedure name has been chosen, so it only affects
                // the next pass.
                if (AlternarOrden)
                {
                    OrdenFIFO = !OrdenFIFO;
                }

                // Any row found means a visible product of type P or V with procesar null exists,
                // which forces a reload before the loop. "top 1" limits this to at most one row.
                drProductos = db.Query("select top 1 * from productos where procesar is null and tipo_producto in ('P','V') and visible = 1");
                while (drProductos.Read())
                {
                    CanalesModificados = true;
                }
                drProductos.Close();

                try
                {
                    // Called once before the loop and again for every item, so a long batch picks
                    // up a reload when VDO3_Reload_Time expires part way through.
                    ActualizarDefinicionCanales();

                    strMatch_canales = "";
                    while (dr.Read())
                    {
                        // One ",id," token per global channel of the current item is stored here.
                        // The array is sized by VDO3_CANALES_GLOBALES and filled later only if the
                        // item is analyzed.
                        string[] gIDProductos = new string[par.VDO3_CANALES_GLOBALES];

                        IdProducto = 0;
                        PalabrasNegativas = "";
                        isEditable = 0;

                        Procesadas++;
                        DateTime dtStart = System.DateTime.Now;
                        FechaInicioProcesamiento = System.DateTime.Now;
                        this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " - START");
                        // The item's date and last change time come through ToString and
                        // Convert.ToDateTime. TiempoLastChange and the log row use them.
                        dtNoticiaFechaHora = Convert.ToDateTime(dr["fecha_hora"].ToString());
                        dtNoticiaLastChange = Convert.ToDateTime(dr["last_change"].ToString());
                        ActualizarDefinicionCanales();

                        CanalesIAnteriores = 0;
                        CanalesGAnteriores = 0;
                        idNoticiaProcesada = (int)dr["id_noticia"];
                        
                        // Counts the item's 'I' rows and its rows with null tipo_canal in a single
                        // query, before anything is deleted.
                        string Query = "SELECT CantI=(SELECT Count(*) as CantI from noticias_productos where tipo_canal = 'I' and id_noticia = " + (int)dr["id_noticia"] + "),";
                        Query += " CantG=(select count(*) from noticias_productos where tipo_canal is null and id_noticia = " + (int)dr["id_noticia"] + ")";
                        dr2 = dbAux.Query(Query);
                        while (dr2.Read())
                        {
                            // Convert.ToInt16 throws OverflowException for a count above 32767.
                            // The inner catch then mails the error and stops the rest of the
                            // batch.
                            CanalesIAnteriores = Convert.ToInt16(dr2["CantI"].ToString());
                            CanalesGAnteriores = Convert.ToInt16(dr2["CantG"].ToString());
                        }
                        dr2.Close();

                        // The mail is only a warning. Processing continues, but channels that
                        // filter on Productos cannot match an item with no global channels.
                        if(CanalesGAnteriores==0)
                        {
                            MailNotify.Send("La noticia " + dr["id_noticia"].ToString()  + " tiene "+ CanalesGAnteriores.ToString() + " canal/es global/es asignado/s. Agregue canales globales a la misma para asegurar su correcto procesamiento.");
                        }

                        this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- GLOBALES ANT: " + CanalesGAnteriores.ToString());

                        // This query only feeds the log. It lists the item's global channels, most
                        // recently modified first.
                        Query = "SELECT noticias_productos.id_noticia, productos.last_modified, productos.id_producto ";
                        Query += "FROM noticias_productos INNER JOIN productos ON noticias_productos.id_producto = ";
                        Query += "productos.id_producto WHERE noticias_productos.tipo_canal IS NULL ";
                        Query += "AND noticias_productos.id_noticia = " + dr["id_noticia"].ToString();
                        Query += " order by productos.last_modified desc";
                        dr2 = dbAux.Query(Query);
                        while (dr2.Read())
                        {
                            this.AddInfo("DETALLE CANALES GLOBALES - CANAL: " + dr2["id_producto"].ToString() + " -- MODIFICADO: " + dr2["last_modified"].ToString());
                        }
                        dr2.Close();

                        this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- INTELIGENTES ANT: " + CanalesIAnteriores.ToString());
                        // Every existing 'I' row of the item is deleted one by one, so matching
                        // below rebuilds the intelligent assignments from nothing. cnt records how
                        // many were removed.
                        dr2 = dbAux.Query("select id_producto from noticias_productos where tipo_canal = 'I' and id_noticia =" + (int)dr["id_noticia"]);

                        string IDProdAux = "";

                        this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- START delete on noticias_productos");
                        int cnt = 0;
                        
                        while (dr2.Read())
                        {
                            IDProdAux = dr2["id_producto"].ToString();
                            cnt++;
                            dbAux.Execute("delete noticias_productos where tipo_canal = 'I' and id_noticia =" + (int)dr["id_noticia"] + " and id_producto = " + IDProdAux);
                        }
                        dr2.Close();
                        this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- END delete on noticias_productos  = " + cnt.ToString());

                        // Only items whose estado is found inside "PME" are analyzed. "P", "M" or
                        // "E" qualify, and so does an empty estado, because IndexOf("") returns 0.
                        // Any other estado only removes the item from noticias_procesar. Those
                        // items get no dbInsertaLog row, and their 'I' rows are already gone.
                        if ("PME".IndexOf(dr["estado"].ToString()) < 0)
                        {
                            this.AddInfo(" DELETE 2) delete noticias_procesar where id_noticia =" + (int)dr["id_noticia"]);
                            dbAux.Execute("delete noticias_procesar where id_noticia =" + (int)dr["id_noticia"]);
                        }
                        else
                        {
                            this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- START select noticias_productos canales globales");
                            Query = "select id_producto from noticias_productos where tipo_canal is null and id_noticia=" + (int)dr["id_noticia"];
                            drCG = dbAux.Query(Query);
                            // gi ends as the number of global tokens filled. The Productos check
                            // scans only that many entries.
                            int gi = 0;
                            try
                            {
                                while (drCG.Read())
                                {
                                    gIDProductos[gi++] = "," + ((int)drCG["id_producto"]).ToString() + ",";
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure while reading globals is counted and mailed, but the
                                // item is still analyzed with the tokens read so far.
                                Errores++;
                                if (Errores > 0)
                                {
                                    NotifyException mn = new NotifyException();
                                    txtError = System.DateTime.Now.ToString() + " 3 Falla en CalbeMex. Shutdown del servicio en progreso.";
                                    mn.ErrorMail(txtError, "CalbeMex", e);
                                }
                            }
                            finally
                            {
                                drCG.Close();
                            }
                            this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- END   select noticias_productos canales globales");


                            DateTime dtInicioAnalisis = System.DateTime.Now;

                            this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- START analizando noticia");

                            // The ids are wrapped as ",id," so IndexOf finds whole ids in a
                            // channel list. For a channel with Temas "12,34" the search string is
                            // " ,12,34,". ",3," is not found, giving -1, while ",34," is found at
                            // 4 > 0. The leading space makes any real hit start at index 1 or
                            // later, so <= 0 means no match.
                            string Temas = "";
                            string Programas = "";
                            // An empty country_code falls back to "AR". Pais is compared as a
                            // whole string, not as a token.
                            string Paises = "AR";
                            string Medios = "";
                            string TipoDeMedios = "";

                            // A field that is missing leaves its token as "". IndexOf("") returns
                            // 0, which is <= 0, so a channel that restricts that field never
                            // matches an item without it.
                            if (dr["id_tema"].ToString() != "") Temas = "," + ((int)dr["id_tema"]).ToString() + ",";
                            if (dr["id_programa"].ToString() != "") Programas = "," + ((int)dr["id_programa"]).ToString() + ",";
                            if (dr["id_medio"].ToString() != "") Medios = "," + ((int)dr["id_medio"]).ToString() + ",";
                            if (dr["tipo_medio"].ToString() != "")TipoDeMedios =  "," + dr["tipo_medio"].ToString() + ",";
                            if (dr["country_code"].ToString() != "") Paises = dr["country_code"].ToString();

                            // Counts the item's editor rows, limited to items whose fecha_hora
                            // falls within the last VDO3_MAX_DIAS days. In SQL Server, getdate()-n
                            // subtracts n days.
                            dr2 = dbAux.Query("select count(*) as cant from noticias_editables INNER JOIN noticias ON noticias_editables.id_noticia = noticias.id_noticia where noticias_editables.id_noticia = " + (int)dr["id_noticia"] + " and noticias.fecha_hora > getdate()-" + par.VDO3_MAX_DIAS.ToString());
                            int cantEditables = 0;
                            while (dr2.Read())
                            {
                                cantEditables = (int)dr2["cant"];
                            }

                            dr2.Close();
                            dr2 = dbAux.Query("select * from noticias_editables INNER JOIN noticias ON noticias_editables.id_noticia = noticias.id_noticia where noticias_editables.id_noticia = " + (int)dr["id_noticia"] + " and noticias.fecha_hora > getdate()-" + par.VDO3_MAX_DIAS.ToString());

                            // The count query and the select use the same filter, so cantEditables
                            // sizes the array for the rows read next. If a row is added between
                            // the two queries, the fill loop overruns the array.
                            string[,] EditablesArray = new string[cantEditables, 3];

                            // The counter is reused as the write index while the rows are copied
                            // into the array.
                            cantEditables = 0;
                            while (dr2.Read())
                            {
                                EditablesArray[cantEditables, 0] = dr2["id_noticia"].ToString();
                                EditablesArray[cantEditables, 1] = dr2["id_producto"].ToString();
                                EditablesArray[cantEditables, 2] = dr2["asignada"].ToString();
                                cantEditables++;
                            }
                            dr2.Close();

                            // Each filter sends control to the next channel as soon as it fails.
                            // For Temas, Programas, Pais, Medios and Productos, "" or "T" means no
                            // restriction. For TiposDeMedios only "" means no restriction.
                            for (int c = 0; c < Can.CantidadCanales; c++)
                            {
                                if ((Can.ListaCanales[c].Temas != "" && Can.ListaCanales[c].Temas != "T") && ((" ," + Can.ListaCanales[c].Temas.Trim() + ",").IndexOf(Temas) <= 0)) { continue; }
                                if ((Can.ListaCanales[c].Programas != "" && Can.ListaCanales[c].Programas != "T") && ((" ," + Can.ListaCanales[c].Programas.Trim() + ",").IndexOf(Programas) <= 0)) continue;
                                if ((Can.ListaCanales[c].Pais != "" && Can.ListaCanales[c].Pais != "T") && Can.ListaCanales[c].Pais != Paises) continue;
                                if ((Can.ListaCanales[c].Medios != "" && Can.ListaCanales[c].Medios != "T") && ((" ," + Can.ListaCanales[c].Medios.Trim() + ",").IndexOf(Medios) <= 0)) continue;
                                if ((Can.ListaCanales[c].TiposDeMedios != "") && ((" ," + Can.ListaCanales[c].TiposDeMedios.Trim() + ",").IndexOf(TipoDeMedios) <= 0)) continue;

                                // A restricted channel passes if at least one of the item's global
                                // channel ids appears in its Productos list. With gi = 0 it never
                                // passes.
                                if ((Can.ListaCanales[c].Productos != "") && (Can.ListaCanales[c].Productos != "T"))
                                {
                                    bool encuentra = false;
                                    for (int ix = 0; ix < gi; ix++)
                                    {
                                        if ((" ," + Can.ListaCanales[c].Productos.Trim() + ",").IndexOf(gIDProductos[ix]) > 0) { encuentra = true; break; }
                                    }
                                    
                                    if(encuentra==false) continue;
                                }

                                TextoDebug = "";
                                string Texto = "";
                                // The searchable text joins the item's fields with " | " and
                                // normalizes them with SacarAcentos, so keywords compare the same
                                // way. Channels marked IS_solo_entrevistado search only the
                                // interviewee fields.
                                if (Can.ListaCanales[c].IS_solo_entrevistado == false) Texto = SacarAcentos(" " + dr["titulo"].ToString().Trim() + " | " + dr["texto_anticipo"].ToString().Trim() + " | " + dr["texto_cartelera"].ToString().Trim() + " | " + dr["nombre_entrevistado"].ToString().Trim() + " | " + dr["apellido_entrevistado"].ToString().Trim() + " | " + dr["entrevistado"].ToString().Trim() + " | " + dr["menciones"].ToString().Trim() + " | " + dr["cargo"].ToString().Trim() + " | " + dr["copete"].ToString().Trim() + " | " + dr["precopete"].ToString().Trim() + " | " + dr["lugar"].ToString().Trim() + " | " + dr["imagen"].ToString().Trim() + " | ");
                                if (Can.ListaCanales[c].IS_solo_entrevistado == true) {
                                    Texto = SacarAcentos(" " + dr["nombre_entrevistado"].ToString().Trim() + " | " + dr["apellido_entrevistado"].ToString().Trim() + " | " + dr["entrevistado"].ToString().Trim() + " | ");
                                    this.AddInfo("Noticia = " + (int)dr["id_noticia"] + " -- SOLO ENTREVISTADO PARA EL CANAL = " + Can.ListaCanales[c].id_producto.ToString());
                                }
                                TextoDebug = Texto;
                                TextoDebug = TextoDebug.Replace("'", "''");

                                bool Ignorar = false;
                                string estadoEditable = "";
                                // If several editor rows have the same channel id, the last one
                                // wins. "" means the item has no editor row for this channel.
                                for (int x = 0; x < EditablesArray.GetLength(0); x++)
                                {
                                    if (EditablesArray[x, 1] == Can.ListaCanales[c].id_producto.ToString())
                                    {
                                        estadoEditable = EditablesArray[x, 2];
                                    }
                                }

                                // Negative words are tested only when there is no editor row. A
                                // row with any state skips the test.
                                if (Can.ListaCanales[c].PalabrasNegativas != null && estadoEditable=="")
                                {
                                    string[] ArrayNegativas;
                                    // Each entry after the ";" split is compiled as a regular
                                    // expression in ContienePalabra, so regex metacharacters
                                    // keep their meaning. Empty entries are skipped, as an
                                    // empty pattern would match any text.
                                    ArrayNegativas = Can.ListaCanales[c].PalabrasNegativas.Split(";".ToCharArray());
                                    for (int ii = 0; ii < ArrayNegativas.Length; ii++)
                                    {
                                        if (ArrayNegativas[ii].Trim() != "" && ContienePalabra(Texto, ArrayNegativas[ii], Can.ListaCanales[c].id_producto.ToString(), (int)dr["id_noticia"], Can.ListaCanales[c].IS_ignore_case))
                                        {
                                            this.AddInfo("Noticia = " + (int)dr["id_noticia"] + " -- Contiene palabras negativas para el canal = " + Can.ListaCanales[c].id_producto.ToString());
                                            Ignorar = true;
                                            break;
                                        }
                                    }
                                }

                                // State "E" marks an editor-authorized item, so Ignorar is cleared
                                // explicitly.
                                if (estadoEditable == "E")
                                {
                                    Ignorar = false;
                                    this.AddInfo("Noticia = " + (int)dr["id_noticia"] + " -- Contiene palabras negativas para el canal = " + Can.ListaCanales[c].id_producto.ToString() + " pero fue forzada por el editor.");
                                }

                                if (!Ignorar)
                                {
                                    // Keyword rules apply only when there is no editor row. Items
                                    // in states S, E or D go straight to the branches below.
                                    if (estadoEditable == "")
                                    {
                                        // Palabra is a grid: each row is an AND group and the
                                        // channel matches if any row matches. For example, with
                                        // row 0 = ("gol", "river") and row 1 = ("boca"), a text
                                        // with both "gol" and "river" matches row 0. A text with
                                        // "boca" matches row 1. A text with only "gol" fails both
                                        // rows, and the channel is skipped.
                                        if (Can.ListaCanales[c].Palabras != "")
                                        {
                                            bool Contiene = false;
                                            bool CumpleorEs;

                                            for (int or = 0; or < Can.ListaCanales[c].Ores; or++)
                                            {
                                                // A row counts only if its first entry is non-empty
                                                // and Andes gives it at least one term. Empty
                                                // entries inside a row are ignored, not treated as
                                                // failures.
                                                if (Can.ListaCanales[c].Palabra[or, 0] != "" && Can.ListaCanales[c].Andes[or] > 0)
                                                {
                                                    CumpleorEs = true;
                                                    for (int an = 0; an < Can.ListaCanales[c].Andes[or]; an++)
                                                    {
                                                        if (Can.ListaCanales[c].Palabra[or, an] != "")
                                                        {
                                                            // Every entry is a regular expression matched
                                                            // anywhere in the text. For example, "boca" also
                                                            // matches inside a longer word unless the pattern
                                                            // anchors it.
                                                            if (!ContienePalabra(Texto, Can.ListaCanales[c].Palabra[or, an], Can.ListaCanales[c].id_producto.ToString(), (int)dr["id_noticia"], Can.ListaCanales[c].IS_ignore_case))
                                                            {
                                                                CumpleorEs = false;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    if (CumpleorEs)
                                                    {
                                                        Contiene = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            if (!Contiene) continue;
                                        }
                                    }
                                    
                                    this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " --- START insert canal " + Can.ListaCanales[c].id_producto);

                                    // The order of the branches below decides the result. A
                                    // channel with isEditable <= 0 is inserted directly even when
                                    // an editor row exists, and an editable channel whose editor
                                    // state is not "", "E", "S" or "D" records nothing.
                                    isEditable = Can.ListaCanales[c].isEditable; 
                                    
                                    // An editable channel with no editor row is queued in
                                    // noticias_editables with asignada 'S' and the item's date. It
                                    // is not written to noticias_productos yet. Deleting first
                                    // stops a rerun from creating a duplicate row.
                                    if(isEditable > 0 && estadoEditable=="")
                                    {
                                        DateTime FecNot = Convert.ToDateTime(dr["fecha_hora"]);
                                        this.AddInfo("CANAL EDITABLE " + Can.ListaCanales[c].id_producto + " --- START insert NOTICIA A EDITAR = " + (int)dr["id_noticia"] + " into noticias_editables");
                                        string Query1 = "delete noticias_editables where id_noticia = " + (int)dr["id_noticia"] + " and id_producto = " + Can.ListaCanales[c].id_producto
                                        + " ; insert into noticias_editables (id_noticia,id_producto,asignada,fecha_hora) "
                                        + " values (" + (int)dr["id_noticia"] + "," + Can.ListaCanales[c].id_producto + ",'S','" + FecNot.ToString(@"yyyy-MM-dd HH:mm:ss") + "')";

                                        try
                                        {
                                            dbAux.Execute(Query1);
                                            this.AddInfo("CANAL EDITABLE " + Can.ListaCanales[c].id_producto + " --- END   insert NOTICIA A EDITAR = " + (int)dr["id_noticia"] + " into noticias_editables");
                                            Agregadas_Editar++;
                                        }
                                        catch (Exception e)
                                        {
                                            this.AddInfo("Error de inserción para " + Query1 + " MENSAJE = " + e.Message);
                                        }
                                    }
                                    else if (isEditable > 0 && estadoEditable=="E")
                                    {
                                        // The editor has authorized the item for this channel, so
                                        // the assignment row is written with diferir 'E',
                                        // tipo_canal 'I' and this server's id.
                                        this.AddInfo("CANAL " + Can.ListaCanales[c].id_producto + " --- START insert NOTICIA EDITABLE AUTORIZADA = " + (int)dr["id_noticia"] + " into noticias_productos");
                                        Query = "insert into noticias_productos (id_producto,id_noticia,diferir,tipo_canal,id_taken) "
                                        + " values (" + Can.ListaCanales[c].id_producto + ", " + (int)dr["id_noticia"] + ",'E','I'," + IdServer.ToString() + ")";
                                        
                                        try
                                        {
                                            dbAux.Execute(Query);
                                            this.AddInfo("CANAL " + Can.ListaCanales[c].id_producto + " --- END   insert NOTICIA EDITABLE AUTORIZADA = " + (int)dr["id_noticia"] + " into noticias_productos");
                                            Agregadas_Editadas_Autorizadas++;
                                        }
                                        catch (Exception e)
                                        {
                                            this.AddInfo("Error de inserción para " + Query + " MENSAJE = " + e.Message);
                                        }
                                    }
                                    else if (isEditable <= 0) // noticia sin editar
                                    {
                                        // A non-editable channel is assigned straight away with
                                        // the same column values used for authorized items.
                                        this.AddInfo("CANAL " + Can.ListaCanales[c].id_producto + " --- START insert NOTICIA SIN EDITAR = " + (int)dr["id_noticia"] + " into noticias_productos");
                                        Query = "insert into noticias_productos (id_producto,id_noticia,diferir,tipo_canal,id_taken) "
                                        + " values (" + Can.ListaCanales[c].id_producto + ", " + (int)dr["id_noticia"] + ",'E','I'," + IdServer.ToString() + ")";
                                        
                                        try
                                        {
                                            dbAux.Execute(Query);
                                            this.AddInfo("CANAL " + Can.ListaCanales[c].id_producto + " --- END   insert NOTICIA SIN EDITAR = " + (int)dr["id_noticia"] + " into noticias_productos");
                                            Agregadas_Sin_Editar++;
                                        }
                                        catch (Exception e)
                                        {
                                            this.AddInfo("Error de inserción para " + Query + " MENSAJE = " + e.Message);
                                        }
                                    }
                                    else if (estadoEditable == "S")
                                    {
                                        // The item is still waiting for an editor, so it is only
                                        // counted.
                                        this.AddInfo("CANAL " + Can.ListaCanales[c].id_producto + " --- NOTICIA PENDIENTE DE EDITAR = " + (int)dr["id_noticia"] + " ESTADO = " + estadoEditable);
                                        Pendientes_de_Editar++;
                                    }
                                    else if (estadoEditable == "D")
                                    {
                                        this.AddInfo("CANAL " + Can.ListaCanales[c].id_producto + " --- NOTICIA EDITADA Y DESCARTADA = " + (int)dr["id_noticia"] + " ESTADO = " + estadoEditable);
                                        Editada_Descartada++;
                                    }
                                    this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " --- END   insert canal " + Can.ListaCanales[c].id_producto);
                                    // The matched id is recorded for debugging only when
                                    // VDO3_Insert_debug is on. strMatch_canales then becomes, for
                                    // example, ",15,27".
                                    if (par.VDO3_Insert_debug)
                                    {
                                        strMatch_canales = strMatch_canales +  "," + Can.ListaCanales[c].id_producto.ToString();
                                    }
                                }
                            }
                            // One debug row per item is written, holding the matched ids and the
                            // text of the last channel that passed the filters.
                            if ((strMatch_canales != "") && (par.VDO3_Insert_debug))
                            {
                                Query = "INSERT INTO debug_canales_inteligentes (id_noticia,id_taken,texto_noticia,Match_canales,Analisis_palabras) Values (" + (int)dr["id_noticia"] + "," + IdServer.ToString() + ",'" + TextoDebug + "','" + strMatch_canales + "','" + strAnalisisPalabrasDebug + "')";
                                try
                                {
                                    dbAux.Execute(Query);
                                }
                                catch (Exception e)
                                {
                                    this.AddInfo("Error de inserción para " + Query + " MENSAJE = " + e.Message);
                                }
                            }
                            // The statics are cleared so the next item's debug data starts empty.
                            strMatch_canales = "";
                            strAnalisisPalabrasDebug = "";

                            DateTime dtFinAnalisis = System.DateTime.Now;
                            // TiempoProcesamiento covers only the channel analysis.
                            // TiempoLastChange measures from the item's last_change to the end of
                            // the analysis, and both are written by dbInsertaLog.
                            TiempoProcesamiento = dtFinAnalisis - dtInicioAnalisis;
                            TiempoLastChange = dtFinAnalisis - dtNoticiaLastChange;
                            this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- END   analizando noticia - Tiempo: " + dtFinAnalisis.Subtract(dtInicioAnalisis).ToString());
                            
                            this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- START delete from noticias_procesar");
                            // Only rows taken by this server's id are removed, which marks the
                            // item as done for this instance.
                            dbAux.Execute("delete noticias_procesar where id_noticia =" + (int)dr["id_noticia"] + " and id_taken = " + IdServer.ToString());
                            this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " -- END   delete from noticias_procesar");
                            DateTime dtFinish = System.DateTime.Now;
                            this.AddInfo("NOTICIA " + (int)dr["id_noticia"] + " - END - Tiempo =" + dtFinish.Subtract(dtStart).ToString());
                            // One log row is written per analyzed item, using the counters as they
                            // stand at this point.
                            dbInsertaLog();
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any error in the loop ends the rest of the batch. The flag forces Can to be
                    // rebuilt on the next pass, and the error is mailed.
                    CanalesModificados = true;

                    Errores++;

                    if (Errores > 0)
                    {
                        NotifyException mn = new NotifyException();
                        txtError = System.DateTime.Now.ToString() + " 4 Falla en CalbeMex. Shutdown del servicio en progreso. ";
                        mn.ErrorMail(txtError, "CalbeMex", e);
                    }
                }
                finally
                {
                    dr.Close();
                }

                // This is reached whenever the inner block ends, including after its catch has
                // run, so Errores is back to 0 for the next pass.
                Errores = 0;
            }
            catch (Exception e)
            {
                // Errors from before the loop land here, such as opening conn, running GetNoticias
                // or the products query. The readers are closed one by one, with their own errors
                // ignored, before the mail is sent.
                CanalesModificados = true;

                Errores++;
                this.AddInfo(e.Message + e.StackTrace);
                try
                {
                    if (dr != null) dr.Close();
                }
                catch { }
                try
                {
                    if (drCG != null) drCG.Close();
                }
                catch { }

                try
                {
                    if (Errores > 0)
                    {
                        NotifyException mn = new NotifyException();
                        txtError = System.DateTime.Now.ToString() + " 5 Falla en CalbeMex. Shutdown del servicio en progreso. ";
                        mn.ErrorMail(txtError, "CalbeMex", e);
                    }
                }
                catch (Exception e2)
                {
                    this.AddInfo(" 6 Falla en CalbeMex. Shutdown del servicio en progreso." + e2.Message + e2.StackTrace);
                }
            }
            finally
            {
                // conn is closed on every path. xConn and the SWPKTools objects are not closed
                // here.
                conn.Close();
            }
        }

        /// <summary>
        /// One log row is written per item. The dates and seconds are put in as literals in a
        /// format that does not depend on the local culture, and the counters carry the totals so
        /// far in this batch. An insert error is ignored, but a failure to open the connection is
        /// not caught here.
        /// </summary>
        public void dbInsertaLog()
        {
            // Numbers are concatenated directly. The two TotalSeconds values use the invariant
            // culture, so a fraction such as 1.5 keeps its dot.
            string Q = "INSERT INTO log_canales_inteligentes(id_noticia, id_taken, fecha_inicio, last_change, canales_G_antes, canales_I_antes, Agregadas_Sin_Editar, ";
            Q += "Agregadas_Editar, Agregadas_Editadas_Autorizadas, Editada_Descartada, Pendientes_de_Editar, tiempo_procesamiento, tiempo_desde_carga, ";
            Q += "cant_Globales, cant_Ores, error) ";
            Q += "VALUES (" + idNoticiaProcesada + ",";
            Q += IdServer + ",'";
            Q += FechaInicioProcesamiento.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "','";
            Q += dtNoticiaLastChange.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "',";
            Q += CanalesGAnteriores + ",";
            Q += CanalesIAnteriores + ",";
            Q += Agregadas_Sin_Editar + ",";
            Q += Agregadas_Editar + ",";
            Q += Agregadas_Editadas_Autorizadas + ",";
            Q += Editada_Descartada + ",";
            Q += Pendientes_de_Editar + ",";
            Q += TiempoProcesamiento.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
            Q += TiempoLastChange.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
            Q += qtyGlobales + ",";
            Q += qtyOres + ",";
            // Errores holds the current count, which can include failures from earlier steps that
            // have not been reset yet.
            Q += Errores + ")";
            // Each log row uses its own connection, opened and closed here, apart from the pass's
            // conn.
            Parameters par = new Parameters();
            SqlConnection conn = new SqlConnection(par.DSN);
            conn.Open();
            SqlCommand cmd = new SqlCommand(Q, conn);
            cmd.CommandType = CommandType.Text;
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {

            }
            cmd.Dispose();
            conn.Close();
        }

        /// <summary>
        /// The text is HTML-decoded and re-encoded according to VDO3_Platform. Then accented vowels
        /// are turned to plain lower case and soft hyphens are removed, so text and keywords
        /// compare the same way.
        /// </summary>
        public string SacarAcentos(string s)
        {
            //Create working vars
            string strNewString = null;
            byte[] bytes = null;

            // Every branch HTML-decodes first, so an entity such as &aacute; becomes á before the
            // accent replacements. WIN2 goes through code page 1251 and then ASCII decoding, and
            // ASCII decoding turns every byte above 127 into '?'.
            if (VDO3_Platform == "WIN2")
            {
                bytes = Encoding.GetEncoding(1251).GetBytes(HttpUtility.HtmlDecode(s));
                strNewString = Encoding.ASCII.GetString(bytes);
            }
            else if (VDO3_Platform == "WIN")
            {
                // WIN encodes to code page 1252, converts those bytes to UTF-8 and decodes them as
                // UTF-8.
                bytes = Encoding.GetEncoding(1252).GetBytes(HttpUtility.HtmlDecode(s));
                strNewString = Encoding.UTF8.GetString(Encoding.Convert(Encoding.GetEncoding(1252), Encoding.UTF8, bytes));
            }
            else
            {
                // Any other value, including null, encodes to UTF-8 and decodes with
                // Encoding.Default, so the result depends on the runtime's default encoding.
                bytes = Encoding.GetEncoding("UTF-8").GetBytes(HttpUtility.HtmlDecode(s));
                strNewString = Encoding.Default.GetString(bytes);
            }
            // Only accented vowels are changed, and each becomes lower case. Other letters keep
            // their case and ñ or Ñ stay as they are. For example, "Árbol" gives "arbol" but
            // "ÁRBOL" gives "aRBOL", which is why the IgnoreCase option matters in
            // ContienePalabra.
            strNewString = strNewString.Replace("Á", "a");
            strNewString = strNewString.Replace("É", "e");
            strNewString = strNewString.Replace("Í", "i");
            strNewString = strNewString.Replace("Ó", "o");
            strNewString = strNewString.Replace("Ú", "u");
            strNewString = strNewString.Replace("Ü", "u");
            strNewString = strNewString.Replace("ü", "u");
            strNewString = strNewString.Replace("á", "a");
            strNewString = strNewString.Replace("é", "e");
            strNewString = strNewString.Replace("í", "i");
            strNewString = strNewString.Replace("ó", "o");
            strNewString = strNewString.Replace("ú", "u");
            // A run of soft hyphens (U+00AD) is removed entirely, so a word broken by them matches
            // as one word.
            strNewString = System.Text.RegularExpressions.Regex.Replace(strNewString, @"\u00ad+", "");

            return strNewString;
        }

        /// <summary>
        /// This variant lowercases accented capitals and Ñ while keeping their accents, and turns
        /// common punctuation into spaces.
        /// </summary>
        public string SacarAcentosOLD(string s)
        {
            string Auxiliar = s.Replace("Ñ", "ñ");
            Auxiliar = Auxiliar.Replace("Á", "á");
            Auxiliar = Auxiliar.Replace("É", "é");
            Auxiliar = Auxiliar.Replace("Í", "í");
            Auxiliar = Auxiliar.Replace("Ó", "ó");
            Auxiliar = Auxiliar.Replace("Ú", "ú");
            Auxiliar = Auxiliar.Replace("Ü", "ü");
            Auxiliar = Auxiliar.Replace("chr(34)", " ");
            Auxiliar = Auxiliar.Replace("-", " ");
            Auxiliar = Auxiliar.Replace(":", " ");
            Auxiliar = Auxiliar.Replace("(", " ");
            Auxiliar = Auxiliar.Replace(")", " ");
            Auxiliar = Auxiliar.Replace("[", " ");
            Auxiliar = Auxiliar.Replace("]", " ");
            Auxiliar = Auxiliar.Replace("!", " ");
            Auxiliar = Auxiliar.Replace("¡", " ");
            Auxiliar = Auxiliar.Replace("¿", " ");
            Auxiliar = Auxiliar.Replace("?", " ");
            Auxiliar = Auxiliar.Replace(".", " ");
            Auxiliar = Auxiliar.Replace(",", " ");
            Auxiliar = Auxiliar.Replace(";", " ");

            // Replace with a space instead of ''.
            return Auxiliar;
        }

        /// <summary>
        /// Palabra is treated as a regular expression after SacarAcentos normalizes it. Texto is
        /// expected to be normalized already by the caller. An invalid pattern makes the Regex
        /// constructor throw, and that exception reaches Start's inner catch.
        /// </summary>
        public bool ContienePalabra(string Texto, string Palabra, string idCanal, int dbgIDNoticia, bool IgnoreCase)
        {
            String palabraAux = Palabra;
            palabraAux = SacarAcentos(palabraAux);
            
            Regex Expresion = null;
            // A new Regex is built for every call. IgnoreCase comes from the channel's
            // IS_ignore_case setting.
            if (IgnoreCase)
                Expresion = new Regex(palabraAux, RegexOptions.IgnoreCase);
            else
                Expresion = new Regex(palabraAux);
            
            bool Contiene = Expresion.IsMatch(Texto);

            String Query = "";

            // Only matches are written to the debug table, so Coincidencia is always "1" here.
            // The insert opens and closes the shared xConn around each call.
            if ((VDO3_Private_Insert_debug) && (Contiene))
            {
                String Coincidencia = "";
                if (Contiene)
                {
                    Coincidencia = "1";
                }
                else
                {
                    Coincidencia = "0";
                }
                Query = "INSERT INTO debug_canales_inteligentes (id_noticia,id_taken,texto_noticia,Match_canales,Analisis_palabras,Coincidencia) Values (@id_noticia,@id_taken,@texto_noticia,@Match_canales,@Analisis_palabras,@Coincidencia)";
                
                // The open is outside the try block, so a connection failure is not caught here
                // and propagates to Start.
                xConn.Open();
                SqlCommand cmdR = new SqlCommand(Query, xConn);
                cmdR.CommandType = CommandType.Text;
                cmdR.Parameters.AddWithValue("@id_noticia", dbgIDNoticia);
                cmdR.Parameters.AddWithValue("@id_taken", IdServer);
                cmdR.Parameters.AddWithValue("@texto_noticia", (object)Texto ?? DBNull.Value);
                cmdR.Parameters.AddWithValue("@Match_canales", (object)idCanal ?? DBNull.Value);
                cmdR.Parameters.AddWithValue("@Analisis_palabras", (object)Palabra ?? DBNull.Value);
                cmdR.Parameters.AddWithValue("@Coincidencia", Coincidencia);
                try
                {
                    cmdR.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    this.AddInfo("Error de inserción para " + Query + " MENSAJE = " + e.Message);
                }

                cmdR.Dispose();
                xConn.Close();
            }

            // The result depends only on the regex match. The debug insert never changes it.
            return Contiene;
        }
    }
}
