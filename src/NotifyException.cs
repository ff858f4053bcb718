using System;
using System.Web.Mail;

namespace ServicioCanalesInteligentes
{
    /// <summary>
    /// Mails a failure of one of the services to support, with the exception's message and stack
    /// trace.
    /// </summary>
    public class NotifyException
    {
        public void ErrorMail(string Texto, string Servicio, Exception ex)
        {
            MailNotify.Enviar("Servicio " + Servicio, Texto + "\r\n" + ex.Message + "\r\n" + ex.StackTrace);
        }
    }

    /// <summary>
    /// Mails a notice of the service to support.
    /// </summary>
    public class MailNotify
    {
        public static void Send(string Texto)
        {
            Enviar("Servicio Canales Inteligentes", Texto);
        }

        internal static void Enviar(string Asunto, string Texto)
        {
            Parameters par = new Parameters();
            SmtpMail.SmtpServer = par.SMTP_Server;
            // SMTP wants CRLF line ends, and a stack trace here ends its lines with LF alone.
            SmtpMail.Send(par.MAIL_From, par.MAIL_Soporte, Asunto, Texto.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }
    }
}
