/*
 * Two test actions: one builds a fixed email, sends it through Tools.SendMailAlways and then
 * renders its view. The other returns Startup.ContentRoot as plain text content.
 */
using Microsoft.AspNetCore.Mvc;
using DistribucionUtilidades.Models.Q;
using Microsoft.Extensions.Configuration;
using Rotativa.AspNetCore;

namespace DistribucionUtilidades.Controllers
{
    public class TestController : BaseController
    {
        public TestController(IConfiguration configuration) : base(configuration)
        {
        }

        public IActionResult Mail()
        {
            QEmail m = new QEmail();
            m.DestinatariosCopia = "";
            m.Destinatarios = "destinatario@correo.example";
            m.Subject = "Utilidades - Ejercicio";
            // The body uses <br /> tags for its line breaks, so the content is HTML markup rather
            // than plain text.
            m.Contenido = "Buenos días.<br />" +
                          "Se adjunta la distribución de utilidades del ejercicio.<br />" +
                          "Saludos.";
            Tools.SendMailAlways(m);
            return View();
        }

        public IActionResult ContentPath()
        {
            // ContentRoot is read from a static member on Startup, so the result does not depend
            // on anything in the request.
            var contentPath = Startup.ContentRoot;
            return Content(contentPath);
        }
    }
}
