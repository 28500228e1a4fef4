/*
 * Outgoing email: recipients and copy recipients each as one string, subject, body and a single
 * System.Net.Mail Attachment, which is null unless set.
 */
using System.Net.Mail;

namespace DistribucionUtilidades.Models.Q
{
    public class QEmail
    {
        public string Destinatarios { get; set; }
        public string DestinatariosCopia { get; set; }
        public string Subject { get; set; }
        public string Contenido { get; set; }
        public Attachment Adjunto { get; set; }
    }
}
