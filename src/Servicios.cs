/*
 * Runs the two workers as Windows services in one process. On start, each service spins up its own
 * thread, which calls the worker's Start, writes that run's counters through AddInfo, and then
 * waits on an event until the next run. That wait lets OnStop end the pause at once. The worker is
 * held as dynamic, so Start, AddInfo and the counters are bound at run time. A worker that lacks
 * any of them fails only when the thread reaches that call.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace ServicioCanalesInteligentes
{
    /// <summary>
    /// Hosts one worker (ActualizarCanal or ActualizarNoticias): a thread runs it again and again
    /// with a pause of Segundos_Entre_Pasadas between runs, writes the counters of each run to the
    /// worker's log, and stops the service after a run that ends with errors.
    /// </summary>
    public abstract class ServicioCanales : ServiceBase
    {
        private dynamic Trabajador;
        private Thread Hilo;
        private ManualResetEvent Parar = new ManualResetEvent(false);

        protected ServicioCanales(string Nombre, object Trabajador)
        {
            ServiceName = Nombre;
            this.Trabajador = Trabajador;
        }

        protected override void OnStart(string[] args)
        {
            // Without the reset, a service started again after a stop would find the event still
            // set and leave after a single run.
            Parar.Reset();
            Hilo = new Thread(Correr);
            Hilo.Start();
        }

        protected override void OnStop()
        {
            Parar.Set();
            // OnStop can run on the worker's own thread, after the Stop call in Correr; a Join
            // there would wait on itself forever.
            if (Thread.CurrentThread != Hilo) Hilo.Join();
        }

        private void Correr()
        {
            Parameters par = new Parameters();
            do
            {
                Trabajador.Start();
                Trabajador.AddInfo("PASADA - Procesadas = " + Trabajador.Procesadas + " Agregadas_Sin_Editar = " + Trabajador.Agregadas_Sin_Editar + " Agregadas_Editar = " + Trabajador.Agregadas_Editar + " Agregadas_Editadas_Autorizadas = " + Trabajador.Agregadas_Editadas_Autorizadas + " Pendientes_de_Editar = " + Trabajador.Pendientes_de_Editar + " Editada_Descartada = " + Trabajador.Editada_Descartada + " Errores = " + Trabajador.Errores);
                if (Trabajador.Errores > 0)
                {
                    Stop();
                    return;
                }
            } while (!Parar.WaitOne(par.Segundos_Entre_Pasadas * 1000));
        }
    }

    public class ObnoviaCanales : ServicioCanales
    {
        /// <summary>
        /// Read once, when the class is first used, from a Parameters built only for this purpose.
        /// </summary>
        public static string LogFilePath = new Parameters().ObnoviaCanales_LogFile;

        public ObnoviaCanales() : base("ObnoviaCanales", new ActualizarCanal())
        {
        }
    }

    public class CalbeMex : ServicioCanales
    {
        public static string LogFilePath = new Parameters().CalbeMex_LogFile;

        public CalbeMex() : base("CalbeMex", new ActualizarNoticias())
        {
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
