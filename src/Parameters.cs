/*
 * Collects the settings of both services from appSettings into one object of plain fields. Each
 * new instance reads every key again through ConfigurationManager and converts the numeric and
 * boolean keys at once. A key that is absent gives null for text, 0 for numbers and false for
 * flags. A value that is present but cannot be converted throws FormatException, so the whole
 * constructor fails wherever a Parameters is built, including the static log paths of the services
 * and the Canales loader.
 */
using System;
using System.Configuration;

namespace ServicioCanalesInteligentes
{
    /// <summary>
    /// The service settings, read from the appSettings of the configuration file on every new
    /// instance.
    /// </summary>
    public class Parameters
    {
        public string DSN;

        public int SOLTALIO_Instance;
        public int SOLTALIO_MAX_DIAS;
        public int SOLTALIO_DiasNoticiasGraph;
        public int SOLTALIO_Minutes2Sleep;
        public string SOLTALIO_PROCESA_CANALES;

        public int VDO3_Instance;
        public int VDO3_CANALES_GLOBALES;
        public int VDO3_MAX_DIAS;
        public int VDO3_Reload_Time;
        public string VDO3_PROCESA_CANALES;
        public bool VDO3_DetailedDebug;
        public bool VDO3_Insert_debug;
        public bool VDO3_ProcessOnlyMyID;
        public bool VDO3_Procesa_prioridad;

        public string SMTP_Server;
        public string MAIL_From;
        public string MAIL_Soporte;
        public string ObnoviaCanales_LogFile;
        public string CalbeMex_LogFile;
        public int Segundos_Entre_Pasadas;

        public Parameters()
        {
            DSN = Valor("DSN");

            // Convert.ToInt32 turns a missing key (null) into 0 but throws on text that is not a
            // whole number, such as "5 min".
            SOLTALIO_Instance = Convert.ToInt32(Valor("SOLTALIO_Instance"));
            SOLTALIO_MAX_DIAS = Convert.ToInt32(Valor("SOLTALIO_MAX_DIAS"));
            SOLTALIO_DiasNoticiasGraph = Convert.ToInt32(Valor("SOLTALIO_DiasNoticiasGraph"));
            SOLTALIO_Minutes2Sleep = Convert.ToInt32(Valor("SOLTALIO_Minutes2Sleep"));
            SOLTALIO_PROCESA_CANALES = Valor("SOLTALIO_PROCESA_CANALES");

            VDO3_Instance = Convert.ToInt32(Valor("VDO3_Instance"));
            VDO3_CANALES_GLOBALES = Convert.ToInt32(Valor("VDO3_CANALES_GLOBALES"));
            VDO3_MAX_DIAS = Convert.ToInt32(Valor("VDO3_MAX_DIAS"));
            VDO3_Reload_Time = Convert.ToInt32(Valor("VDO3_Reload_Time"));
            VDO3_PROCESA_CANALES = Valor("VDO3_PROCESA_CANALES");
            // Convert.ToBoolean accepts only "True" or "False" in any case; "1" or "yes" throws.
            VDO3_DetailedDebug = Convert.ToBoolean(Valor("VDO3_DetailedDebug"));
            VDO3_Insert_debug = Convert.ToBoolean(Valor("VDO3_Insert_debug"));
            VDO3_ProcessOnlyMyID = Convert.ToBoolean(Valor("VDO3_ProcessOnlyMyID"));
            VDO3_Procesa_prioridad = Convert.ToBoolean(Valor("VDO3_Procesa_prioridad"));

            SMTP_Server = Valor("SMTP_Server");
            MAIL_From = Valor("MAIL_From");
            MAIL_Soporte = Valor("MAIL_Soporte");
            ObnoviaCanales_LogFile = Valor("ObnoviaCanales_LogFile");
            CalbeMex_LogFile = Valor("CalbeMex_LogFile");
            // ServicioCanales.Correr waits this many seconds between runs of a worker; with 0 the
            // next run starts as soon as the last one ends.
            Segundos_Entre_Pasadas = Convert.ToInt32(Valor("Segundos_Entre_Pasadas"));
        }

        /// <summary>
        /// The indexer gives null for a name that is not in appSettings, which is what lets absent
        /// keys fall through to the defaults above.
        /// </summary>
        private static string Valor(string Nombre)
        {
            return ConfigurationManager.AppSettings[Nombre];
        }
    }
}
