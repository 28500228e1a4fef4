/*
 * Serves the administrative review screens of a profit distribution process: it manages user role
 * assignments and lets a reviewer load, approve or reject four stages. Those stages are loaded
 * amounts, initial calculations, per-iteration distribution amounts and year-end adjustments.
 * Every stage check reads the current process, and for iterations the current iteration, from
 * ObtenerSesion and compares its state with the one the stage needs. On a mismatch it renders
 * _CambioEstado or returns success false with a reload message. Loading actions fetch rows through
 * the BLL classes, split them into Socios and ExSocios by SocioEgreso, and total them for the
 * view. Approve and reject actions call the BLL state change first, then email the next group. A
 * mail failure is logged and reported but does not undo the change or the success result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using DistribucionUtilidades.Models;
using DistribucionUtilidades.BLL;
using Microsoft.AspNetCore.Hosting;
using log4net;
using DistribucionUtilidades.Models.VM;
using DistribucionUtilidades.Models.Q;
using Newtonsoft.Json;
using DistribucionUtilidades.Models.DTO;
using DistribucionUtilidades.Models.Helpers;

namespace DistribucionUtilidades.Controllers
{
    /// <summary>
    /// Each public method is an action reached from the client, returning either a partial view or
    /// JSON; messages for the user go through Success and Danger with one of the form keys below.
    /// </summary>
    public class SocioAdmController : BaseController
    {
        /// <summary>
        /// Form keys passed to Success and Danger to tag the screen a message belongs to.
        /// </summary>
        const string frmCombo = "Combo";
        const string frmPortada = "Portada";
        const string frmModal = "Modal";
        const string frmGestionUsuarios = "GestionDeUsuarios";
        const string frmValidacionImportes = "_ValidacionImportes";


        public SocioAdmController(IConfiguration configuration)
            : base(configuration)
        {
        }

        /// <summary>
        /// Returns the shell of the user management screen; its grid data comes separately from
        /// LlenarJSONGrillaUsuarios.
        /// </summary>
        public IActionResult GestionUsuarios()
        {
            return PartialView("_GestionDeUsuarios");
        }

        #region JsonGrilla
        /// <summary>
        /// Feeds the users grid as an object whose data property holds the array of UsuarioDTO
        /// rows.
        /// </summary>
        public JsonResult LlenarJSONGrillaUsuarios()
        {
            // Starts as an empty list so that, if the BLL call throws, the response still carries
            // an empty data array instead of failing to serialize.
            IList<UsuarioDTO> lista = new List<UsuarioDTO>();
            try
            {
                lista = BLL.SocioAdmBLL.GetUsuarios();               
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                // On failure the status code is set before the JSON is written, so the client
                // receives the empty list with a non-success status.
                Response.StatusCode = 404;
                Danger(frmGestionUsuarios, "Error al obtener los registros.");
            }

            // A fresh JsonSerializerSettings is passed, so the payload is not run through any
            // serializer options set elsewhere.
            return Json(new { data = lista.ToArray() }, new JsonSerializerSettings());
        }
        #endregion        

        #region Combos

        /// <summary>
        /// Autocomplete source for people: q is the text typed so far and is handed unchanged to
        /// GetPersonasLike; the result goes out in the same data wrapper as the grid.
        /// </summary>
        public JsonResult LlenarComboPersonas(string q)
        {
            IList<BasicS> lista = new List<BasicS>();
            try
            {
                lista = BLL.SocioAdmBLL.GetPersonasLike(q);
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener los Nombres");
            }

            return Json(new { data = lista.ToArray() }, new JsonSerializerSettings());
        }

        /// <summary>
        /// Builds the role dropdown from a fixed in-code list rather than from the database, and
        /// renders it through the shared DDLBasicCombo partial.
        /// </summary>
        public IActionResult LlenarComboRoles(string identif)
        {
            BasicVM vm = new BasicVM();
            try
            {
                // Only these two roles can be offered here; to add a role a new Basic entry must
                // be added to this list.
                vm.iLista = new List<Basic>
                {
                    new Basic
                    {
                        Id=2,
                        Descripcion="Finanzas"
                    },
                    new Basic
                    {
                        Id=3,
                        Descripcion="RRHH"
                    }
                };
                // identif becomes the model name, which lets the shared combo partial be reused
                // for several fields on one page.
                vm.nombre = identif;
                vm.placeholder = "Seleccionar un rol...";
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener las opciones");
            }

            return PartialView("DDLBasicCombo", vm);
        }

        #endregion      

        #region ABM
        /// <summary>
        /// Adds a role to a user only when that user has none, so this path never gives a user a
        /// second role.
        /// </summary>
        public JsonResult AltaRolUsuario(QGestionUsuarios q)
        {
            try
            {
                // A count of zero from VerificarRol is the only case that reaches the insert; any
                // other count stops with the already-assigned message.
                int rolesAsignados = BLL.SocioAdmBLL.VerificarRol(q.IdUsuario);
                if (rolesAsignados == 0)
                {
                    #region Alta
                    // A true result from InsertAsignacionRol is the only exit that returns success
                    // true; a false result records the error and falls through.
                    if (BLL.SocioAdmBLL.InsertAsignacionRol(q))
                    {
                        Success(frmGestionUsuarios, "La nueva asignación se guardó correctamente.");

                        return Json(new { success = true });
                    }
                    else
                    {
                        Danger(frmGestionUsuarios, "Ocurrió un error en el Alta de la nueva asignación.");
                    }
                    #endregion
                }
                else
                {
                    Danger(frmGestionUsuarios, "El usuario ya tiene un rol asignado.");
                }            

            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmGestionUsuarios, "Ocurrió un error.");
            }
            // Shared exit for the already-assigned case, a failed insert and an exception, so the
            // client always gets a success flag.
            return Json(new { success = false });

        }

        /// <summary>
        /// Removes the role assignment of the given user.
        /// </summary>
        public JsonResult DeleteRegistro(int IdUsuario)
        {
            try
            {
                // A positive return from EliminarRegistro counts as success; zero, for example
                // when no assignment matched, gives the error message and success false.
                if (BLL.SocioAdmBLL.EliminarRegistro(IdUsuario) > 0)
                {
                    Success(frmGestionUsuarios, "Se eliminó correctamente la asignación.");
                    return Json(new { success = true });
                }
                else
                {
                    Danger(frmGestionUsuarios, "Ocurrió un error al eliminar la asignación.");
                }               

            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmGestionUsuarios, "Error al eliminar la asignación.");
            }
            return Json(new { success = false });
        }
        #endregion

        #region Validacion Importes

        /// <summary>
        /// Loads the amounts review screen, only while the process is in the ImportesCargados
        /// state.
        /// </summary>
        public IActionResult CargaValidacionImportes()
        {
            try
            {
                Sesion sesion = ObtenerSesion();
                // If the state has moved on, for example because another user already approved,
                // the generic state-change view is shown instead of stale data.
                if(sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.ImportesCargados)
                {
                    ViewBag.TipoProceso = sesion.Proceso.TipoProceso;

                    // The totals come ready-made from GetTotalImportes; the per-person rows are
                    // fetched separately and attached to the same view model.
                    ValidacionImportesVM vm = BLL.SocioAdmBLL.GetTotalImportes(sesion.Proceso.IdProceso.Value);

                    List<SocioImporteDTO> lista = BLL.SocioAdmBLL.GetImportesSociosYExSocios(sesion.Proceso.IdProceso.Value);

                    // One list is split in two by SocioEgreso: rows with false go to Socios and
                    // rows with true to ExSocios, so each row lands in exactly one table.
                    vm.Socios = lista.Where(x => x.SocioEgreso == false).ToList();
                    vm.ExSocios = lista.Where(x => x.SocioEgreso == true).ToList();

                    return PartialView(frmValidacionImportes, vm);
                }
                else
                {
                    return PartialView("_CambioEstado");
                }
            }
            catch(Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Approves the loaded amounts; the state is re-read from the session so a stale screen
        /// cannot approve a process that has already moved on.
        /// </summary>
        public JsonResult AprobarImportes()
        {
            Sesion sesion = ObtenerSesion();
            // Only the ImportesCargados state allows approval; any other state gives the reload
            // message and success false.
            if(sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.ImportesCargados)
            {
                try
                {
                    // If AprobacionImportes returns false, no message is recorded here and the
                    // method reaches the final success false.
                    if (BLL.SocioAdmBLL.AprobacionImportes(sesion.Proceso.IdProceso.Value,sesion.UserID))
                    {
                        Success(frmValidacionImportes, "Los importes fueron aprobados correctamente. El proceso ha cambiado de estado.");

                        #region Aviso por mail
                        // The notice is sent in its own try block so a mail error is logged and
                        // shown but does not turn the completed approval into a failure.
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            // The recipient list comes from GetEmailsFinanzas; the copy list is
                            // left empty.
                            q.Destinatarios = BLL.GeneralBLL.GetEmailsFinanzas();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "Los importes cargados fueron aprobados. <br/> El proceso ha cambiado al estado -> Importes Aprobados";
                            Tools.SendMail(q);
                            Success(frmValidacionImportes, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex2)
                        {
                            Tools.GrabarErrorLog(ex2);
                            Danger(frmValidacionImportes, "Ocurrió un error en el envío del mail.");
                        }
                        #endregion

                        // Reached after the approval whether or not the mail went out.
                        return Json(new { success = true });
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmValidacionImportes, "Error al aprobar los importes.");
                }
            }
            else
            {
                Danger(frmValidacionImportes, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            // Shared exit for a wrong state, a false result from the BLL and an exception.
            return Json(new { success = false });
        }

        /// <summary>
        /// Returns the modal where the reviewer writes the note that RechazarImportes receives.
        /// </summary>
        public IActionResult NotaRevisionModal()
        {
            return PartialView("_ModalNotaRevision");
        }

        /// <summary>
        /// Rejects the loaded amounts with the reviewer's note, under the same state check as
        /// AprobarImportes.
        /// </summary>
        public JsonResult RechazarImportes(string NotaRevision)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.ImportesCargados)
            {
                try
                {
                    // The note, process id and user id are all passed to RechazarImportes; the
                    // note is not checked here, so an empty or null note goes through as given.
                    if (BLL.SocioAdmBLL.RechazarImportes(NotaRevision, sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmValidacionImportes, "Los importes fueron rechazados correctamente.El proceso cambió de estado.");

                        #region Aviso por mail
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            q.Destinatarios = BLL.GeneralBLL.GetEmailsFinanzas();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "La carga de importes fué rechazada. <br/> El proceso ha cambiado al estado -> Importes rechazados.";
                            Tools.SendMail(q);
                            Success(frmValidacionImportes, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex2)
                        {
                            Tools.GrabarErrorLog(ex2);
                            Danger(frmValidacionImportes, "Ocurrió un error en el envío del mail.");
                        }
                        #endregion

                        return Json(new { success = true });
                    }
                    else
                    {
                        Danger(frmValidacionImportes, "Ocurrió un error al rechazar los importes.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmValidacionImportes, "Error al rechazar los importes.");
                }
            }
            else
            {
                Danger(frmValidacionImportes, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }

        #endregion

        #region Validacion Calculos Iniciales
        /// <summary>
        /// Loads the initial calculations review, only in the CalculosIniciales_Realizados state,
        /// and computes every total in memory from the rows.
        /// </summary>
        public IActionResult ValidacionADMCalculosIniciales()
        {
            try
            {
                Sesion sesion = ObtenerSesion();

                ValidacionADMCalculosInicialesVM vm = new ValidacionADMCalculosInicialesVM();

                // Set before the state check, so the process type is also on the ViewBag when the
                // state-change view is rendered.
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;

                // Any other state renders _CambioEstado; an exception anywhere in the block,
                // including reading the session, renders _ErrorCargaVista.
                if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.CalculosIniciales_Realizados)
                {
                    #region Validacion
                    // Every row carries the person's amount, withdrawal, bonus, taxes,
                    // withholdings, prior-year adjustment and opening balance, and each of these
                    // is totalled below.
                    List<SocioImporteBaseDTO> lista = BLL.SocioAdmBLL.GetCalculosIniciales(sesion.Proceso.IdProceso.Value);

                    vm.Socios = lista.Where(x => x.SocioEgreso == false).ToList();
                    vm.ExSocios = lista.Where(x => x.SocioEgreso == true).ToList();

                    //Totales
                    vm.TotalSocios = vm.Socios.Sum(item => item.Importe);                    
                    // Each column is totalled per group and the two group totals are then added.
                    // For example, Socios amounts of 100 and 50 and one ExSocios amount of 30 give
                    // TotalSocios 150, TotalExSocios 30 and SumaTotalSocios 180. An empty group
                    // sums to zero.
                    vm.TotalExSocios = vm.ExSocios.Sum(item => item.Importe);

                    vm.TotalRetirosSocios = vm.Socios.Sum(item => item.Retiro);
                    vm.TotalRetirosExSocios = vm.ExSocios.Sum(item => item.Retiro);

                    vm.TotalBonosSocios = vm.Socios.Sum(item => item.Bono);
                    vm.TotalBonosExSocios = vm.ExSocios.Sum(item => item.Bono);

                    vm.TotalImpuestosSocios = vm.Socios.Sum(item => item.Impuestos);
                    vm.TotalImpuestosExSocios = vm.ExSocios.Sum(item => item.Impuestos);

                    vm.TotalRetencionesSocios = vm.Socios.Sum(item => item.Retenciones);
                    vm.TotalRetencionesExSocios = vm.ExSocios.Sum(item => item.Retenciones);

                    vm.TotalAjustesEJAnteriorSocios = vm.Socios.Sum(item => item.AjusteEjercicioAnterior);
                    vm.TotalAjustesEJAnteriorExSocios = vm.ExSocios.Sum(item => item.AjusteEjercicioAnterior);                  

                    vm.TotalSaldoInicialSocios = vm.Socios.Sum(item => item.SaldoInicial);
                    vm.TotalSaldoInicialExSocios = vm.ExSocios.Sum(item => item.SaldoInicial);                    

                    //TOTALES
                    vm.SumaTotalSocios = vm.TotalSocios + vm.TotalExSocios;
                    // The grand totals use the group totals just computed, so these lines must
                    // stay after the per-group sums.
                    vm.SumaTotalRetiros = vm.TotalRetirosSocios + vm.TotalRetirosExSocios;
                    vm.SumaTotalBonos = vm.TotalBonosSocios + vm.TotalBonosExSocios;
                    vm.SumaTotalImpuestos = vm.TotalImpuestosSocios + vm.TotalImpuestosExSocios;
                    vm.SumaTotalRetenciones = vm.TotalRetencionesSocios + vm.TotalRetencionesExSocios;
                    vm.SumaTotalAjustesEJAnterior = vm.TotalAjustesEJAnteriorSocios + vm.TotalAjustesEJAnteriorExSocios;
                    vm.SumaTotalSaldoInicial = vm.TotalSaldoInicialSocios + vm.TotalSaldoInicialExSocios;
                    #endregion

                    return PartialView("_ValidacionADMCalculosIniciales", vm);
                }
                else
                {
                    return PartialView("_CambioEstado");
                }
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Returns the modal for the note that RechazarCalculosIniciales receives.
        /// </summary>
        public IActionResult ModalRechazarCalculosIniciales()
        {
            return PartialView("_ModalRechazarCalculosIniciales");
        }

        /// <summary>
        /// Rejects the initial calculations; the state must still be CalculosIniciales_Realizados
        /// at the moment of the call.
        /// </summary>
        public JsonResult RechazarCalculosIniciales(string NotaRevision)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.CalculosIniciales_Realizados)
            {
                try
                {
                    if (BLL.SocioAdmBLL.RechazarCalculosIniciales(NotaRevision, sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        // Messages for this stage and the later ones are recorded under frmHome,
                        // not under the review screen's key.
                        Success(frmHome, "Los importes fueron rechazados correctamente. El proceso cambió de estado.");

                        #region Aviso por mail
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            q.Destinatarios = BLL.GeneralBLL.GetEmailsFinanzas();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "La carga de los cálculos iniciales fueron rechazados. <br/> El proceso ha cambiado al estado -> Cálculos Iniciales Rechazados.";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex2)
                        {
                            Tools.GrabarErrorLog(ex2);
                            Danger(frmHome, "Ocurrió un error en el envío del mail.");
                        }
                        #endregion

                        return Json(new { success = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al rechazar los cálculos iniciales.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al rechazar los cálculos iniciales.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }

        /// <summary>
        /// Approves the initial calculations under the same state check; as with AprobarImportes, a
        /// false result from the BLL records no message of its own.
        /// </summary>
        public JsonResult AprobarCalculosIniciales()
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.CalculosIniciales_Realizados)
            {
                try
                {
                    // The process id is read through Value, so the session must hold a process id
                    // for this call to proceed.
                    if (BLL.SocioAdmBLL.AprobacionCalculosIniciales(sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmHome, "Los cálculos iniciales fueron aprobados correctamente. El proceso ha cambiado de estado.");

                        #region Aviso por mail
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            // The notice for this stage also goes to the finance list.
                            q.Destinatarios = BLL.GeneralBLL.GetEmailsFinanzas();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "Los cálculos iniciales fueron aprobados. <br/> El proceso ha cambiado al estado -> Cálculos Iniciales Validados";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex2)
                        {
                            Tools.GrabarErrorLog(ex2);
                            Danger(frmHome, "Ocurrió un error en el envío del mail.");
                        }
                        #endregion


                        return Json(new { success = true });
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al aprobar los cálculos iniciales.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }

        #endregion

        #region Validacion Importes de Iteración
        /// <summary>
        /// Loads the review of one iteration's distribution amounts. Both the process state and the
        /// current iteration's state must match; failing either falls through to _CambioEstado.
        /// </summary>
        public IActionResult ValidacionImportesIteracion()
        {
            try
            {
                Sesion sesion = ObtenerSesion();
                var vm = new ValidacionImportesIteracionVM();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;

                // The process must be at Iteracion_ImporteADistribuir_Generados and the iteration
                // at ImporteIteracion_Generado; both are compared with values of the same
                // Enumerators.Estados type.
                if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.Iteracion_ImporteADistribuir_Generados)
                {
                    if (sesion.Iteracion.IdEstadoIteracion == (int)Enumerators.Estados.ImporteIteracion_Generado)
                    {                        
                        // Rows are fetched by the iteration id, not the process id, so only the
                        // current iteration's amounts are shown.
                        var lista = BLL.SocioAdmBLL.GetImportesIteracion(sesion.Iteracion.IdIteracion.Value);

                        vm.Socios = lista.Where(x => x.SocioEgreso == false).ToList();
                        vm.ExSocios = lista.Where(x => x.SocioEgreso == true).ToList();                

                        // Pesos, dollars and percentage are totalled per group and then added into
                        // general totals, the same way as in the initial calculations review.
                        vm.TotalSociosPesos = vm.Socios.Sum(item => item.ImportePesos);
                        vm.TotalSociosDolares = vm.Socios.Sum(item => item.ImporteDolares);
                        vm.TotalSociosPorcentaje = vm.Socios.Sum(item => item.Porcentaje);
                      
                        vm.TotalExSociosPesos = vm.ExSocios.Sum(item => item.ImportePesos);
                        vm.TotalExSociosDolares = vm.ExSocios.Sum(item => item.ImporteDolares);
                        vm.TotalExSociosPorcentaje = vm.ExSocios.Sum(item => item.Porcentaje);
                             

                        vm.TotalGeneralPesos = vm.TotalSociosPesos + vm.TotalExSociosPesos;
                        vm.TotalGeneralDolares = vm.TotalSociosDolares + vm.TotalExSociosDolares;
                        vm.TotalGeneralPorcentaje = vm.TotalSociosPorcentaje + vm.TotalExSociosPorcentaje;

                        // The screen is marked as dollars only when the general dollar total is
                        // not zero. For example, dollar amounts of 200 and 50 give 250 and set
                        // enDolares, while all-zero dollars leave it false. The client sends this
                        // flag back to AprobarImportesIteracion.
                        if(vm.TotalGeneralDolares != 0)
                        {
                            vm.enDolares = true;
                        }

                        return PartialView("_ValidacionImportesIteracion", vm);                         
                    }                

                }
                return PartialView("_CambioEstado");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }            
        }

        /// <summary>
        /// Returns the modal for the note that RechazarImportesIteracion receives.
        /// </summary>
        public IActionResult ModalRechazarImportesIteracion()
        {
            return PartialView("_ModalRechazarImportesIteracion");
        }

        /// <summary>
        /// Rejects the current iteration's amounts; the note is stored against the iteration id,
        /// not the process id.
        /// </summary>
        public JsonResult RechazarImportesIteracion(string NotaRevision)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.Iteracion_ImporteADistribuir_Generados)
            {
                // Both state checks must pass; either mismatch gives the same reload message, so
                // the client cannot tell which state changed.
                if(sesion.Iteracion.IdEstadoIteracion == (int)Enumerators.Estados.ImporteIteracion_Generado)
                {
                    try
                    {
                        if (BLL.SocioAdmBLL.RechazarImportesIteracion(NotaRevision, sesion.Iteracion.IdIteracion.Value, sesion.UserID))
                        {
                            Success(frmHome, "Los importes fueron rechazados correctamente. El proceso cambió de estado.");

                            #region Aviso por mail
                            try
                            {
                                QEmail q = new QEmail();
                                q.DestinatariosCopia = "";
                                q.Destinatarios = BLL.GeneralBLL.GetEmailsFinanzas();
                                q.Subject = "El proceso ha cambiado de estado.";
                                q.Contenido = "La carga de los importes de distribución para la iteración fueron rechazados. <br/> El proceso ha cambiado al estado -> Importe Iteración Rechazado.";
                                Tools.SendMail(q);
                                Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                            }
                            catch (Exception ex2)
                            {
                                Tools.GrabarErrorLog(ex2);
                                Danger(frmHome, "Ocurrió un error en el envío del mail.");
                            }
                            #endregion

                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al rechazar los importes de iteración.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Tools.GrabarErrorLog(ex);
                        Response.StatusCode = 404;
                        Danger(frmHome, "Error al rechazar los importes de la iteración.");
                    }
                }
                else
                {
                    Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }

        /// <summary>
        /// Approves the current iteration's amounts; enDolares comes from the client, normally the
        /// flag set by ValidacionImportesIteracion, and is passed through to the BLL.
        /// </summary>
        public JsonResult AprobarImportesIteracion(bool enDolares)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.Iteracion_ImporteADistribuir_Generados)
            {
                if (sesion.Iteracion.IdEstadoIteracion == (int)Enumerators.Estados.ImporteIteracion_Generado)
                {
                    try
                    {
                        // Only a true result leads to the success message, the mail and success
                        // true; a false result records no message and ends with success false.
                        if (BLL.SocioAdmBLL.AprobacionImportesIteracion(sesion.Iteracion.IdIteracion.Value, sesion.UserID, enDolares))
                        {
                            Success(frmHome, "Los importes de la iteración fueron aprobados correctamente. El proceso ha cambiado de estado.");

                            #region Aviso por mail
                            try
                            {
                                QEmail q = new QEmail();
                                q.DestinatariosCopia = "";
                                // Unlike the other stages, this notice goes to the RRHH list from
                                // GetEmailsRRHH.
                                q.Destinatarios = BLL.GeneralBLL.GetEmailsRRHH();
                                q.Subject = "El proceso ha cambiado de estado.";
                                q.Contenido = "Los importes de la distribución de la iteración fueron aprobados. <br/> El proceso ha cambiado al estado -> Importe Pesos Iteración Aprobado";
                                Tools.SendMail(q);
                                Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                            }
                            catch (Exception ex2)
                            {
                                Tools.GrabarErrorLog(ex2);
                                Danger(frmHome, "Ocurrió un error en el envío del mail.");
                            }
                            #endregion

                            return Json(new { success = true });
                        }
                    }
                    catch (Exception ex)
                    {
                        Tools.GrabarErrorLog(ex);
                        Response.StatusCode = 404;
                        Danger(frmHome, "Error al aprobar los importes de la iteración.");
                    }
                }
                else
                {
                    Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }


        #endregion

        #region Validacion Ajustes Ejercicio
        /// <summary>
        /// Builds the year-end adjustments review by merging three sources per person: the tax
        /// rows, the opening balance and distributed amount, and the adjustment with its notes.
        /// </summary>
        public IActionResult ValidacionAjustesEjercicio()
        {
            // The session is read before the try block, so a failure here is not turned into the
            // _ErrorCargaVista view.
            Sesion sesion = ObtenerSesion();
            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
            ValidacionAjusteEjercicioVM vm = new ValidacionAjusteEjercicioVM();

            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.AjustesEjercicio_Cargados)
            {
                try
                {
                    // Holds the IdPersona of the previous tax row; it drives the merging of
                    // consecutive rows for the same person.
                    var idPersonaAnterior = "";

                    // The three lists are read once for the process, and every later lookup
                    // filters them in memory by IdPersona.
                    var cedulares = BLL.IndependienteBLL.GetImpuestosRealesByIdProceso(sesion.Proceso.IdProceso.Value);
                    var saldoIni = BLL.IndependienteBLL.GetSaldoInicialAndTotalDistribuido(sesion.Proceso.IdProceso.Value);
                    var ajustes = BLL.FinanzasBLL.GetAjustesSocios(sesion.Proceso.IdProceso.Value);

                    // Rows for one person are merged only when they are adjacent, so the merge
                    // depends on the order GetImpuestosRealesByIdProceso returns. For example,
                    // rows for A, A, B give two entries, but A, B, A would give A twice.
                    foreach (var item in cedulares)
                    {
                        // A repeated person adds this row's six tax columns into the last entry of
                        // the list picked by this row's SocioEgreso.
                        if (idPersonaAnterior == item.IdPersona)
                        {
                            if (item.SocioEgreso == false)
                            {
                                // Last works because the previous row, the same person, has
                                // already added or updated an entry in this list.
                                AjusteEjercicio dato = vm.AjustesSocios.Last();

                                dato.Ganancias = dato.Ganancias + item.Ganancias;
                                dato.BienesPersonales = dato.BienesPersonales + item.BienesPersonales;
                                dato.SaldoDDJJGanancias = dato.SaldoDDJJGanancias + item.SaldoDDJJGanancias;
                                dato.SaldoDDJJBienes = dato.SaldoDDJJBienes + item.SaldoDDJJBienes;
                                dato.SaldoDDJJCedular = dato.SaldoDDJJCedular + item.SaldoDDJJCedular;
                                dato.ImpuestoCedular = dato.ImpuestoCedular + item.ImpuestoCedular;
                            }
                            else
                            {
                                AjusteEjercicio dato = vm.AjustesExSocios.Last();

                                dato.Ganancias = dato.Ganancias + item.Ganancias;
                                dato.BienesPersonales = dato.BienesPersonales + item.BienesPersonales;
                                dato.SaldoDDJJGanancias = dato.SaldoDDJJGanancias + item.SaldoDDJJGanancias;
                                dato.SaldoDDJJBienes = dato.SaldoDDJJBienes + item.SaldoDDJJBienes;
                                dato.SaldoDDJJCedular = dato.SaldoDDJJCedular + item.SaldoDDJJCedular;
                                dato.ImpuestoCedular = dato.ImpuestoCedular + item.ImpuestoCedular;
                            }
                        }
                        else
                        {
                            if (item.SocioEgreso == false)
                            {
                                // First entry for a person: the tax columns are copied and the
                                // other values are looked up. SaldoInicial, Ajuste and
                                // Observaciones take the first matching row and need at least one
                                // to exist, or First throws and the error view is shown.
                                // ImporteDistribucion adds every matching row, giving zero when
                                // there are none.
                                vm.AjustesSocios.Add(new AjusteEjercicio
                                {
                                    IdPersona = item.IdPersona,
                                    Socio = item.Socio,
                                    SocioEgreso = item.SocioEgreso,
                                    Ganancias = item.Ganancias,
                                    BienesPersonales = item.BienesPersonales,
                                    SaldoDDJJGanancias = item.SaldoDDJJGanancias,
                                    SaldoDDJJBienes = item.SaldoDDJJBienes,
                                    SaldoDDJJCedular = item.SaldoDDJJCedular,
                                    ImpuestoCedular = item.ImpuestoCedular,
                                    SaldoInicial = saldoIni.Where(i => i.IdPersona == item.IdPersona).Select(i => i.SaldoInicial).First(),
                                    ImporteDistribucion = saldoIni.Where(i => i.IdPersona == item.IdPersona).Sum(i => i.ImporteDistribucion),
                                    Ajuste = ajustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Ajuste).First(),
                                    Observaciones = ajustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Observaciones).First()
                                });
                            }
                            else
                            {                                
                                // Same construction as for partners, for rows with SocioEgreso
                                // true, so the ex-partners table is built and merged the same way.
                                vm.AjustesExSocios.Add(new AjusteEjercicio
                                {
                                    IdPersona = item.IdPersona,
                                    Socio = item.Socio,
                                    SocioEgreso = item.SocioEgreso,
                                    Ganancias = item.Ganancias,
                                    BienesPersonales = item.BienesPersonales,
                                    SaldoDDJJGanancias = item.SaldoDDJJGanancias,
                                    SaldoDDJJBienes = item.SaldoDDJJBienes,
                                    SaldoDDJJCedular = item.SaldoDDJJCedular,
                                    ImpuestoCedular = item.ImpuestoCedular,
                                    SaldoInicial = saldoIni.Where(i => i.IdPersona == item.IdPersona).Select(i => i.SaldoInicial).First(),
                                    ImporteDistribucion = saldoIni.Where(i => i.IdPersona == item.IdPersona).Sum(i => i.ImporteDistribucion),
                                    Ajuste = ajustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Ajuste).First(),
                                    Observaciones = ajustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Observaciones).First()
                                });
                            }
                        }
                        // Updated after each row, merged or new, so the next row is compared
                        // against this person.
                        idPersonaAnterior = item.IdPersona;
                    }


                    return PartialView("_ValidacionAjusteEjercicio", vm);
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    return PartialView("_ErrorCargaVista");
                }
            }
            return PartialView("_CambioEstado");
        }

        /// <summary>
        /// Approves the year-end adjustments under the AjustesEjercicio_Cargados check; unlike the
        /// other approvals it sends no mail.
        /// </summary>
        public JsonResult AprobarAjusteEjercicio()
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.AjustesEjercicio_Cargados)
            {
                try
                {
                    // A false result gives its own error message here, unlike AprobarImportes, so
                    // the client always sees a reason before success false.
                    if (BLL.SocioAdmBLL.AprobacionAjustesEjercicio(sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmHome, "El ajuste ha sido aprobado. Proceso Finalizado.");
                        return Json(new { success = true });
                    }
                    else
                    {
                        Danger(frmHome, "No se pudieron aprobar los ajustes.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al aprobar los ajustes del ejercicio.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }

        /// <summary>
        /// Rejects the year-end adjustments with the reviewer's note and notifies the finance list,
        /// with the same structure and mail handling as the other rejections.
        /// </summary>
        public JsonResult RechazarAjusteEjercicio(string NotaRevision)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)Enumerators.Estados.AjustesEjercicio_Cargados)
            {
                try
                {
                    // The state change happens before the mail, so by the time the notice is sent
                    // the rejection is already stored.
                    if (BLL.SocioAdmBLL.RechazarAjustesEjercicio(NotaRevision, sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmHome, "Los ajustes del ejercicio fueron rechazados correctamente.El proceso cambió de estado.");

                        #region Aviso por mail
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            q.Destinatarios = BLL.GeneralBLL.GetEmailsFinanzas();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "Los ajustes del ejercicio fueron rechazada. <br/> El proceso ha cambiado al estado -> Ajustes rechazados.";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex2)
                        {
                            Tools.GrabarErrorLog(ex2);
                            Danger(frmHome, "Ocurrió un error en el envío del mail.");
                        }
                        #endregion

                        return Json(new { success = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al rechazar los ajustes.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al rechazar los ajustes.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }

        /// <summary>
        /// Returns the modal for the note that RechazarAjusteEjercicio receives.
        /// </summary>
        public IActionResult ModalRechazarAjusteEjercicio()
        {
            return PartialView("_ModalRechazarAjusteEjercicio");
        }

        #endregion
    }
}
