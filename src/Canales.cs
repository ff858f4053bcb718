using System;
using System.Data.SqlClient;

namespace ServicioCanalesInteligentes
{
    /// <summary>
    /// The rules of one intelligent channel, as ActualizarNoticias matches them. Palabra[or, an]
    /// holds the words of each OR group; Andes[or] says how many of them there are.
    /// </summary>
    public class Canal
    {
        public int id_producto;
        public string Temas;
        public string Programas;
        public string Medios;
        public string TiposDeMedios;
        public string Productos;
        public string Pais;
        public string Palabras;
        public string PalabrasNegativas;
        public int isEditable;
        public bool IS_solo_entrevistado;
        public bool IS_ignore_case;
        public int Ores;
        public int[] Andes;
        public string[,] Palabra;
    }

    /// <summary>
    /// Loads the rules of the channels for ActualizarNoticias: visible productos of type P or V,
    /// the same that ActualizarCanal rebuilds. An IdProducto of 0 loads every one of them.
    /// </summary>
    public class Canales
    {
        public static int GlobalCantidadCanales = 0;
        public static int GlobalOres = 0;

        public int CantidadCanales = 0;
        public Canal[] ListaCanales;

        public Canales(int IdProducto)
        {
            Parameters par = new Parameters();
            System.Collections.Generic.List<Canal> Lista = new System.Collections.Generic.List<Canal>();
            int Ores = 0;

            using (SqlConnection conn = new SqlConnection(par.DSN))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("select * from productos where tipo_producto in ('P','V') and visible = 1 and (@id_producto = 0 or id_producto = @id_producto)", conn);
                cmd.Parameters.AddWithValue("@id_producto", IdProducto);
                SqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    Canal c = new Canal();
                    c.id_producto = (int)dr["id_producto"];
                    c.Temas = dr["filtro_temas"].ToString();
                    c.Programas = dr["lista_programas"].ToString();
                    c.Medios = dr["lista_medios"].ToString();
                    c.TiposDeMedios = dr["lista_tipos_medio"].ToString();
                    c.Productos = dr["lista_canales"].ToString();
                    c.Pais = dr["country_code"].ToString();
                    c.Palabras = dr["palabras_clave"].ToString();
                    try
                    {
                        c.isEditable = Convert.ToInt16(dr["editable"].ToString());
                    }
                    catch
                    {
                        c.isEditable = 0;
                    }
                    c.IS_solo_entrevistado = dr["solo_entrevistado"].ToString() != "0";
                    c.IS_ignore_case = dr["ignore_case"].ToString() == "1";

                    // Trimmed as ActualizarCanal trims them; null where there is none, which
                    // ActualizarNoticias reads as no negative words.
                    c.PalabrasNegativas = dr["palabras_negativas"].ToString().Trim().Trim(';').Trim();
                    if (c.PalabrasNegativas == "") c.PalabrasNegativas = null;

                    // Read as ActualizarCanal.List2Sentence reads it: ';' separates the OR groups,
                    // ',' the words of a group.
                    string[] Grupos = c.Palabras.Replace("\"", "").Trim().Trim(';').Trim().Split(';');
                    c.Ores = Grupos.Length;
                    c.Andes = new int[c.Ores];
                    string[][] Palabras = new string[c.Ores][];
                    int MaxAndes = 0;
                    for (int or = 0; or < c.Ores; or++)
                    {
                        Palabras[or] = Grupos[or].Trim().Trim(',').Trim().Split(',');
                        c.Andes[or] = Palabras[or].Length;
                        MaxAndes = Math.Max(MaxAndes, c.Andes[or]);
                    }
                    c.Palabra = new string[c.Ores, MaxAndes];
                    for (int or = 0; or < c.Ores; or++)
                    {
                        for (int an = 0; an < MaxAndes; an++)
                        {
                            c.Palabra[or, an] = an < c.Andes[or] ? Palabras[or][an].Trim() : "";
                        }
                    }

                    Ores += c.Ores;
                    Lista.Add(c);
                }
                dr.Close();
            }

            ListaCanales = Lista.ToArray();
            CantidadCanales = ListaCanales.Length;
            GlobalCantidadCanales = CantidadCanales;
            GlobalOres = Ores;
        }
    }
}
