using System;
using System.ServiceProcess;
using System.Threading;

namespace ServicioCanalesInteligentes
{
    /// <summary>
    /// Hosts one worker: a thread runs it again and again with a pause of
    /// Segundos_Entre_Pasadas between runs, and the service stops after a run that ends with
    /// errors.
    /// </summary>
    public abstract class ServicioCanales : ServiceBase
    {
        private Thread Hilo;
        private ManualResetEvent Parar = new ManualResetEvent(false);

        /// <summary>
        /// Runs the worker once, writes its counters to the log and returns its Errores.
        /// </summary>
        protected abstract int Pasada();

        protected override void OnStart(string[] args)
        {
            Parar.Reset();
            Hilo = new Thread(Correr);
            Hilo.Start();
        }

        protected override void OnStop()
        {
            Parar.Set();
            if (Thread.CurrentThread != Hilo) Hilo.Join();
        }

        private void Correr()
        {
            Parameters par = new Parameters();
            do
            {
                if (Pasada() > 0)
                {
                    Stop();
                    return;
                }
            } while (!Parar.WaitOne(par.Segundos_Entre_Pasadas * 1000));
        }
    }

    public class ObnoviaCanales : ServicioCanales
    {
        public static string LogFilePath = new Parameters().ObnoviaCanales_LogFile;
        private ActualizarCanal Canal = new ActualizarCanal();

        public ObnoviaCanales()
        {
            ServiceName = "ObnoviaCanales";
        }

        protected override int Pasada()
        {
            Canal.Start();
            Canal.AddInfo("PASADA - Procesadas = " + Canal.Procesadas + " Agregadas_Sin_Editar = " + Canal.Agregadas_Sin_Editar + " Agregadas_Editar = " + Canal.Agregadas_Editar + " Agregadas_Editadas_Autorizadas = " + Canal.Agregadas_Editadas_Autorizadas + " Pendientes_de_Editar = " + Canal.Pendientes_de_Editar + " Editada_Descartada = " + Canal.Editada_Descartada + " Errores = " + Canal.Errores);
            return Canal.Errores;
        }
    }

    public class CalbeMex : ServicioCanales
    {
        public static string LogFilePath = new Parameters().CalbeMex_LogFile;
        private ActualizarNoticias Noticias = new ActualizarNoticias();

        public CalbeMex()
        {
            ServiceName = "CalbeMex";
        }

        protected override int Pasada()
        {
            Noticias.Start();
            Noticias.AddInfo("PASADA - Procesadas = " + Noticias.Procesadas + " Agregadas_Sin_Editar = " + Noticias.Agregadas_Sin_Editar + " Agregadas_Editar = " + Noticias.Agregadas_Editar + " Agregadas_Editadas_Autorizadas = " + Noticias.Agregadas_Editadas_Autorizadas + " Pendientes_de_Editar = " + Noticias.Pendientes_de_Editar + " Editada_Descartada = " + Noticias.Editada_Descartada + " Errores = " + Noticias.Errores);
            return Noticias.Errores;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ObnoviaCanales(), new CalbeMex() });
        }
    }
}
