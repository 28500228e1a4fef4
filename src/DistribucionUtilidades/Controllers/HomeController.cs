/*
 * Serves the home page: Index first asks the base controller to generate the session, then passes
 * the session it reads back to the view as its model.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace DistribucionUtilidades.Controllers
{
    public class HomeController : BaseController
    {
        public HomeController(IConfiguration configuration) : base(configuration)
        {
        }

        public IActionResult Index()
        {
            GenerarSession();
            return View(ObtenerSesion());
        }
    }
}
