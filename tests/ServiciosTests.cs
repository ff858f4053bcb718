/*
 * Runs each service as a real process under mono-service in a throwaway directory. The directory
 * holds a copy of the program and a config that points at a port with no database, sets a
 * one-second connect timeout and writes the log there. The test waits up to twenty seconds for a
 * run summary, then three more to see whether another run follows. After that it kills the host
 * and checks for exactly one summary with no processed items, at least one error, and a failure
 * mail.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ServicioCanalesInteligentes.Tests
{
    public class ServiciosTests : Base
    {
        // Each service runs under mono-service with a database that does not answer: its first
        // run ends with errors, its counters go to its log and it runs no more.
        [Theory]
        [InlineData("ObnoviaCanales")]
        [InlineData("CalbeMex")]
        public void StopsAfterARunWithErrors(string Servicio)
        {
            string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Dir);
            File.Copy(typeof(ActualizarCanal).Assembly.Location, Path.Combine(Dir, "ServicioCanalesInteligentes.exe"));
            string Config = File.ReadAllText(typeof(ActualizarCanal).Assembly.Location + ".config");
            Config = Config.Replace("127.0.0.1,1433", "127.0.0.1,1;Connect Timeout=1").Replace("\"60\"", "\"1\"").Replace("\"" + Servicio + ".log\"", "\"" + Path.Combine(Dir, "servicio.log") + "\"");
            File.WriteAllText(Path.Combine(Dir, "ServicioCanalesInteligentes.exe.config"), Config);

            // --no-daemon keeps the host in the foreground so Kill can end it. -l names the lock
            // file and -n the service to run.
            Process Host = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:servicio.lock -n:" + Servicio + " ServicioCanalesInteligentes.exe") { WorkingDirectory = Dir, UseShellExecute = false });
            string Log = Path.Combine(Dir, "servicio.log");
            for (int i = 0; i < 40 && !(File.Exists(Log) && File.ReadAllText(Log).Contains("PASADA")); i++) Thread.Sleep(500);
            Thread.Sleep(3000);
            Host.Kill();

            MatchCollection Pasadas = Regex.Matches(File.ReadAllText(Log), "PASADA - .*");
            Assert.Single(Pasadas);
            // The summary line must report zero processed items and an error count from 1 to 9.
            Assert.Matches("Procesadas = 0 .* Errores = [1-9]", Pasadas[0].Value);
            Assert.Contains(Smtp.ReceivedEmail, Mail => Mail.MessageParts[0].BodyData.Contains("Falla en"));
        }
    }
}
