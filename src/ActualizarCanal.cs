/*
 * Runs one refresh pass over intelligent channels: it picks a random tenth of the unprocessed,
 * visible products of type P or V and, for each one, rebuilds its automatic news postings from a
 * full-text search. Start drives the pass. For channels in manual mode 1 or 2, it loads the
 * channel's filters and clears the channel's recent automatic postings. It then has List2Sentence
 * split the keyword list into blocks of at most 25 groups in SQL2005ORSyntax, and builds one UNION
 * query per block, with ListaNumerica and ListaConComillas formatting the ID and type lists. Each
 * hit is either queued for editing or published, depending on the channel's editable flag and the
 * hit's prior edit state, and the channel is then marked processed. Counters and AddInfo log lines
 * record the outcome, and any exception stops the whole pass.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Threading;
using System.IO;
using System.Web.Mail;
using SWPKTools;

namespace ServicioCanalesInteligentes {
	/// <summary>
	/// Holds per-run counters and the state that Start and List2Sentence share. Start resets most
	/// counters when it begins, so values read afterwards describe only the latest run.
	/// </summary>
	public class ActualizarCanal
	{
		/// <summary>
		/// Procesadas counts channels finished in the current run. It is raised only after the
		/// channel's row has been marked processed.
		/// </summary>
		public int Procesadas    = 0;
		public int Agregadas     = 0;
		public int Descartadas   = 0;
		/// <summary>
		/// Per-hit outcome counters, each raised in the branch of the hit loop that matches the
		/// item's edit state: discarded after editing, published directly, published after an
		/// authorized edit, queued for editing, and still pending.
		/// </summary>
		public int Editada_Descartada = 0;
		public int Agregadas_Sin_Editar = 0; 
		public int Agregadas_Editadas_Autorizadas = 0; 
		public int Agregadas_Editar = 0; 
		public int Pendientes_de_Editar = 0; 
		/// <summary>
		/// Errores is not reset when a run starts. A run that finishes sets it to 0, and the catch
		/// block raises it by one before notifying.
		/// </summary>
		public int Errores       = 0;
		/// <summary>
		/// Replaced from configuration at the start of Start. Its value is written into the
		/// id_taken column of every posting inserted.
		/// </summary>
		public int IdServer      = 10;
		/// <summary>
		/// Last channel whose filters were loaded; the catch block uses these to name and mark the
		/// channel. They are set only in modes 1 and 2, so they can still refer to an earlier
		/// channel than the one that failed.
		/// </summary>
		public int gIdProducto	 = 0;
		public string gNombreCanal = "";
		/// <summary>
		/// Only the exact value TRUE, after uppercasing, lets channels be processed; any other
		/// setting makes the loop read rows and do nothing.
		/// </summary>
		public string SOLTALIO_PROCESA_CANALES = "false";			
		/// <summary>
		/// Text of the last alert or failure notice built in the catch block.
		/// </summary>
		public string txtError;
		/// <summary>
		/// Keyword blocks filled by List2Sentence and read by Start while it builds the query. Each
		/// entry holds up to 25 OR-joined groups, and one SELECT is generated per entry.
		/// </summary>
		public string[] SQL2005ORSyntax;
		
		public ActualizarCanal()
		{
		}

		/// <summary>
		/// Appends a line stamped with the current local time to the service log.
		/// FileShare.ReadWrite lets other writers keep the same file open while this one appends.
		/// </summary>
		public void AddInfo(String Texto)
		{
			FileStream aFile = new FileStream( ObnoviaCanales.LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			StreamWriter sw = new StreamWriter(aFile);
			sw.WriteLine(DateTime.Now.ToString()  +" " + Texto); sw.Flush(); sw.Close();
		}

		/// <summary>
		/// Same as the instance overload, but writes to the given file, so it can be called without
		/// an instance.
		/// </summary>
		public static void AddInfo(String Texto, string FileName)
		{
			FileStream aFile = new FileStream( FileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			StreamWriter sw = new StreamWriter(aFile);
			sw.WriteLine(DateTime.Now.ToString()  +" " + Texto); sw.Flush(); sw.Close();
		}
		
		public void Start()
		{
			Parameters Parm = new Parameters();
			// Readers are declared outside the try so the catch block can try to close them.
			SqlDataReader myR = null, myR2 = null, myR4 = null;
			DBControl myDb = new DBControl(Parm.DSN);
			IdServer = Parm.SOLTALIO_Instance;
			SOLTALIO_PROCESA_CANALES = Parm.SOLTALIO_PROCESA_CANALES.ToUpper();
			
			try
			{
				Procesadas = 0;
				Agregadas  = 0;
				Descartadas = 0;
				Editada_Descartada = 0;
				Agregadas_Sin_Editar = 0;
				Agregadas_Editadas_Autorizadas = 0;
				Agregadas_Editar = 0;
				Pendientes_de_Editar = 0;
				
				// Picks a random 10 percent of candidate channels. Each processed channel gets
				// procesar set to 'P', so later runs draw only from the channels still left. Rows
				// whose procesar is not null are never picked.
				myR = myDb.Query("select top 10 percent * from productos where procesar is null and tipo_producto in ('P','V') and visible = 1 order by newid()");

				while (myR.Read()) {

					int IdProducto     = 0;
					string Incluyentes = "";
					string Excluyentes = "";
					int CampoEditable  = 0;
					int MaximoDias     = 0;
					int MaximoNoticias = 0;
					string ListaProgramas = "";
					string FiltroTemas = "";
					string ListaCanales = "";
					string ListaMedios = "";
					string ListaTiposMedios = "";
					string SQL = "";
					string Pais = "";		
					int flagProcesaManual = 0;
					string soloEntrevistado = "0";
			
					// The field holds the setting uppercased, so "true" in any case enables processing.
					if (SOLTALIO_PROCESA_CANALES == "TRUE") 
					{
						// Para calcular el tiempo de proceso de cada canal en el log.
						DateTime Ahora = DateTime.Now;
						AddInfo("CANAL " + (int)myR["id_producto"] + " - START Solo Entrevistado = " + myR["solo_entrevistado"].ToString());
						try {
							// A null or non-numeric editable value fails conversion and is treated
							// as not editable.
							CampoEditable  = Convert.ToInt16(myR["editable"].ToString());
						} catch {
							CampoEditable = 0;
						}

						if (myR["palabras_negativas"].ToString() != "")	{
							Excluyentes = (string)myR["palabras_negativas"];
							Excluyentes = Excluyentes.Trim();
							// Trimming spaces, then semicolons, then spaces again removes
							// separators at both ends, so ' a;b; ' becomes 'a;b'.
							Excluyentes = Excluyentes.Trim(";".ToCharArray());
							Excluyentes = Excluyentes.Trim();
							// Exclusions are separated by ';' and each becomes a quoted phrase.
							// For example "a;b" becomes ("a") OR ("b"). Empty entries are dropped,
							// as an empty phrase is not valid full-text syntax.
							Excluyentes = System.Text.RegularExpressions.Regex.Replace(Excluyentes, @";\s*(?=;)", "");
							// After the regex, 'a; ;b' has lost the '; ' that precedes the second
							// ';' and reads 'a;b'. A news item containing any of the phrases is
							// excluded through the NOT CONTAINS clause.
							Excluyentes = "(\"" + Excluyentes.Replace(";", "\") OR (\"") + "\")";
						}

						// Para Obnovia Taken
						IdProducto = (int)myR["id_producto"];

						// procesar_manual selects the mode. 1 limits hits to the channel's own day
						// window, and 2 uses the service-wide window with no cap on the hit count.
						// Anything else, including null, which fails conversion and becomes 0,
						// only sleeps before the channel is marked processed.
						string ProcesarManual = myR["procesar_manual"].ToString();
						try {
							flagProcesaManual = Convert.ToInt32(ProcesarManual);
						} catch {
							flagProcesaManual = 0;
						}
						
						soloEntrevistado = myR["solo_entrevistado"].ToString();
						// Esto significa que inserta todas las noticias (re)capturadas en los ultimos MaximoDias
						if (flagProcesaManual == 1 || flagProcesaManual == 2) {
							
							// Para no mostrar las autónomas sobre noticias editables asignadas && Para no mostrar editables viejas
							SQL = "delete noticias_editables from noticias_editables INNER JOIN noticias ON noticias_editables.id_noticia = noticias.id_noticia where noticias_editables.id_producto = " + IdProducto + " and (noticias.fecha_hora < getdate()-" + Parm.SOLTALIO_MAX_DIAS.ToString() + " or noticias_editables.asignada = 'S')";
							
							// Removes stale queue entries and those still marked 'S', so after
							// this step the channel's captured entries are the recent ones in any
							// other state.
							myDb.Execute(SQL);
							
							// Para no mostrar las autónomas sobre noticias editables asignadas
							myR4 = myDb.Query("select count(*) as cant from noticias_editables INNER JOIN noticias ON noticias_editables.id_noticia = noticias.id_noticia where noticias_editables.id_producto = " + IdProducto + " and noticias.fecha_hora > getdate()-" + Parm.SOLTALIO_MAX_DIAS.ToString());
							
							// Sizes the array below from a count that uses the same join and date
							// filter as the select that fills it.
							int cantidad_editables_capturadas = 0;
							while (myR4.Read()) {
								cantidad_editables_capturadas = (int)myR4["cant"];
							}
							myR4.Close();
							
							myR4 = myDb.Query("select * from noticias_editables INNER JOIN noticias ON noticias_editables.id_noticia = noticias.id_noticia where noticias_editables.id_producto = " + IdProducto + " and noticias.fecha_hora > getdate()-" + Parm.SOLTALIO_MAX_DIAS.ToString());
							
							// Snapshot of id_noticia, id_producto and asignada, taken before any
							// insert in this run, so items queued during this pass are not found
							// by the lookup below.
							string[,] noticias_editables_capturadas = new string[cantidad_editables_capturadas, 3];

							int counter_noticias = 0;
							while (myR4.Read()) {
								noticias_editables_capturadas[counter_noticias,0] = myR4["id_noticia"].ToString();
								noticias_editables_capturadas[counter_noticias,1] = myR4["id_producto"].ToString();
								noticias_editables_capturadas[counter_noticias,2] = myR4["asignada"].ToString();
								counter_noticias++;
							}
							myR4.Close();
							// Fin mostrar las autónomas que no están asignadas
							
							if (myR["palabras_clave"].ToString() != "") {
                                // Incluyentes only decides whether a keyword filter is applied.
                                // The text used in CONTAINS comes from the SQL2005ORSyntax blocks
                                // that List2Sentence fills as a side effect.
                                Incluyentes = List2Sentence((string)myR["palabras_clave"]);
							}
							
							// These casts expect smallint columns. A null or differently typed
							// value throws and aborts the whole run through the catch block.
							MaximoNoticias = (Int16)myR["maximo_noticias"];
							MaximoDias     = (Int16)myR["maximo_dias"];
       
							// 'T' in these lists means no restriction, so such a value is left
							// empty and the filter is omitted.
							if (myR["lista_programas"].ToString() != "" && myR["lista_programas"].ToString() != "T") {
								ListaProgramas = (string)myR["lista_programas"];
							}
							if (myR["filtro_temas"].ToString() != "" && myR["filtro_temas"].ToString() != "T") {
								FiltroTemas	   = (string)myR["filtro_temas"];
							}
							if (myR["lista_canales"].ToString() != "" && myR["lista_canales"].ToString() != "T") {
								ListaCanales   = (string)myR["lista_canales"];
							}
							if (myR["lista_medios"].ToString() != "" && myR["lista_medios"].ToString() != "T") {
								ListaMedios    = (string)myR["lista_medios"];
							}
							// Media types have no 'T' shortcut, so any non-empty value becomes a
							// filter.
							if (myR["lista_tipos_medio"].ToString() != "" ) {
								ListaTiposMedios    = (string)myR["lista_tipos_medio"];
							}
							if (myR["country_code"].ToString() != "" && myR["country_code"].ToString() != "T") {
								Pais = (string)myR["country_code"];
							}

							gIdProducto	 = IdProducto;
							gNombreCanal = myR["nombre_producto"].ToString();

							// Delete Hit intelligent postings
							myR2 = myDb.Query("select id_noticia from noticias_productos where tipo_canal = 'I' and fecha_hora > getdate() - 90 and id_producto =" + IdProducto);
							string id_noticia = "";
							AddInfo("CANAL " + (int)myR["id_producto"] + " -- START delete noticias_productos");
							int nCanti = 0;
							// Each automatic posting of the channel from the last 90 days is
							// deleted one at a time before the new matches are inserted. The
							// rebuilt set therefore replaces the old one instead of adding to it.
							while (myR2.Read()) {
								id_noticia = myR2["id_noticia"].ToString();
								nCanti++;
								myDb.Execute("delete noticias_productos where tipo_canal = 'I' and id_producto =" + IdProducto + " and id_noticia = " + id_noticia);
							}
							myR2.Close();
							AddInfo("CANAL " + (int)myR["id_producto"] + " -- END   delete noticias_productos Cantidad = " + nCanti.ToString() );

							// SQL 2005
							/////////////////////////////////////////////////////////////////////
							string SQLx = "";
							// With no usable keyword groups, a single empty block still yields one
							// SELECT with no CONTAINS clause. This also replaces any blocks
							// List2Sentence left when every keyword entry was skipped.
							if (Incluyentes == "")
							{
								SQL2005ORSyntax = new string[1];
								SQL2005ORSyntax[0] = "";
							}

							/////////////////////////////////////////////////////////////////////
							bool hayUnion = false;
							// Each block adds a SELECT plus a UNION with the channel's authorized
							// edited items. With three blocks the text reads S0 union (E) union (
							// S1 union (E) ) union ( S2 union (E) ), and UNION removes duplicate
							// rows across blocks.
							for (int arreglo = 0 ; arreglo < SQL2005ORSyntax.Length ; arreglo++)
							{
								SQLx = SQLx + " SELECT distinct noticias.id_noticia, noticias.fecha_hora, noticias.tipo_noticia FROM noticias ";	
								// The join to noticias_productos is added only when a channel list
								// is set, matching the np.id_producto filter further down.
								if (ListaCanales != "T" && ListaCanales != "") 
								{
									SQLx = SQLx + "inner join noticias_productos np on noticias.id_noticia = np.id_noticia ";
								}
								SQLx = SQLx + "inner join programas on noticias.id_programa = programas.id_programa ";
								SQLx = SQLx + "inner join medios on programas.id_medio = medios.id_medio ";
								SQLx = SQLx + "WHERE visible_web = 1 ";
								SQLx = SQLx + "and (noticias.estado in ('P','M','E')) ";

								if (ListaProgramas != "T" && ListaProgramas != "") 
								{
									// ListaNumerica reparses each ID, so a non-numeric entry
									// throws instead of reaching the SQL text.
									SQLx = SQLx + " and noticias.id_programa in (" + ListaNumerica(ListaProgramas) + ") ";
								}
								if (FiltroTemas != "T" && FiltroTemas != "") 
								{
									SQLx = SQLx + " and noticias.id_tema IN (" + ListaNumerica(FiltroTemas) + ") ";
								}
								if (ListaMedios != "T" && ListaMedios != "") 
								{
									SQLx = SQLx + " and medios.id_medio in (" + ListaNumerica(ListaMedios) + ") ";
								}
								if (ListaTiposMedios != "") 
								{
									SQLx = SQLx + " and medios.tipo_medio in (" + ListaConComillas(ListaTiposMedios) + ") ";
								}
								if (Pais != "T" && Pais != "") 
								{
									SQLx = SQLx + " and medios.country_code = '" + Pais.Replace("'", "''") + "' ";
								}
								if (ListaCanales != "T" && ListaCanales != "") 
								{
									SQLx = SQLx + " and np.id_producto in (" + ListaNumerica(ListaCanales) + ") ";
								}
							
								if (Incluyentes != "")
								{
									
									// Si el campo SoloEntrevistado = 0
									if (soloEntrevistado == "0") {
										// When solo_entrevistado is not '0', only the entrevistado
										// column is searched instead of every full-text column.
										// Single quotes are doubled for the SQL literal.
										SQLx = SQLx + " and CONTAINS (noticias.*, '" + SQL2005ORSyntax[arreglo].Replace("'", "''") + "') ";
									} else {
										SQLx = SQLx + " and CONTAINS (noticias.entrevistado, '" + SQL2005ORSyntax[arreglo].Replace("'", "''") + "') ";
									}
								}
								if (Excluyentes != "")
								{
									SQLx = SQLx + " and NOT CONTAINS (noticias.*, '" + Excluyentes.Replace("'", "''") + "') ";
								}
								// Ultimos N dias
								if (flagProcesaManual == 1)
								{
									// Mode 1 limits hits to the channel's own maximo_dias. Mode 2
									// uses the service-wide SOLTALIO_DiasNoticiasGraph instead.
									SQLx = SQLx + " and noticias.fecha_hora >= dbo.format_date(getdate()-" + MaximoDias + ",'YYYY-MM-DD 24HH:MI:SS') ";
								}
								// Para Ultimos N dias de filtro GRAPH al Dia
								if (flagProcesaManual == 2)
								{
									SQLx = SQLx + " and noticias.fecha_hora >= dbo.format_date(getdate()-" + Parm.SOLTALIO_DiasNoticiasGraph + ",'YYYY-MM-DD 24HH:MI:SS') ";
								}

								SQLx = SQLx + "union ";
								// The edited-items half formats fecha_hora as text and labels its
								// rows 'N'. It applies the same day window, but to the queue's own
								// fecha_hora.
								SQLx = SQLx + "(select ned.id_noticia,dbo.format_date(noti.fecha_hora,'YYYY-MM-DD 24HH:MI:SS') as fecha_hora,'N' as tipo_noticia ";
								SQLx = SQLx + "from noticias_editables ned ";
								SQLx = SQLx + "inner join noticias noti on ned.id_noticia = noti.id_noticia ";
								SQLx = SQLx + "where ned.asignada = 'E' ";
								if (flagProcesaManual == 1)
								{
									SQLx = SQLx + "and ned.fecha_hora >= dbo.format_date(getdate()-" + MaximoDias + ",'YYYY-MM-DD 24HH:MI:SS') ";
								}
								if (flagProcesaManual == 2)
								{
									SQLx = SQLx + "and ned.fecha_hora >= dbo.format_date(getdate()-" + Parm.SOLTALIO_DiasNoticiasGraph + ",'YYYY-MM-DD 24HH:MI:SS') ";
								}
								SQLx = SQLx + "and ned.id_producto = " + IdProducto.ToString() + ") ";
								
								if (arreglo < SQL2005ORSyntax.Length -1)
								{
									if (!hayUnion)
									{
										SQLx = SQLx + " union ( ";
										hayUnion = true;
									}
									else
									{
										SQLx = SQLx + " ) union ( ";
									}
								}
								else
								{
									// Only a multi-block query opened a parenthesis, so only then
									// is one closed here.
									if (hayUnion)
									{
										SQLx = SQLx + " ) ";
									}
								}
							}
							// Agregamos forma de ordenar X noticias mas recientes cada vez
							SQLx = SQLx + " order by noticias.id_noticia desc ";
							// Fin de SQL 2005
							/////////////////////////////////////////////////////////////////////

							AddInfo("START BUSQUEDA FULLTEXT " + SQLx);
							myR2 = myDb.Query(SQLx); //SQL2005
							AddInfo("END BUSQUEDA FULLTEXT ");
							AddInfo("CANAL " + (int)myR["id_producto"] + " -- START select noticias para todo el canal");
							
							string estadoEditable = "";
							// counter starts at 1 and grows once per row examined, whatever branch
							// runs. With maximo_noticias 3, rows 1 to 3 are handled and the fourth
							// row breaks the loop. In mode 2 there is no limit.
							int counter = 1;
							
							// Recorre todas las noticias del canal
							while (myR2.Read()) 
							{
								if (counter <= MaximoNoticias || flagProcesaManual == 2)
								{
									//////////////////////////////////////////////////////////////////////////
									// Verifica si la noticia ya fue capturada antes para editar (S Si fue capturada pendiente de editar, E Editada Autorizada, D Editada No autorizada)
									////////////////////////
									estadoEditable = "";
									DateTime Fecha_Noticia;
									// Linear scan of the snapshot. If an ID appears more than
									// once, the state of the last entry wins.
									for (int x = 0; x < noticias_editables_capturadas.GetLength(0); x++) {
										if (noticias_editables_capturadas[x,0] == myR2["id_noticia"].ToString()) {
											estadoEditable = noticias_editables_capturadas[x,2];
										}
									}
									// Si es un Canal Editable -- Noticia no esta editada -- No esta asignada como editada
									if (CampoEditable > 0 && estadoEditable == "")  {
										Fecha_Noticia	 =  Convert.ToDateTime(myR2["fecha_hora"]);
										AddInfo("CANAL EDITABLE " + (int)myR["id_producto"] + " --- START insert NOTICIA A EDITAR = " + (int)myR2["id_noticia"] + " into noticias_editables");
										SQL = "insert into noticias_editables (id_noticia,id_producto,asignada,fecha_hora) "
											+ " values (" + (int)myR2["id_noticia"] + "," + IdProducto + ",'S','" + Fecha_Noticia.ToString("yyyy-MM-dd HH:mm:ss") + "')";
										// A failed insert is logged and skipped, so the rest of
										// the channel's hits are still processed. The counter is
										// raised only on success.
										try {
                                            myDb.Execute(SQL);
                                            AddInfo("CANAL EDITABLE " + (int)myR["id_producto"] + " --- END   insert NOTICIA A EDITAR = " + (int)myR2["id_noticia"] + " into noticias_editables");
                                            Agregadas_Editar ++;
                                        }
                                        catch ( Exception ex ) 
                                        {
                                            AddInfo("Error de inserción para " + SQL + " MENSAJE = " + ex.Message );
                                        }
									} else if (CampoEditable > 0 && estadoEditable == "E") {
										// Si es editable 
										// Noticia esta editada
										// Noticia asignada como editada EDITADA
										// INSERTO NOTICIA COMO EDITADA
										
										AddInfo("CANAL " + (int)myR["id_producto"] + " --- START insert NOTICIA EDITABLE AUTORIZADA = " + (int)myR2["id_noticia"] + " into noticias_productos");
										// Authorized edited items are published with the same
										// column values as unedited ones.
										SQL = "insert into noticias_productos (id_producto,id_noticia,diferir,tipo_canal,id_taken) "
											+ " values (" + IdProducto + ", " + (int)myR2["id_noticia"] + ",'E','I'," + IdServer.ToString() + ")";
										try {
                                            myDb.Execute(SQL);
                                            AddInfo("CANAL " + (int)myR["id_producto"] + " --- END   insert NOTICIA EDITABLE AUTORIZADA = " + (int)myR2["id_noticia"] + " into noticias_productos");
                                            Agregadas_Editadas_Autorizadas ++;
                                        }
                                        catch ( Exception ex ) 
                                        {
                                            AddInfo("Error de inserción para " + SQL + " MENSAJE = " + ex.Message );
                                        }

									} else if (CampoEditable <= 0) {
										// Inserto las noticias sin editar si este row no es editable
										AddInfo("CANAL " + (int)myR["id_producto"] + " --- START insert NOTICIA SIN EDITAR = " + (int)myR2["id_noticia"] + " into noticias_productos");
										// Non-editable channels publish every hit, whatever its
										// edit state.
										SQL = "insert into noticias_productos (id_producto,id_noticia,diferir,tipo_canal,id_taken) "
											+ " values (" + IdProducto + ", " + (int)myR2["id_noticia"] + ",'E','I'," + IdServer.ToString() + ")";
										try {
                                            myDb.Execute(SQL);
                                            AddInfo("CANAL " + (int)myR["id_producto"] + " --- END   insert NOTICIA SIN EDITAR = " + (int)myR2["id_noticia"] + " into noticias_productos");
                                            Agregadas_Sin_Editar ++;
                                        }
                                        catch ( Exception ex ) 
                                        {
                                            AddInfo("Error de inserción para " + SQL + " MENSAJE = " + ex.Message );
                                        }
									} else if (estadoEditable == "S") {
										// On editable channels, hits in state S or D are counted
										// but not inserted. Other states get no action beyond the
										// loop counter.
										AddInfo("CANAL " + (int)myR["id_producto"] + " --- NOTICIA PENDIENTE DE EDITAR = " + (int)myR2["id_noticia"] + " ESTADO = " + estadoEditable);
										Pendientes_de_Editar ++;
									} else if (estadoEditable == "D") {
										AddInfo("CANAL " + (int)myR["id_producto"] + " --- NOTICIA EDITADA Y DESCARTADA = " + (int)myR2["id_noticia"] + " ESTADO = " + estadoEditable);
										Editada_Descartada ++;
									}
									
									//////////////////////////////////////////////////////////////////////////
									counter++;
								} else {
									// counter here is one past the number of rows handled.
									AddInfo("CANAL " + (int)myR["id_producto"] + " -- se supera la máxima cantidad de noticias permitidas maxnoticias = " + MaximoNoticias.ToString() + " insertadas = " + counter.ToString());
									break;
								}
							}
							myR2.Close();
							noticias_editables_capturadas = null;
						} else {
							// Si flagProcesaManual no es 1 ni 2 dejo pasar el tiempo para que el SQL no se sature por más canales
							AddInfo("CANAL " + (int)myR["id_producto"] + " -- START SLEEPING");
							// Minutes are turned into milliseconds, so a setting of 2 blocks this
							// thread for 120000 ms. The channel is still marked processed
							// afterwards.
							System.Threading.Thread.Sleep(Parm.SOLTALIO_Minutes2Sleep * 60000);
							AddInfo("CANAL " + (int)myR["id_producto"] + " -- END SLEEPING");
						}
						AddInfo("CANAL " + (int)myR["id_producto"] + " -- END   select noticias para todo el canal");
						AddInfo("CANAL " + (int)myR["id_producto"] + " -- START update canal");
						// Setting procesar to 'P' removes the channel from later selections, and
						// procesar_manual is reset to 0.
						myDb.Execute("update productos set procesar = 'P',procesar_manual = 0 where id_producto = " + IdProducto);
						AddInfo("CANAL " + (int)myR["id_producto"] + " -- END   update canal");
						DateTime Luego = DateTime.Now;
						AddInfo("CANAL " + (int)myR["id_producto"] + " - END - Tiempo: " + Luego.Subtract(Ahora).ToString());
						Procesadas ++;
							
					}
				} // Cierre while q lee canales
				myR.Close();
				// Reached only when every selected channel finished without an exception.
				Errores = 0;
			}
			catch (Exception ex) 
			{
				// Any exception ends the pass, and channels not yet reached stay unprocessed for a
				// later run.
				Errores ++;
				string error = ex.Message;

				// Problemas conocidos Obnovia Canales
				if (error.IndexOf("Too many full-text columns or the full-text query is too complex to be executed") >= 0) 
				{
					// The last channel whose filters were loaded is marked processed with its mode
					// kept, and the alert text is mailed to four recipients.
					AddInfo("CANAL " + gNombreCanal + " (" + gIdProducto.ToString() + ") -- NO SE PROCESA CANAL POR PROBLEMAS FULLTEXT SQL2005");
					myDb.Execute("update productos set procesar = 'P' where id_producto = " + gIdProducto);
					txtError = System.DateTime.Now.ToString() + " El canal " + gNombreCanal + " (" + gIdProducto.ToString() + ") no pudo reprocesar las noticias históricas por que SQL 2005 no acepta la complejidad de la consulta. Por favor reducir la cantidad de palabras claves o dividirlo en dos o más canales.";
					// enviar mail a soporte y por si acaso avisar al cliente tambien
					SmtpMail.SmtpServer = Parm.SMTP_Server;
					SmtpMail.Send("canales@servicio.example","soporte@servicio.example","Obnovia - Servicio Canales Inteligentes",txtError);
					SmtpMail.Send("canales@servicio.example","soporte@pager.example","Obnovia - Servicio Canales Inteligentes",txtError);
					SmtpMail.Send("canales@servicio.example","redaccion@cliente.example","Obnovia - Servicio Canales Inteligentes",txtError);
					SmtpMail.Send("canales@servicio.example","auditorias@cliente.example","Obnovia - Servicio Canales Inteligentes",txtError);
					AddInfo("CANAL " + gIdProducto.ToString() + " -- SE ENVIARON LAS ALERTAS");
				}

				AddInfo(ex.Message + ex.StackTrace);
				// Any reader may be null or already closed at this point, so errors from
				// closing are ignored.
				try { myR.Close(); } catch { };
				try { myR2.Close(); } catch { };
				try { myR4.Close(); } catch { };

				// Errores was raised just above, so a notification is sent on every failure.
				if (Errores > 0) {
					NotifyException cNotify = new NotifyException();
					txtError = System.DateTime.Now.ToString() + " 1 Falla en Obnovia Canales. Shutdown del servicio en progreso.";
					cNotify.ErrorMail(txtError, "ObnoviaCanales", ex);
				} 
			}
		}

		//Internamente la plpabras son separadas por comas por TODAS Y CADA UNA
		private string List2Sentence(string Lista){
			// Turns keyword text into full-text groups. Entries are separated by ';', the words
			// inside an entry by ',', and the words of one entry are joined with NEAR. For
			// example, 'rio,mar;cielo' puts ("rio" NEAR "mar") OR ("cielo") into block 0. Entries
			// whose raw length is 1 or less are skipped.
			string oListado    = "";
			int    ListaCont   = 0;

			// Convertir todo en palabras SIMPLES
			Lista = Lista.Replace("\"", "");
			Lista = Lista.Trim();
			Lista = Lista.Trim(";".ToCharArray());
			Lista = Lista.Trim();

			string[] list_expl = Lista.Split(";".ToCharArray());
			
			// Agregado para arreglar problemas de error 203 en SQL 2005
			double max_instrucciones = Convert.ToDouble(list_expl.Length);
			// Limito la cantidad de instrucciones dividiendo por 25 cada palabra y hago un Ceiling para saber si hay q dejar un campo mas
			double sql_necesarios = max_instrucciones / 25;
			// Each block holds 25 entries: 25 entries need 1 block, 26 need 2 and 51 need 3.
			// Skipped entries still count toward these numbers, so a block may hold fewer groups.
			sql_necesarios = Math.Ceiling(sql_necesarios);
			
			// Creo un arreglo con la cant. minima de campos necesarios para almacenar el SQL para soportar el ERROR 203 en SQL 2005
			SQL2005ORSyntax = new string[(int) sql_necesarios];
			
			// Para SQL 2005
			for (int z = 0; z < SQL2005ORSyntax.Length; z++) {
				SQL2005ORSyntax[z] = "";
			}

			// Concatenación de sentencias
			string separador = "";
			for (int d = 0; d < list_expl.Length; d++){
				
				ListaCont = ListaCont + 1;

				string SQLOR = "(";
				int    OrCont   = 0;
								
				// Length is checked before trimming, so a one-letter word with a leading space
				// still passes.
				if (list_expl[d].Length > 1) {
					string grupo = list_expl[d].Trim();
					grupo = grupo.Trim(",".ToCharArray());
					grupo = grupo.Trim();
					string[] oList = grupo.Split(",".ToCharArray());
					for (int l = 0; l < oList.Length; l++){
						OrCont = OrCont + 1;
						// Only the last word closes the parenthesis; for example, 'a,b,c' gives
						// ("a" NEAR "b" NEAR "c").
						if (OrCont < oList.Length ){
							SQLOR = SQLOR + "\"" + oList[l] + "\" NEAR ";
						}else {
							SQLOR = SQLOR + "\"" + oList[l] + "\")";
						}
					}
					oListado = oListado + SQLOR;

					// When non-empty, oListado ends with ' OR '; Start only compares it with the
					// empty string.
					if (ListaCont <= list_expl.Length) {
						oListado = oListado + " OR ";

						// Agregado para arreglar problemas de error 203 en SQL 2005
						// Group 25 goes to index Ceiling(25/25)-1 = 0, and group 26 goes to index 1.
						double numero_arreglo_exacto = Math.Ceiling(Convert.ToDouble(ListaCont) / 25) - 1;
						// Tomo el valor del arreglo sin el decimal
						int numero_arreglo = Convert.ToInt32(numero_arreglo_exacto);
						// The first group written to a block gets no leading OR, even when the entries
						// before it in the block were skipped.
						if (SQL2005ORSyntax[numero_arreglo] == "") {
							separador = "";
						} else {
							separador = " OR ";
						}
						// Block 0 receives groups 1 to 25 and block 1 receives groups 26 to 50.
						// The stored block is trimmed before the next group is appended.
						SQL2005ORSyntax[numero_arreglo] =  SQL2005ORSyntax[numero_arreglo].Trim() + separador + SQLOR;
					}
				}
			}

			return oListado;
		}

		/// <summary>
		/// Rebuilds a comma list of integers in invariant form and drops blank parts, so ' 4, ,17'
		/// becomes '4,17'. A part that is not an integer within Int64 throws FormatException or
		/// OverflowException, which aborts the run in Start.
		/// </summary>
		private string ListaNumerica(string Lista) 
		{
			string[] Partes = Lista.Split(",".ToCharArray());
			string Resultado = "";
			for (int i = 0; i < Partes.Length; i++) 
			{
				string Parte = Partes[i].Trim();
				if (Parte == "") continue;
				long Valor = Int64.Parse(Parte, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
				if (Resultado != "") Resultado = Resultado + ",";
				Resultado = Resultado + Valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
			return Resultado;
		}

		/// <summary>
		/// Wraps each comma-separated part in single quotes and doubles any quote inside, so A,O'B
		/// becomes 'A','O''B'. Parts are not trimmed, so 'A, B' yields ' B' with its leading space.
		/// </summary>
		private string ListaConComillas(string SinComillas) 
		{
			string[] Partes = SinComillas.Split(",".ToCharArray());
			string ConComillas = "";
			for (int i = 0; i < Partes.Length; i++) 
			{
				ConComillas = ConComillas + "'" + Partes[i].Replace("'", "''") + "'";
				if (i != Partes.Length -1) 
				{
					ConComillas = ConComillas + ",";
				}
			}
			return ConComillas;
		}

		// Para quitar acentos y mejorar las busquedas
		private string SacarAcentos(string s) {
			// Replaces every character outside the listed accented letters, ASCII letters, digits,
			// space and '&' with a space. Accented letters in the list are kept as they are.
			string t = System.Text.RegularExpressions.Regex.Replace(s,
				"[^" +
				"\x00C1" +
				"\x00C0" +
                "\x00C4" +
				"\x00C9" +
				"\x00C8" +
				"\x00CB" +
				"\x00CD" +
				"\x00CC" +
				"\x00CF" +
				"\x00D3" +
				"\x00D2" +
                "\x00D6" +
				"\x00DA" +
				"\x00D9" +
				"\x00DC" +
				"\x00C7" +
				"\x00E1" +
				"\x00E0" +
                "\x00E4" +
				"\x00E9" +
				"\x00E8" +
				"\x00EB" +
				"\x00ED" +
				"\x00EC" +
				"\x00EF" +
				"\x00F3" +
				"\x00F2" +
				"\x00F4" +
				"\x00F6" +
				"\x00FA" +
				"\x00F9" +
				"\x00FC" +
				"\x00E7" +
				"&" +
				"A-Za-z0-9 ]"," ");
			return t;
		}

		// DEPRICADO 
		private string SacarAcentosOLD(string s) {
			string t;

			t = s.Replace("ï¿½", "ï¿½");
			t = t.Replace("ï¿½", "ï¿½");
			t = t.Replace("ï¿½", "ï¿½");
			t = t.Replace("ï¿½", "ï¿½");
			t = t.Replace("ï¿½", "ï¿½");
			t = t.Replace("ï¿½", "ï¿½");
			t = t.Replace("ï¿½", "ï¿½");

			return t;
		}

	}
}
