/*
 * Serves as the shared base MVC controller, covering queued alerts, per-user session state,
 * process-state checks, rendering a view to a string and a one-time file download. Alerts build up
 * in one JSON list under a single TempData key, and CargarAlertas hands key names to a partial
 * view. ObtenerSesion builds the session with GenerarSession when none is stored. On every call it
 * then refreshes the process and iteration fields through ObtenerEstadoProceso and reads the
 * object back. The two Check methods reach the session only through ObtenerSesion, so they always
 * see refreshed process data.
 */
using DistribucionUtilidades.BLL;
using DistribucionUtilidades.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.IO;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace DistribucionUtilidades.Controllers
{
    public class BaseController: Controller
    {
        #region PROPIEDADES
        public const string frmHome = "Home";
        protected readonly IConfiguration _configuration;
        #endregion

        public BaseController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        #region ALERTAS

        public static class AlertStyles
        {
            public const string Success = "success";
            public const string Information = "info";
            public const string Warning = "warning";
            public const string Danger = "danger";
            public const string Error = "error";
        }
        /// <summary>
        /// Every alert shares this one key, and the whole list is stored as a JSON string.
        /// </summary>
        public const string TempDataKey = "TempDataAlerts";

        public void Success(string keyName, string message)
        {
            AddAlert(AlertStyles.Success, keyName, message);
        }
        public void Information(string keyName, string message)
        {
            AddAlert(AlertStyles.Information, keyName, message);
        }
        public void Warning(string keyName, string message)
        {
            AddAlert(AlertStyles.Warning, keyName, message);
        }
        /// <summary>
        /// Records the alert with the AlertStyles.Error value.
        /// </summary>
        public void Danger(string keyName, string message)
        {
            AddAlert(AlertStyles.Error, keyName, message);
        }

        public static List<Alert> DeserializeAlerts(string tmpData)
        {

            // An empty string gives an empty list without calling the JSON deserializer.
            if (tmpData.Length == 0)
            {
                return new List<Alert>();
            }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Alert>>(tmpData);
        }
        public static string SerializeAlerts(List<Alert> tmpData)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(tmpData);
        }
        private void AddAlert(string alertStyle, string keyName, string message)
        {
            // Existing alerts are read back first, so each call appends to the list instead of
            // replacing it. The full list is then serialized again under the same key.
            List<Alert> alerts =
            TempData.ContainsKey(TempDataKey) ?
                      DeserializeAlerts(TempData[TempDataKey] as string)
                      : new List<Alert>();

            alerts.Add(
                new Alert
                {
                    AlertStyle = alertStyle,
                    KeyName = keyName,
                    Message = message
                });

            TempData[TempDataKey] = SerializeAlerts(alerts);
        }

        public ActionResult CargarAlertas(List<string> keyName)
        {
            // The key names become the model of the "_Alerts" partial view.
            return PartialView("_Alerts", keyName);
        }
        #endregion

        #region SESION
        public Sesion ObtenerSesion()
        {
            try
            {
                // The session object is stored as JSON under the key "Sesion".
                var temp = SessionHelper.GetObjectFromJson<Sesion>(HttpContext.Session, "Sesion");
                if (temp == null)
                {
                    // GenerarSession stores a Sesion even when it fails, because its catch block
                    // writes an empty one. This means the read below finds an object.
                    GenerarSession();
                }
                ObtenerEstadoProceso();
                return SessionHelper.GetObjectFromJson<Sesion>(HttpContext.Session, "Sesion");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                // The error is logged and then rethrown to the caller.
                throw;
            }
        }

        public void GuardarSesion(Sesion s)
        {
            SessionHelper.SetObjectAsJson(HttpContext.Session, "Sesion", s);
        }

        public void GenerarSession()
        {
            try
            {
                Sesion s = new Sesion();
                bool esDesarrollo = false;
                // The DEBUG setting counts only when Startup.IsDevelopment is true, so outside
                // development the identity name is always tried.
                if(Startup.IsDevelopment)
                    esDesarrollo = _configuration.GetValue<bool>("AppSettings:DEBUG");
                // DEBUG_USER, in upper case, is the fallback user name. It is used when debug mode
                // is on or User.Identity is null.
                string strUsuario = _configuration.GetValue<string>("AppSettings:DEBUG_USER").ToUpper();
                string strAdmin = _configuration.GetValue<string>("AppSettings:SOCIO_ADMIN_USER");
                if (User.Identity != null && !esDesarrollo)
                {
                    string strIdentityUserName = User.Identity.Name.ToUpper();
                    // For a domain-qualified name, only the part after the backslash is kept. For
                    // example, "dom\abc" becomes "DOM\ABC" and then "ABC".
                    int posicionBarra = strIdentityUserName.IndexOf('\\');
                    if (posicionBarra == -1)
                        strUsuario = strIdentityUserName;
                    else
                        strUsuario = strIdentityUserName.Split('\\')[1];
                }
                s.UserID = strUsuario;

                // The admin setting is compared with the encrypted form of the user name. An admin
                // gets Rol 1, so the role lookup below is skipped.
                if (strAdmin == GeneralBLL.Encriptar(strUsuario))
                {
                    ViewBag.Admin = 1;
                    s.EsAdmin = true;
                    s.Rol = 1;
                }
                else
                    ViewBag.Admin = 0;

                var usuario = GeneralBLL.ObtenerUsuarioPorIniciales(strUsuario);
                // The role is looked up only for users who are not admins and have a user record.
                if (!s.Rol.HasValue && usuario != null)
                {
                    usuario.Rol = GeneralBLL.GetRolUser(strUsuario);
                    s.Rol = usuario.Rol;
                }
                // Success and ViewBag.Login show whether a user record was found. When none is
                // found, an alert is also queued under the Home key.
                if (usuario != null)
                {
                    s.Interno = usuario.Telefono;
                    s.EsSocio = usuario.FlagSocio;

                    ViewBag.Login = 1;
                    s.Success = 1;
                }
                else
                {
                    Danger(frmHome, "Usted no tiene usuario para ingresar al sistema.");
                    ViewBag.Login = 0;
                    s.Success = 0;
                }

                SessionHelper.SetObjectAsJson(HttpContext.Session, "Sesion", s);
            }
            catch (Exception ex)
            {
                // Storing an empty Sesion means later ObtenerSesion calls find an object and do
                // not call GenerarSession again.
                SessionHelper.SetObjectAsJson(HttpContext.Session, "Sesion", new Sesion());
                Tools.GrabarErrorLog(ex);
                Danger(frmHome, "Se produjo un error al obtener los datos del usuario.");
                ViewBag.Login = 0;
            }
        }

        public void ObtenerEstadoProceso()
        {
            try
            {
                Sesion s = SessionHelper.GetObjectFromJson<Sesion>(HttpContext.Session, "Sesion");
                s.Proceso = GeneralBLL.GetUltimoProcesoActivo();
                // The iteration fields are cleared first, so values from an earlier process do not
                // remain when no process or no iteration is found.
                s.Iteraciones.Clear();
                s.Iteracion = null;
                if (s.Proceso != null)
                {
                    // Iterations are loaded only when the process state is EN_ITERACION or later.
                    // The last entry of the returned list becomes the current iteration.
                    if (s.Proceso.IdEstadoProceso >= ConstantHelpers.ESTADO_PROCESO.EN_ITERACION)
                    {
                        s.Iteraciones = GeneralBLL.GetIdIteraciones(s.Proceso.IdProceso.Value);

                        if (s.Iteraciones.Count > 0)
                            s.Iteracion = s.Iteraciones.Last();
                    }
                }
                SessionHelper.SetObjectAsJson(HttpContext.Session, "Sesion", s);
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true when there is no process, or when the process is Real with approved
        /// adjustments. It returns false otherwise.
        /// </summary>
        public bool CheckProcesoProvisorio()
        {
            Sesion s = ObtenerSesion();
            if(s.Proceso!=null)
            {
                if(s.Proceso.TipoProceso == (int)Enums.TipoProceso.Real && s.Proceso.IdEstadoProceso == (int)Enums.EstadoProceso.AjustesAprobados)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        public bool CheckProcesoReal()
        {
            Sesion s = ObtenerSesion();
            if (s.Proceso != null)
            {
                // The result is true in three cases: a Real process with approved adjustments; a
                // Provisorio process in iteration whose current iteration is completed; or any
                // process whose state is pending or approved adjustments. When there is no
                // process, it also returns true.
                if ((s.Proceso.TipoProceso == (int)Enums.TipoProceso.Real && s.Proceso.IdEstadoProceso == (int)Enums.EstadoProceso.AjustesAprobados)
                    || (s.Proceso.TipoProceso == (int)Enums.TipoProceso.Provisorio && s.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION && s.Iteracion?.IdEstadoIteracion == (int)Enums.EstadoIteracion.IteraciónCompletada)
                    || (s.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.AJUSTES_PENDIENTES || s.Proceso.IdEstadoProceso == (int)Enums.EstadoProceso.AjustesAprobados))
                    return true;
                return false;
            }
            return true;
        }
        #endregion

        public string RenderRazorViewToString(string viewName, object model)
        {
            // This sets the model on the controller's own ViewData, which is then passed to the
            // view context.
            ViewData.Model = model;
            using (var sw = new StringWriter())
            {
                var viewEngine = HttpContext.RequestServices.GetService(typeof(ICompositeViewEngine)) as ICompositeViewEngine;
                // If the view is not found, viewResult.View is null and rendering throws.
                var viewResult = viewEngine.FindView(ControllerContext, viewName, false);
                var viewContext = new ViewContext(ControllerContext, viewResult.View, ViewData, TempData, sw, new HtmlHelperOptions());
                // The asynchronous render is blocked on synchronously, so the writer holds the
                // full output before it is read.
                viewResult.View.RenderAsync(viewContext).GetAwaiter().GetResult();
                return sw.GetStringBuilder().ToString();
            }
        }

        [HttpGet]
        public FileContentResult ExportarFileCompleto(string token)
        {
            try
            {
                // The token is a TempData key that holds the file bytes. The entry is removed
                // after reading, so each token downloads only once, as infoCuentas.txt.
                if (TempData[token] != null)
                {
                    byte[] byteFile = TempData[token] as byte[];
                    TempData.Remove(token);
                    return File(byteFile, "text/plain", "infoCuentas.txt");
                }
            }
            catch(Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                // After an exception the status is set to 404, and the method returns null, the
                // same as for a missing token.
                Response.StatusCode = 404;
            }
            return null;
        }

    }
}
