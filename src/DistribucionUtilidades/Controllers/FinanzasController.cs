/*
 * Drives the finance screens of a profit-distribution workflow. Each screen action reads the
 * session's current process state, and for the iteration stages the iteration state as well. It
 * renders its form only when that state matches the stage it serves; otherwise it shows
 * _CambioEstado, and an escaping exception shows an error view. Most actions that save or reject
 * check the same state again before calling FinanzasBLL. They answer JSON whose hasError flag is
 * true on success and false otherwise, and after success they send a notification mail inside its
 * own try block.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using DistribucionUtilidades.BLL;
using DistribucionUtilidades.Models;
using DistribucionUtilidades.Models.EN;
using DistribucionUtilidades.Models.Q;
using DistribucionUtilidades.Models.VM;
using Newtonsoft.Json;
using DistribucionUtilidades.Models.DTO;
using System.DirectoryServices.AccountManagement;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using System.Net.Mail;
using System.Globalization;

namespace DistribucionUtilidades.Controllers
{
    /// <summary>
    /// ObtenerSesion, Success, Danger, frmHome and _configuration are used here but not declared
    /// here, so they come from BaseController.
    /// </summary>
    public class FinanzasController : BaseController
    {
        #region ViewsNames
        /// <summary>
        /// Keys from the ViewsNames region, passed as the first argument of Success and Danger to
        /// tag which screen a message belongs to.
        /// </summary>
        private const string frmDefinicionTipoProceso = "DefinicionTipoProceso";
        private const string frmCargaImportes = "CargaDeImportes";
        private const string frmCombo = "Combo";
        private const string frmModal = "Modal";
        #endregion
        /// <summary>
        /// The configuration goes to the base class; the _configuration field read later for the
        /// mail recipients is not declared in this class.
        /// </summary>
        public FinanzasController(IConfiguration configuration) : base(configuration)
        {
        }
        public IActionResult DefinicionTipoProceso()
        {
            return PartialView("_DefinicionTipoProceso");
        }
        public JsonResult ValidacionCrearProcesoBtn()
        {
            bool estadoProvisorio = false;
            bool estadoReal = false;
            try
            {
                // The two checks run in this order. If the second one throws, the first result is
                // kept and returned by the catch path.
                estadoReal = CheckProcesoReal();
                estadoProvisorio = CheckProcesoProvisorio();
                
                // On this path the JSON carries hasError true together with both check results as
                // estadoP and estadoR.
                return Json( new { hasError = true, estadoP = estadoProvisorio , estadoR = estadoReal } );
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                // A failure answers with status 404 and hasError false. It carries whatever flags
                // were set before the exception, so both are false if the first check threw.
                Response.StatusCode = 404;
                Danger(frmDefinicionTipoProceso, "Ocurrió un error al validar el tipo de proceso.");
            }
            return Json(new { hasError = false, estadoP = estadoProvisorio, estadoR = estadoReal });
        }
        /// <summary>
        /// Creates a process of the given type for the session user. The BLL returns an integer,
        /// and only a value above zero counts as created.
        /// </summary>
        public JsonResult CrearProceso(string TipoProceso)
        {
            var sesion = ObtenerSesion();
            try
            {
                int intProceso = FinanzasBLL.CrearProceso(TipoProceso, sesion.UserID);
                if (intProceso > 0)
                {
                    Success(frmDefinicionTipoProceso, string.Concat("El proceso de tipo ", TipoProceso, " se creó correctamente."));

                    return Json(new { hasError = true });
                }
                else
                {
                    // A zero or negative result means nothing was created; no exception is
                    // involved in this branch, so the status code stays unchanged.
                    Danger(frmDefinicionTipoProceso, "Ocurrió un error al crear el proceso.");
                    return Json(new { hasError = false });
                }
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmDefinicionTipoProceso, "Ocurrió un error al generar el nuevo proceso.");
            }
            return Json(new { hasError = false });
        }
        public IActionResult CargaDeImportes()
        {
            try
            {
                var sesion = ObtenerSesion();

                // Only the ALTA and RECHAZO_SOCIOS process states may load amounts. Any other
                // state renders _CambioEstado instead of the form.
                if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.ALTA || sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.RECHAZO_SOCIOS)
                {
                    var CargaDeImportesVM = new CargaDeImportesVM();
                    IList<SocioImporteDTO> Lista = new List<SocioImporteDTO>();
                    ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                    switch (sesion.Proceso.IdEstadoProceso)
                    {
                        case ConstantHelpers.ESTADO_PROCESO.ALTA:
                            // In ALTA mode both totals start at zero and ViewBag.Ejercicio is not
                            // set; only the edit branch fills it.
                            CargaDeImportesVM.Modo = "ALTA";
                            CargaDeImportesVM.TotalSocios = 0;
                            CargaDeImportesVM.TotalExSocios = 0;
                            
                            //Validamos si es la primera vez que se usa este módulo o si es el segundo intento (caso especial)

                            int cantEgresosEjercicioAnteriorCargados = FinanzasBLL.ValidCargaInicial( sesion.Proceso.IdProceso.Value );

                            // A count of zero from ValidCargaInicial selects the initial-load
                            // list. Any other count loads the socios and egresados of the previous
                            // ejercicio instead.
                            if ( cantEgresosEjercicioAnteriorCargados == 0 )
                            {
                                Lista = FinanzasBLL.GetSociosYExSociosCargaInicial();
                            }
                            else
                            {   //traigo los socios y egresados del ejercicio anterior
                                Lista = FinanzasBLL.GetSociosYExSociosEjercicioAnterior( sesion.Proceso.IdProceso.Value );
                            }

                            // Each person lands in exactly one list: SocioEgreso false goes to
                            // Socios and true goes to ExSocios. The edit branch below splits the
                            // same way.
                            foreach (var item in Lista)
                            {
                                if (!item.SocioEgreso)
                                {
                                    CargaDeImportesVM.Socios.Add(item);
                                }
                                else
                                {
                                    CargaDeImportesVM.ExSocios.Add(item);
                                }
                            }
                            break;
                        case ConstantHelpers.ESTADO_PROCESO.RECHAZO_SOCIOS:
                            // In RECHAZO_SOCIOS the saved load is reopened. The whole VM comes
                            // from the BLL, including the IdImporteProceso that is then used to
                            // fetch the per-person amounts.
                            CargaDeImportesVM = FinanzasBLL.GetCargaDeImportes(sesion.Proceso.IdProceso.Value);
                            // Ejercicio holds a year as text, so a stored value Y is shown as [Y -
                            // Y+1]. int.Parse throws on non-numeric text, which lands in the catch
                            // and renders _ErrorCargaVista.
                            ViewBag.Ejercicio = "[" + CargaDeImportesVM.Ejercicio + " - " + (int.Parse(CargaDeImportesVM.Ejercicio) + 1) + "]";
                            CargaDeImportesVM.Modo = "EDICION";
                            var ListaImportes = FinanzasBLL.GetImportesSocios(CargaDeImportesVM.IdImporteProceso);
                            foreach (var item in ListaImportes)
                            {
                                if (!item.SocioEgreso)
                                {
                                    CargaDeImportesVM.Socios.Add(item);
                                }
                                else
                                {
                                    CargaDeImportesVM.ExSocios.Add(item);
                                }
                            }
                            break;
                    }

                    // Both modes share one partial; Modo tells the view whether the later save
                    // should insert or update.
                    return PartialView("_CargaDeImportes", CargaDeImportesVM);
                }
                return PartialView("_CambioEstado");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }
        }
        [HttpPost]
        public JsonResult ValidarDatosExcel(IFormFile file)
        {
            var sesion = ObtenerSesion();
            // Tools.TempMenssage is cleared before the upload is read, including when no file was
            // sent.
            Tools.TempMenssage.Clear();
            IList<QImporteExcelSocios> List_importesSocio = new List<QImporteExcelSocios>();

            if (file != null)
            {
                try
                {
                   // The upload is read into QImporteExcelSocios rows and materialized with ToList
                   // before the join, so any parsing error surfaces inside this try.
                   List<QImporteExcelSocios> listaImportesExcel =
                        Tools.GenericExtraerDatosExcel<QImporteExcelSocios>(file, List_importesSocio).ToList();
                    List<SocioImporteDTO> listaSociosExSocios = FinanzasBLL.GetAllSociosYExSocios();
                    // This is an inner join on PersonaId. Sheet rows whose PersonaId is not among
                    // the socios and ex-socios are dropped, and a PersonaId repeated in the sheet
                    // yields one output row per occurrence. Socio and SocioEgreso come from the
                    // database, Importe from the sheet. Example: sheet rows P1=100 and P9=50, with
                    // only P1 known, give one row, P1 with 100. The join is deferred and runs when
                    // the JSON result is serialized.
                    IEnumerable<SocioImporteDTO> listaLinqs = listaImportesExcel.Join(listaSociosExSocios,
                                                L => L.PersonaId, s => s.PersonaId, (L, s) => new SocioImporteDTO()
                                                {
                                                    PersonaId = L.PersonaId, // el de la izquierda y el de la derecha
                                                    Socio = s.Socio,
                                                    SocioEgreso = s.SocioEgreso,
                                                    Importe = L.Importe
                                                });


                    return Json(new { hasError = true, lista = listaLinqs });
                }
                catch (Exception ex)
                {
                    // Extraction or lookup failures answer 404 with hasError false. A null upload
                    // never enters the try and only reports the missing file.
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al validar los datos del excel.");
                }
            }
            else
            {
                Danger(frmHome, "Debe cargar un archivo.");
            }

            return Json(new { hasError = false });
        }
        /// <summary>
        /// Rebuilds the load view from the validated rows posted back. The same SocioEgreso
        /// predicate builds each list and its total, so the totals always match the rows shown;
        /// socios with 100 and 200 give TotalSocios 300.
        /// </summary>
        public IActionResult CargaImportesDesdeExcel(List<SocioImporteDTO> Lista)
        {
            var CargaDeImportesVM = new CargaDeImportesVM();
            CargaDeImportesVM.Socios = Lista.Where(x => !x.SocioEgreso).ToList();
            CargaDeImportesVM.ExSocios = Lista.Where(x => x.SocioEgreso).ToList();
            CargaDeImportesVM.TotalSocios = Lista.Where(x => !x.SocioEgreso).Sum(item => item.Importe);
            CargaDeImportesVM.TotalExSocios = Lista.Where(x => x.SocioEgreso).Sum(item => item.Importe);          
            return PartialView("_CargaImportesDesdeExcel", CargaDeImportesVM);
        }
        public IActionResult LlenarComboEjercicio(string identif)
        {
            BasicVM basicvm = new BasicVM();
            var sesion = ObtenerSesion();
            try
            {
                List<Basic> lista = new List<Basic>();
                // The result is used as the starting year of the last ejercicio, and 0 is treated
                // as no ejercicio yet.
                int idEjercicio = FinanzasBLL.GetFechaUltimoEjercicio();

                // With no earlier ejercicio the user picks one of the two spans before the current
                // year Y. The options are Y-2, labelled Y-2 - Y-1, and Y-1, labelled Y-1 - Y. Each
                // option's Id is its starting year.
                if (idEjercicio == 0)
                {
                    int i = DateTime.Today.Year;
                    int ini = i - 2;
                    int final = i - 1;
                    lista.Add(new Basic
                    {
                        Id = ini,
                        Descripcion = ini.ToString() + " - " + final.ToString()
                    });
                    lista.Add(new Basic
                    {
                        Id = final,
                        Descripcion = final.ToString() + " - " + i.ToString()
                    });
                }
                else
                {
                    // Otherwise only the ejercicio after the last one is offered: a last ejercicio
                    // starting in year L yields the single option L+1, labelled L+1 - L+2.
                    int siguienteEjerc = idEjercicio + 1;
                    lista.Add(new Basic
                    {
                        Id = siguienteEjerc,
                        Descripcion = siguienteEjerc.ToString() + " - " + (siguienteEjerc + 1).ToString()
                    });
                }

                // identif becomes the field name of the rendered combo, and the placeholder is
                // fixed text.
                basicvm.iLista = lista;
                basicvm.nombre = identif;
                basicvm.placeholder = "Seleccione año...";
            }
            catch (Exception ex)
            {
                // On failure the same partial is still rendered, now with status 404 and a BasicVM
                // whose list, name and placeholder may be unset.
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener las opciones");
            }
            return PartialView("DDLBasicCombo", basicvm);
        }
        // para el modal y el combo
        public IActionResult ModalAgregarSocio()
        {
            return PartialView("_ModalAgregarSocio");
        }
        public JsonResult LlenarComboSociosYExSocios(string q)
        {
            IList<BasicS> data = new List<BasicS>();

            try
            {
                // q is the search text handed to GetSociosYExSocios. The results are wrapped as
                // ArrayStatements, and a failure returns an empty array with status 404.
                data = FinanzasBLL.GetSociosYExSocios(q);
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener los ex/socios");
            }
            return Json(new { ArrayStatements = data.ToArray() }, new JsonSerializerSettings());
        }
        public JsonResult AgregarSocio(string IdPersona)
        {
            try
            {
                // Looks up one person by IdPersona for the add-member modal.
                var socioImporte = FinanzasBLL.GetDataSocioExSocio(IdPersona);
                if (socioImporte != null)
                {
                    // Success is reported under the amounts-screen key and the person is returned
                    // as dataAgregado. A null result is reported under the modal key with hasError
                    // false.
                    Success(frmCargaImportes, "Se añadió correctamente el Socio/ExSocio.");
                    return Json(new { hasError = true, dataAgregado = socioImporte }, new JsonSerializerSettings());
                }
                else
                    Danger(frmModal, "Ocurrio un error.");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmModal, "Error al obtener los registros.");
            }
            return Json(new { hasError = false }, new JsonSerializerSettings());
        }

        public JsonResult GuardarImportes(CargaDeImportesVM de)
        {
            var sesion = ObtenerSesion();
            // The state is checked again at save time; the else branch tells the user another user
            // changed the process. Outside ALTA or RECHAZO_SOCIOS nothing is written.
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.ALTA  || sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.RECHAZO_SOCIOS)
            {
                try
                {
                    // The totals are recomputed from the posted rows so they can be compared with
                    // the totals the user typed.
                    long Totalsocios = de.Socios.Sum(item => item.Importe);
                    long Totalexsocios = de.ExSocios.Sum(item => item.Importe);

                    // Each socio's Porcentaje is its share of the socios total; ex-socios get
                    // none. Amounts of 300 and 700 give 0.3 and 0.7. A zero total with at least
                    // one socio makes the decimal division throw DivideByZeroException, which the
                    // outer catch reports as a load error.
                    foreach (var item in de.Socios)
                    {
                        item.Porcentaje = (decimal)item.Importe / (decimal)Totalsocios;
                    }

                    // Both recomputed sums must equal the typed totals exactly. On any mismatch
                    // nothing is saved and only the mismatch message is queued, although the
                    // percentages above were already set on the posted rows.
                    if (de.TotalSocios == Totalsocios && de.TotalExSocios == Totalexsocios)
                    {
                        // Modo comes back from the view. ALTA inserts through GuardarImportes; any
                        // other value updates through UpdateImportes.
                        if (de.Modo == "ALTA")
                        {
                            if (FinanzasBLL.GuardarImportes(de, sesion.UserID, sesion.Proceso.IdProceso.Value))
                            {
                                Success(frmCargaImportes, "La carga de importes se realizó con éxito. El proceso ha cambiado al estado - Pendiente de aprobación de importes.");
                            }
                            else
                            {
                                Danger(frmCargaImportes, "Ocurrió un error al intentar guardar los importes.");
                            }
                        }
                        else
                        {
                            if (FinanzasBLL.UpdateImportes(de, sesion.UserID, sesion.Proceso.IdProceso.Value))
                            {
                                Success(frmCargaImportes, "La actualización de los datos se realizó con éxito. El proceso ha cambiado al estado - Pendiente de aprobación de importes.");
                            }
                            else
                            {
                                Danger(frmCargaImportes, "Ocurrió un error al intentar actualizar los datos.");
                            }
                        }

                        // The recipient is the admin user name from AppSettings:SOCIO_ADMIN_USER,
                        // decrypted by GeneralBLL.Desencriptar and joined with the fixed mail
                        // domain. A mail failure is logged and reported but does not change the
                        // JSON result.
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            q.Destinatarios = GeneralBLL.Desencriptar(_configuration.GetValue<string>("AppSettings:SOCIO_ADMIN_USER")) + "@empresa.example";
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "La carga de importes ya fué realizada. El proceso ha cambiado al estado -> Pendiente de Aprobación de Importes";
                            Tools.SendMail(q);
                            Success(frmCargaImportes, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex)
                        {
                            Tools.GrabarErrorLog(ex);
                            Danger(frmCargaImportes, "Ocurrió un error en el envío del mail.");
                        }
                        return Json(new { hasError = true }, new JsonSerializerSettings());
                    }
                    else
                    {
                        Danger(frmCargaImportes, "La sumatoria de los importes no coincide con el total ingresado de socios/ex-socios.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmCargaImportes, "Ocurrió un error en la carga de importes.");
                }
            }
            else
            {
                Danger(frmCargaImportes, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false }, new JsonSerializerSettings());
        }

        // VALIDACION INICIAL - ESTADO 6 | Bonos/retiros cargados OR Estado 9 | Cálculos iniciales rechazados
        public IActionResult ValidacionCalculosIniciales()
        {
            try
            {
                var sesion = ObtenerSesion();
                var vm = new ValidacionCalculosInicialesVM();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                // Only CARGA_BONOS_RETIROS and RECHAZO_VALOR_INICIAL open this screen. The first
                // computes the saldos fresh; the second reloads what was saved, together with its
                // review note.
                if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.CARGA_BONOS_RETIROS || sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.RECHAZO_VALOR_INICIAL)
                {
                    if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.CARGA_BONOS_RETIROS)
                    {
                        vm.Modo = "BonosRetiroCargados";
                        //OBTENEMOS LOS IMPUESTOS Y RETENCIONES DESDE MECANUS
                        long impuestos = 0, retenciones = 0;
                        // The balances are fetched for the process's starting ejercicio, and
                        // exactly two entries are required. Index 0 is taken as impuestos and
                        // index 1 as retenciones. Any other count stops at a message view before
                        // anything is computed.
                        List<DatosMecanusDTO> listaSaldoMecanus = FinanzasBLL.GetDatosMecanus(sesion.Proceso.EjercicioDesde.Value);
                        if(listaSaldoMecanus.Count == 2)
                        {
                            // Math.Round without a mode rounds half to even, so a saldo of 2.5
                            // becomes 2 and 3.5 becomes 4 before the cast to long.
                            impuestos = (long)Math.Round(listaSaldoMecanus[0].Saldo);
                            retenciones = (long)Math.Round(listaSaldoMecanus[1].Saldo);
                        }
                        else
                        {
                            ViewBag.Mensaje = "No se pudieron obtener los impuestos y retenciones desde Mecanus, por favor vuelva a intentarlo mas tarde o contacte al administrador.";
                            return PartialView("_ErrorCargaVistaMensaje");
                        }
                        //CONTINUAMOS
                        var ListaCalcInic = FinanzasBLL.GetCalculosIniciales(sesion.Proceso.IdProceso.Value);
                        vm.Socios = ListaCalcInic.Where(x => !x.SocioEgreso).ToList();
                        vm.ExSocios = ListaCalcInic.Where(x => x.SocioEgreso).ToList();

                        // Only socios with a Porcentaje receive a share of the totals: impuestos
                        // of 1000000 at 0.25 give ImpuestosM 250000. A null Porcentaje leaves
                        // ImpuestosM and RetencionesM as GetCalculosIniciales returned them.
                        foreach(SocioImporteDTO item in vm.Socios)
                        {
                            if (item.Porcentaje != null)
                            {
                                item.ImpuestosM = (long)Math.Round(impuestos * item.Porcentaje.Value);
                                item.RetencionesM = (long)Math.Round(retenciones * item.Porcentaje.Value);
                            }
                            // Example: Importe 500000, Retiro 50000, Bono 20000, ImpuestosM
                            // 250000, RetencionesM 30000 and AjusteEjercicioAnterior 0 give
                            // SaldoInicial 150000.
                            item.SaldoInicial = item.Importe - item.Retiro - item.Bono - item.ImpuestosM - item.RetencionesM - item.AjusteEjercicioAnterior;
                        }
                        // Ex-socios receive no share of impuestos or retenciones here. Their saldo
                        // uses the ImpuestosM and RetencionesM values loaded by
                        // GetCalculosIniciales.
                        foreach (SocioImporteDTO item in vm.ExSocios)
                        {
                            item.SaldoInicial = item.Importe - item.Retiro - item.Bono - item.ImpuestosM - item.RetencionesM - item.AjusteEjercicioAnterior;
                        }
                    }
                    else
                    {
                        // Rejected mode shows the saved values and the NotaRevision text instead
                        // of recomputing anything.
                        vm.Modo = "CalculosInicialesRechazados";
                        vm.NotaRevision = FinanzasBLL.GetNotaRevisionCalculosIniciales(sesion.Proceso.IdProceso.Value);
                        var ListaSocios = FinanzasBLL.GetValoresInicialesCargados(sesion.Proceso.IdProceso.Value);
                        vm.Socios = ListaSocios.Where(x => !x.SocioEgreso).ToList();
                        vm.ExSocios = ListaSocios.Where(x => x.SocioEgreso).ToList();
                    }
                    return PartialView("_ValidacionCalculosIniciales", vm);
                }
                // A process in any other state gets the state-change partial rather than the form.
                return PartialView("_CambioEstado");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }
        }
        /// <summary>
        /// All four values arrive as strings. Impuestos and Retenciones go through long.Parse, so
        /// they must be plain integer strings, and this action has no catch of its own.
        /// </summary>
        public IActionResult ModalEdicionImpuestosRetenciones(string IdSocio, string EsSocio, string Impuestos, string Retenciones)
        {
            QEdicionImpuestosRetenciones data = new QEdicionImpuestosRetenciones();
            data.IdSocio = IdSocio;
            data.EsSocio = EsSocio;
            data.Impuestos = long.Parse(Impuestos);
            data.Retenciones = long.Parse(Retenciones);
            return PartialView("_ModalEdicionImpuestosRetenciones", data);
        }
        public IActionResult ModalRechazarBonosRetiros()
        {
            return PartialView("_ModalRechazarBonosRetiros");
        }
        public JsonResult RechazarBonosRetiros(string NotaRevision)
        {
            var sesion = ObtenerSesion();
            // Rejection is accepted only in CARGA_BONOS_RETIROS, not in RECHAZO_VALOR_INICIAL,
            // although the screen opens in both states.
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.CARGA_BONOS_RETIROS)
            {
                try
                {
                    if (FinanzasBLL.RechazarBonosRetiros(NotaRevision, sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmHome, "Los importes fueron rechazados correctamente.El proceso cambió de estado.");
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            // Rejections notify the RRHH addresses from GeneralBLL.GetEmailsRRHH,
                            // while the forward steps in this controller mail the admin user.
                            q.Destinatarios = GeneralBLL.GetEmailsRRHH();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "La carga de Bonos/Retiros fueron rechazados. <br/> El proceso ha cambiado al estado -> Bonos-Retiros Rechazados.";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex)
                        {
                            Tools.GrabarErrorLog(ex);
                            Danger(frmHome, "Ocurrió un error en el envío del mail.");
                        }
                        return Json(new { hasError = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al rechazar los Bonos/Retiros.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al rechazar los Bonos/Retiros.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
        public JsonResult GuardarValoresIniciales(QValoresIniciales Data)
        {
            var sesion = ObtenerSesion();
            int cantSociosModif = 0;
            int cantExSociosModif = 0;
            //CARGA INICIAL
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.CARGA_BONOS_RETIROS || sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.RECHAZO_VALOR_INICIAL)
            {
                try
                {
                    if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.CARGA_BONOS_RETIROS)
                    {
                        // A row counts as modified when SaldoInicialModif is non-null, and the
                        // counts choose the next state. With no modified rows the process goes to
                        // CALCULOS_INICIALES_VALIDADOS without a mail. One modified row in either
                        // list sends it to CALCULOS_INICIALES_MODIFICADOS and mails the admin.
                        cantSociosModif = Data.Socios.Where(a => a.SaldoInicialModif != null).Count();
                        cantExSociosModif = Data.ExSocios.Where(a => a.SaldoInicialModif != null).Count();

                        if (cantSociosModif == 0 && cantExSociosModif == 0)
                        {
                            // The target state is passed into the same GuardarValoresIniciales
                            // call; only the constant differs between the two branches.
                            if (FinanzasBLL.GuardarValoresIniciales(Data, sesion.UserID, ConstantHelpers.ESTADO_PROCESO.CALCULOS_INICIALES_VALIDADOS, sesion.Proceso.IdProceso.Value))
                            {
                                Success(frmHome, "Los datos se guardaron correctamente. El proceso cambió de estado.");
                                return Json(new { hasError = true });
                            }
                            else
                            {
                                Danger(frmHome, "Ocurrió un error al intentar guardar los datos.");
                            }
                        }
                        else
                        {
                            if (FinanzasBLL.GuardarValoresIniciales(Data, sesion.UserID, ConstantHelpers.ESTADO_PROCESO.CALCULOS_INICIALES_MODIFICADOS, sesion.Proceso.IdProceso.Value))
                            {
                                Success(frmHome, "Los datos se guardaron correctamente. El proceso cambió de estado.");
                                //EN ESTE CASO EL VALOR INICIAL CAMBIÓ Y DEBEMOS NOTIFICAR A SOCIOADMIN 
                                try
                                {
                                    QEmail q = new QEmail();
                                    q.DestinatariosCopia = "";
                                    q.Destinatarios = GeneralBLL.Desencriptar(_configuration.GetValue<string>("AppSettings:SOCIO_ADMIN_USER")) + "@empresa.example";
                                    q.Subject = "El proceso ha cambiado de estado.";
                                    q.Contenido = "Los calculos iniciales fueron modificados. El proceso ha cambiado al estado -> Cálculos Iniciales Modificados";
                                    Tools.SendMail(q);
                                    Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                                }
                                catch (Exception ex)
                                {
                                    Tools.GrabarErrorLog(ex);
                                    Danger(frmHome, "Ocurrió un error en el envío del mail.");
                                }
                                return Json(new { hasError = true });
                            }
                            else
                            {
                                Danger(frmHome, "Ocurrió un error al intentar guardar los datos.");
                            }
                        }
                    }
                    else
                    {
                        // After a rejection, at least one saldo must be modified. An unchanged
                        // submission is refused with a message and nothing is saved.
                        cantSociosModif = Data.Socios.Where(a => a.SaldoInicialModif != null).Count();
                        cantExSociosModif = Data.ExSocios.Where(a => a.SaldoInicialModif != null).Count();
                        //uso el mismo procedimiento porque necesito que siga por los saldos modificados y obtenga la nota de revisión
                        if (cantSociosModif != 0 || cantExSociosModif != 0)
                        {
                            // GuardarValoresInicialesModificados always receives
                            // CALCULOS_INICIALES_MODIFICADOS here, because reaching this branch
                            // requires a modified row.
                            if (FinanzasBLL.GuardarValoresInicialesModificados(Data, sesion.UserID, ConstantHelpers.ESTADO_PROCESO.CALCULOS_INICIALES_MODIFICADOS, sesion.Proceso.IdProceso.Value))
                            {
                                Success(frmHome, "Los datos se guardaron correctamente. El proceso cambió de estado.");
                                //EN ESTE CASO EL VALOR INICIAL CAMBIÓ Y DEBEMOS NOTIFICAR A SOCIOADMIN 
                                try
                                {
                                    QEmail q = new QEmail();
                                    q.DestinatariosCopia = "";
                                    q.Destinatarios = GeneralBLL.Desencriptar(_configuration.GetValue<string>("AppSettings:SOCIO_ADMIN_USER")) + "@empresa.example";
                                    q.Subject = "El proceso ha cambiado de estado.";
                                    q.Contenido = "Los calculos iniciales fueron modificados. El proceso ha cambiado al estado -> Cálculos Iniciales Modificados";
                                    Tools.SendMail(q);
                                    Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                                }
                                catch (Exception ex)
                                {
                                    Tools.GrabarErrorLog(ex);
                                    Danger(frmHome, "Ocurrió un error en el envío del mail.");
                                }
                                return Json(new { hasError = true });
                            }
                            else
                            {
                                Danger(frmHome, "Ocurrió un error al intentar guardar los datos.");
                            }
                        }
                        else
                        {
                            Danger(frmHome, "Para guardar los datos debe primero debe modificar el/los campo/s solicitado/s.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch logs and reports the error but leaves the response status
                    // unchanged, unlike the other saves here, which set 404.
                    Tools.GrabarErrorLog(ex);
                    Danger(frmHome, "Error al guardar los datos de los cálculos iniciales.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
        // PARA LOS COMBOS A LA HORA DE SELECCIONAR EL PERIODO DE DISTRIBUCION EN PREL. PROVISORIA Y AJUSTE POR EJ.
        public IActionResult LlenarComboMes(string identif)
        {
            BasicVM basicvm = new BasicVM();
            var sesion = ObtenerSesion();
            try
            {
                List<Basic> lista = new List<Basic>();
                // A null result is treated as no iteration yet; otherwise Anio and Mes give the
                // month of the latest iteration.
                DateCombo Data = FinanzasBLL.GetMesUltimaIteracionProceso(sesion.Proceso.IdProceso.Value);

                if (Data == null) // SI NO SE HIZO NINGUNA ITERACION AUN,TOMAMOS LA FECHA ACTUAL
                {
                    // Range(-1, 7) gives offsets -1 through 5, so the list runs from last month to
                    // five months ahead; in March that is February through August. Month names use
                    // the es-ES culture whatever the server culture is.
                    lista = Enumerable.Range(-1, 7).Select(i => DateTime.Now.AddMonths(i))
                                                   .Select(date => new Basic { Id = date.Month, Descripcion = date.ToString("MMMM", new System.Globalization.CultureInfo("es-ES")) }).ToList();
                }
                else // SI TIENE ALGUNA ITERACION,TOMAMOS LA FECHA DE LA ULTIMA.
                {
                    // From the last iteration's month the list covers seven months including that
                    // month. Id holds only the month number, so a span crossing the year end
                    // restarts low: starting in November gives 11, 12, 1, 2, 3, 4, 5.
                    DateTime fechaCargada = new DateTime((int)Data.Anio, (int)Data.Mes, 1);
                    lista = Enumerable.Range(0, 7).Select(i => fechaCargada.AddMonths(i))
                                                   .Select(date => new Basic { Id = date.Month, Descripcion = date.ToString("MMMM", new System.Globalization.CultureInfo("es-ES")) }).ToList();
                }
                basicvm.iLista = lista;
                basicvm.nombre = identif;
                basicvm.placeholder = "Seleccione mes...";
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener las opciones");
            }
            return PartialView("DDLBasicCombo", basicvm);
        }
        public IActionResult CargaImpuestosEstimados()
        {
            try
            {
                var sesion = ObtenerSesion();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                var vm = new CargaImpuestosEstimadosVM();

                //CONTROL ULTIMA DISTRIBUCIÓN [si es la ultima fuerza el modo Solo lectura]
                var ListaAvance = GeneralBLL.ObtenerAvanceDistribucion(sesion.Proceso.IdProceso.Value);
                // When the amounts assigned across iterations reach the ejercicio total, the
                // screen opens read-only through ViewBag.FinDistribucion with an empty VM.
                // Iterations of 600000 and 400000 against a total of 1000000 end the distribution.
                // The total is read from the first avance row only.
                if (ListaAvance.Count > 0)
                {
                    long totalSocios = ListaAvance.Sum(x => x.TotalSociosIteraciones);
                    long totalSociosDisponibles = ListaAvance.First().TotalSociosEjercicio;
                    if (totalSocios >= totalSociosDisponibles)
                    {
                        ViewBag.FinDistribucion = true;
                        return PartialView("_CargaDeImpuestosEstimados", vm);
                    }
                }

                //CONTROL DE ESTADOS [con esto ya me aseguro que si es la fin de la distribución no llega aca]
                if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.CALCULOS_INICIALES_VALIDADOS
                    || (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion >= (int)enumEstadoIteracion.FechaPagoIngresada))
                {
                    // Reaching this point needs CALCULOS_INICIALES_VALIDADOS, or EN_ITERACION with
                    // an iteration state at or after FechaPagoIngresada in the numeric order of
                    // enumEstadoIteracion.
                    var ListaSocios = FinanzasBLL.GetImpuestosEstimados(sesion.Proceso.IdProceso.Value);

                    var ListaReciboIterAct = FinanzasBLL.GetIteracionProcesoActual(sesion.Proceso.IdProceso.Value);
                    var ListaReciboIterAnt = FinanzasBLL.GetIteracionProcesoAnterior(sesion.Proceso.IdProceso.Value);
                 
                    // RECIBO DE LA ITERACION ACTUAL #USO VALOR INICIAL
                    if (ListaReciboIterAct.Count > 0)
                    {
                        // DistribucionTotal is overwritten with the pesos of every
                        // current-iteration receipt for the person. With no current receipts the
                        // loop is skipped and the BLL value stays.
                        foreach(SocioImpuestosDTO item in ListaSocios)
                        {
                            item.DistribucionTotal = ListaReciboIterAct.Where(i => i.IdPersona == item.IdPersona).Sum(i => i.ImportePesos);
                        }
                    }
                    // RECIBO DE LA ULTIMA ITERACION [SIEMPRE LO VALIDO PORQUE YA PASO TODOS LOS CONTROLES IMPORTANTES,CUANDO NO TIENE]
                    if (ListaReciboIterAnt.Count() > 0)
                    {
                        // Receipts of earlier iterations are added on top, so current receipts of
                        // 100000 and earlier ones of 250000 give a DistribucionTotal of 350000.
                        foreach (SocioImpuestosDTO item in ListaSocios)
                        {
                            item.DistribucionTotal = item.DistribucionTotal + ListaReciboIterAnt.Where(i => i.IdPersona == item.IdPersona).Sum(i => i.ImportePesos);
                        }
                    }
                    // SALDO PARCIAL
                    foreach (SocioImpuestosDTO item in ListaSocios)
                    {
                        // The partial saldo is the initial saldo minus everything already
                        // distributed and every tax item. SaldoInicial 1000000, DistribucionTotal
                        // 350000, ImporteGanancias 100000 and the rest 0 give 550000.
                        item.SaldoParcial = item.SaldoInicial - (item.DistribucionTotal +  item.ImporteGanancias + item.ImporteBienesPersonales + item.ImporteSaldoDDJJBienes + item.ImporteSaldoDDJJGanancias + item.ImporteSaldoDDJJCedular + item.ImporteImpuestoCedular);
                    }

                    //RECORRIDO PARA OBTENER LOS PORCENTAJES
                    long totalSaldoParcial = ListaSocios.Sum(item => item.SaldoParcial);

                    //y necesito mostrarlo con mas decimales en el porcentaje
                    foreach(SocioImpuestosDTO item in ListaSocios)
                    {
                        // Multiplying by 100 and dividing by 100 cancel out, so this is
                        // SaldoParcial over the total as a decimal fraction: 550000 of 2200000
                        // gives 0.25. A zero total throws DivideByZeroException and renders
                        // _ErrorCargaVista.
                        item.DistribucionParcial = (((decimal)item.SaldoParcial * 100) / totalSaldoParcial) / 100;
                    }

                    vm.Socios = ListaSocios.Where(x => !x.SocioEgreso).ToList();
                    vm.ExSocios = ListaSocios.Where(x => x.SocioEgreso).ToList();

                    return PartialView("_CargaDeImpuestosEstimados", vm);
                }
                return PartialView("_CambioEstado");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }
        }
        public JsonResult GuardarImpuestosEstimados(CargaImpuestosEstimadosVM cvm)
        {
            var sesion = ObtenerSesion();

            // The save uses the same state gate that opens the estimated-taxes screen.
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.CALCULOS_INICIALES_VALIDADOS
                    || (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion >= (int)enumEstadoIteracion.FechaPagoIngresada))
            {
                try
                {
                    if (FinanzasBLL.GuardarImpuestosEstimados(cvm, sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmHome, "Se guardo correctamente los datos.");
                        return Json(new { hasError = true });
                    }
                    // A false result from the BLL reaches this line and gives the same message as
                    // an exception, but without the 404 status.
                    Danger(frmHome, "Ocurrió un error en el guardado de los impuestos.");
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Ocurrió un error en el guardado de los impuestos.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
        public IActionResult CargaDeValorDistribucionIteracion()
        {
            try
            {
                var sesion = ObtenerSesion();
                // Needs process state EN_ITERACION with the iteration in ALTA or RECHAZADA.
                if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION
                    && (sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.ALTA || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RECHAZADA) )
                {
                    var vm = new CargaDeValorDistribucionIteracionVM();
                    ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                    IList<AvanceDistribucionDTO> ListaAvance = FinanzasBLL.GetAvanceDistribucion(sesion.Proceso.IdProceso.Value);
                    long restanteDisponible = 0;
                    // Restante is what is left to distribute: the ejercicio total minus everything
                    // assigned in iterations, so 1000000 minus 400000 gives 600000. Only the first
                    // row's TotalSociosIteraciones decides the branch. When it is zero, the full
                    // ejercicio total is offered; with no rows at all, 0 is offered.
                    if (ListaAvance.Count > 0 && ListaAvance.First().TotalSociosIteraciones > 0)
                    {
                        long totalTotalSocIteraciones = ListaAvance.Sum(x => x.TotalSociosIteraciones);
                        long totalTotalSocEjercicio = ListaAvance.First().TotalSociosEjercicio;

                        restanteDisponible = totalTotalSocEjercicio - totalTotalSocIteraciones;
                    }
                    else
                    {
                        restanteDisponible= ListaAvance.FirstOrDefault()?.TotalSociosEjercicio ?? 0;

                    }
                    switch (sesion.Iteracion.IdEstadoIteracion)
                    {
                        case ConstantHelpers.ESTADO_ITERACION.ALTA:
                            vm.Modo = "ALTA";
                            // A new iteration defaults to pesos and the current exchange rate, and
                            // its per-person rows come from the iteration's percentages.
                            vm.TipoCambio = FinanzasBLL.GetTipoCambioActual();
                            vm.TipoDistribucionPesos = true;
                            vm.Restante = restanteDisponible;
                            var lista = FinanzasBLL.GetPorcentajesSocios(sesion.Iteracion.IdIteracion.Value);
                            vm.Socios = lista.Where(x => !x.SocioEgreso).ToList();
                            vm.ExSocios = lista.Where(x => x.SocioEgreso).ToList();
                            break;
                        case ConstantHelpers.ESTADO_ITERACION.RECHAZADA:
                            // A rejected iteration reloads its saved distribution whole, then
                            // overrides Modo and Restante. Its IdDistribucionIteracion fetches the
                            // per-person rows.
                            vm = FinanzasBLL.GetDistribucionIteracion(sesion.Iteracion.IdIteracion.Value);
                            vm.Modo = "EDICION";
                            vm.Restante = restanteDisponible;
                            var listaPorSocios = FinanzasBLL.GetDistribucionIteracionBySocios(vm.IdDistribucionIteracion);
                            vm.Socios = listaPorSocios.Where(x => !x.SocioEgreso).ToList();
                            vm.ExSocios = listaPorSocios.Where(x => x.SocioEgreso).ToList();
                            break;
                    }

                    return PartialView("_CargaDelValorDistribucionIteracion", vm);
                }
                return PartialView("_CambioEstado");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }
        }
        public JsonResult GuardarDistribucionIteracion(CargaDeValorDistribucionIteracionVM vm)
        {
            var sesion = ObtenerSesion();
            bool respuesta = false;
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION 
                && (sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.ALTA || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RECHAZADA))
            {
                try
                {
                    // Restante comes back inside the posted VM, as filled by the screen action. An
                    // amount equal to it is accepted; anything above it is refused without saving.
                    if (vm.ImporteDistribucionSociosPesos <= vm.Restante)
                    {
                        // Modo ALTA inserts a new distribution; any other value edits the rejected
                        // one.
                        if(vm.Modo == "ALTA")
                        {
                            respuesta = FinanzasBLL.GuardarDistribucionIteracionAlta(vm, sesion.Proceso.IdProceso.Value, sesion.Iteracion.IdIteracion.Value, sesion.UserID);
                        }
                        else
                        {
                            respuesta = FinanzasBLL.GuardarDistribucionIteracionEdicion(vm, sesion.Proceso.IdProceso.Value, sesion.Iteracion.IdIteracion.Value, sesion.UserID);
                        }
                        if (respuesta)
                        {
                            Success(frmHome, "Se guardaron correctamente los datos.");
                            try
                            {
                                QEmail q = new QEmail();
                                q.DestinatariosCopia = "";
                                q.Destinatarios = GeneralBLL.Desencriptar(_configuration.GetValue<string>("AppSettings:SOCIO_ADMIN_USER")) + "@empresa.example";
                                q.Subject = "El proceso ha cambiado de estado.";
                                q.Contenido = "La carga de distribución por iteración ya fué realizada. La iteración del proceso ha cambiado al estado -> Importe Iteración Pendiente de Aprobación";
                                Tools.SendMail(q);
                                Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                            }
                            catch (Exception ex)
                            {
                                Tools.GrabarErrorLog(ex);
                                Danger(frmHome, "Ocurrió un error en el envío del mail.");
                            }

                            return Json(new { hasError = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al intentar guardar los datos.");
                        }
                    }
                    else
                    {
                        Danger(frmHome, "El monto ingresado no debe superar al monto restante.Por favor verifique los datos nuevamente.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Ocurrió un error en el guardado de los datos.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
        public IActionResult ValidacionDistribucion()
        {
            try
            {
                var sesion = ObtenerSesion();
                // These iteration values are read before the state check. A null Mes, ImporteBruto
                // or NroIteracion makes .Value throw and renders _ErrorCargaVista. The month name
                // follows the current culture, and the amount uses N0, with group separators and
                // no decimals.
                ViewBag.MesIteracion = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(sesion.Iteracion.Mes.Value);
                ViewBag.MontoDistribucion = "$ " + sesion.Iteracion.ImporteBruto.Value.ToString("N0"); 
                ViewBag.NroIteracion = sesion.Iteracion.NroIteracion.Value;

                var vm = new ValidacionDistribucionIteracionVM();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                // Only the three pending-approval iteration states open the validation view.
                if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION
                    && (sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RETENCIONES_PENDIENTES_DE_APROBACION
                    || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.GASTOS_CORREGIDOS_PENDIENTES_DE_APROBACION
                    || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RETENCIONES_CORREGIDAS_PENDIENTES_DE_APROBACION))
                {
                    vm.enPesos = sesion.Iteracion.EsDistribucionEnPesos.Value;
                    var ListaReporte = FinanzasBLL.GetDistribucionFinalIteracion(sesion.Iteracion.IdIteracion.Value);

                    //PRE-CALCULO
                    if (vm.enPesos)
                    {
                        // In pesos, travel expenses and retenciones are both subtracted: 500000 -
                        // 20000 - 30000 gives ImporteFinal 450000.
                        foreach (SocioDistribucionIteracionDTO item in ListaReporte)
                        {
                            item.ImporteFinal = item.ImportePesos - item.GastosViajesPesos - item.RetencionesPesos;
                        }
                    }
                    else
                    {
                        foreach(SocioDistribucionIteracionDTO item in ListaReporte)
                        {
                            // In dollars only retenciones are subtracted, since this calculation
                            // reads no dollar travel expenses.
                            item.ImporteFinal = item.ImporteDolares - item.RetencionesDolares;
                        }
                    }

                    // ListaOriginal keeps the unsplit list alongside the two filtered ones.
                    vm.ListaOriginal = ListaReporte;
                    vm.Socios = ListaReporte.Where(x => !x.SocioEgreso).ToList();
                    vm.ExSocios = ListaReporte.Where(x => x.SocioEgreso).ToList();

                    //SOCIOS                    
                    vm.TotalSociosPorcentaje = vm.Socios.Sum(item => item.Porcentaje);
                    vm.TotalExSociosPorcentaje = vm.ExSocios.Sum(item => item.Porcentaje);
                    vm.TotalGeneralPorcentaje = vm.TotalSociosPorcentaje + vm.TotalExSociosPorcentaje;
                    
                    // The final totals are summed after ImporteFinal was set above, so they follow
                    // the chosen currency.
                    vm.TotalSociosFinal = vm.Socios.Sum(item => item.ImporteFinal);
                    vm.TotalExSociosFinal = vm.ExSocios.Sum(item => item.ImporteFinal);
                    vm.TotalGeneralFinal = vm.TotalSociosFinal + vm.TotalExSociosFinal;


                    // The parcial and retenciones totals follow the currency. The gastos totals
                    // are assigned only in pesos, so in dollars TotalGeneralGastos adds gastos
                    // fields this action never set.
                    if (vm.enPesos)
                    {
                        vm.TotalSociosParcial = vm.Socios.Sum(item => item.ImportePesos);
                        vm.TotalSociosGastos = vm.Socios.Sum(item => item.GastosViajesPesos);
                        vm.TotalSociosRetenciones = vm.Socios.Sum(item => item.RetencionesPesos);

                        //EGRESADOS
                        vm.TotalExSociosParcial = vm.ExSocios.Sum(item => item.ImportePesos);
                        vm.TotalExSociosGastos = vm.ExSocios.Sum(item => item.GastosViajesPesos);
                        vm.TotalExSociosRetenciones = vm.ExSocios.Sum(item => item.RetencionesPesos);                        
                    }
                    else
                    {
                        vm.TotalSociosParcial = vm.Socios.Sum(item => item.ImporteDolares);
                        vm.TotalSociosRetenciones = vm.Socios.Sum(item => item.RetencionesDolares);

                        //EGRESADOS
                        vm.TotalExSociosParcial = vm.ExSocios.Sum(item => item.ImporteDolares);
                        vm.TotalExSociosRetenciones = vm.ExSocios.Sum(item => item.RetencionesDolares);
                    }
                    vm.TotalGeneralParcial = vm.TotalSociosParcial + vm.TotalExSociosParcial;
                    
                    vm.TotalGeneralGastos = vm.TotalSociosGastos + vm.TotalExSociosGastos;
                    vm.TotalGeneralRetenciones = vm.TotalSociosRetenciones + vm.TotalExSociosRetenciones;

                    return PartialView("_ValidacionDistribucion", vm);
                }
                return PartialView("_CambioEstado");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }
        }
        public IActionResult ModalRechazarDistribucion()
        {
            return PartialView("_ModalRechazarDistribucion");
        }
        public JsonResult RechazarDistribucion(string NotaRevision, bool rechazoGastos, bool rechazoRetenciones)
        {
            var sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION 
                && (sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RETENCIONES_PENDIENTES_DE_APROBACION || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.GASTOS_CORREGIDOS_PENDIENTES_DE_APROBACION
                    || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RETENCIONES_CORREGIDAS_PENDIENTES_DE_APROBACION))
            {
                try
                {
                    string message = string.Empty;
                    // The mail label is chosen by later checks overriding earlier ones. Gastos
                    // alone gives Gastos de Viajes, retenciones alone gives Retenciones, and both
                    // give the combined label. With neither flag set the label stays empty in the
                    // mail text.
                    if (rechazoGastos)
                    {
                        message = "Gastos de Viajes";
                    }
                    if (rechazoRetenciones)
                    {
                        message = "Retenciones";
                    }
                    // The & operator on two bools evaluates both sides and gives the same result
                    // as && here.
                    if(rechazoGastos & rechazoRetenciones)
                    {
                        message = "Gastos de Viajes y Retenciones";
                    }

                    // Both flags go to the BLL together with the note. The label above only shapes
                    // the mail text.
                    if (FinanzasBLL.RechazarGastosRetenciones(NotaRevision, sesion.Iteracion.IdIteracion.Value, sesion.UserID, rechazoGastos, rechazoRetenciones))
                    {
                        Success(frmHome, "Los gastos/retenciones fueron rechazados correctamente. El proceso cambió de estado.");
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            q.Destinatarios = GeneralBLL.GetEmailsRRHH();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "La carga de " + message + " para la iteración fueron rechazados. <br/> El proceso ha cambiado al estado -> " + message + " Rechazados.";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex)
                        {
                            Tools.GrabarErrorLog(ex);
                            Danger(frmHome, "Ocurrió un error en el envío del mail.");
                        }

                        return Json(new { hasError = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al rechazar los gastos/retenciones.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al rechazar los gastos/retenciones.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
        public JsonResult AprobarDistribucion(List<SocioDistribucionIteracionDTO> lista)
        {
            var sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.EN_ITERACION
                && (sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RETENCIONES_PENDIENTES_DE_APROBACION || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.GASTOS_CORREGIDOS_PENDIENTES_DE_APROBACION
                    || sesion.Iteracion.IdEstadoIteracion == ConstantHelpers.ESTADO_ITERACION.RETENCIONES_CORREGIDAS_PENDIENTES_DE_APROBACION))
            {
                try
                {
                    // The posted list is approved with the session iteration and its currency
                    // flag. A false result skips both mails and falls through to hasError false
                    // without adding a message.
                    if (FinanzasBLL.AprobacionDistribucion(lista, sesion.Iteracion.IdIteracion.Value, sesion.UserID, sesion.Iteracion.EsDistribucionEnPesos.Value))
                    {
                        Success(frmHome, "La distribución para la iteración fue aprobada. El proceso ha cambiado de estado.");
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            q.Destinatarios = GeneralBLL.GetEmailsRRHH();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "La distribución para la iteración fue aprobada. <br/> El proceso ha cambiado al estado -> Distribución Aprobada";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex)
                        {
                            Tools.GrabarErrorLog(ex);
                            Danger(frmHome, "Ocurrió un error en el envío del mail a RRHH.");
                        }

                        // envio email a contaduria
                        if (sesion.Iteracion.EsDistribucionEnPesos == true)
                        {
                            try
                            {
                                int year = sesion.Proceso.EjercicioDesde.Value;
                                int yearPlus = sesion.Proceso.EjercicioDesde.Value + 1;

                                QEmail emailCont = new QEmail();
                                emailCont.DestinatariosCopia = "";
                                // This recipient comes from AppSettings:EMAIL_CONTADURIA after
                                // decryption and is used as it is, without appending a domain.
                                emailCont.Destinatarios = GeneralBLL.Desencriptar(_configuration.GetValue<string>("AppSettings:EMAIL_CONTADURIA"));
                                emailCont.Subject = "Gastos de Viajes";
                                // The ejercicio is written as its starting year and the next year.
                                // Mes prints as a month number, not a name.
                                emailCont.Contenido = "A continuación se detallan los gastos de viajes para la iteración nro " + sesion.Iteracion.NroIteracion.ToString() + " del mes " + sesion.Iteracion.Mes.ToString() + " del ejercicio " + year.ToString() + "-" + yearPlus.ToString() + ".<br/><br/>";

                                // One line per non-egresado person: PersonaId, then the pesos
                                // travel expenses formatted N0, each line ending in an HTML line
                                // break.
                                foreach (SocioDistribucionIteracionDTO item in lista)
                                {
                                    if (!item.SocioEgreso)
                                    {
                                        emailCont.Contenido += item.PersonaId + " - $ " + item.GastosViajesPesos.ToString("N0") + "<br/>";
                                    }
                                }

                                // This mail uses SendMailAlways, while every other mail in this
                                // controller uses SendMail.
                                Tools.SendMailAlways(emailCont);
                                Success(frmHome, "Se le envió un mail a contaduría con los gastos de viajes correctamente.");
                            }
                            catch (Exception ex)
                            {
                                Tools.GrabarErrorLog(ex);
                                Danger(frmHome, "Ocurrió un error en el envío del mail a contaduría.");
                            }
                        }

                        return Json(new { hasError = true });
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al aprobar la distribución.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
        public IActionResult CargaAjustesEjercicio()
        {
            // The session read and the state check sit outside any try, so failures there do not
            // become _ErrorCargaVista.
            var sesion = ObtenerSesion();
            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
            var vm = new CargaAjustesEjercicioVM();
            // AJUSTES_PENDIENTES loads as ALTA and RECHAZO_AJUSTES as EDICION. Both need
            // CierreImpuestosReales set; otherwise a message view explains that the real-tax load
            // was not closed.
            if(sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.AJUSTES_PENDIENTES || sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.RECHAZO_AJUSTES)
            {
                if (sesion.Proceso.CierreImpuestosReales)
                {
                    try
                    {
                        //PRIMERO USAMOS IMPUESTOS REALES, PARA TENER LA LISTA DE SOCIOS Y SUS DDJJ, A MEDIDA Q RECORRO LA MISMA CALCULO EL IMPUESTO PARCIAL, LUEGO EL FINAL
                        string idPersonaAnterior = "";
                        // This list can hold several rows per person, and the loop below folds
                        // them into one ajuste entry per person.
                        var listaImpReal = IndependienteBLL.GetImpuestosRealesByIdProceso(sesion.Proceso.IdProceso.Value);
                        // AHORA NECESITO OBTENER SALDO INICIAL + IMPORTE DISTRIBUCION, TODO PARA PODER CALCULAR EL SALDO FINAL 
                        var listaImporteSaldoInicial = IndependienteBLL.GetSaldoInicialAndTotalDistribuido(sesion.Proceso.IdProceso.Value);

                        var listaDataAjustes = new List<AjusteEjercicioDTO>();
                        if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.AJUSTES_PENDIENTES) // VOY AL MODO ALTA
                        {
                            vm.Modo = "ALTA";
                        }
                        else //VOY A MODO EDICION
                        {
                            vm.Modo = "EDICION";
                            // In EDICION, IdAjuste and NotaRevision come from the first saved
                            // ajuste row. An empty list makes First throw, and the catch renders
                            // _ErrorCargaVista.
                            listaDataAjustes= FinanzasBLL.GetAjustesSocios(sesion.Proceso.IdProceso.Value);
                            vm.IdAjuste = listaDataAjustes.Select(i => i.IdAjuste).First();
                            vm.NotaRevision = listaDataAjustes.Select(i => i.NotaRevision).First();

                        }
                        foreach (AvanceDistribucion item in listaImpReal)
                        {
                            // Each row is compared only with the previous one, so a person's rows
                            // must be consecutive in listaImpReal. Rows A with Ganancias 100, A
                            // with 50, then B with 30 give A 150 and B 30. If B sat between the
                            // two A rows, A would appear twice.
                            if (idPersonaAnterior == item.IdPersona)
                            {
                                if (!item.SocioEgreso)
                                {
                                    // ITERO EN LA LISTA DE AJUSTE Y SUMO EL IMPORTE + LAS DECLARACIONES
                                    AjusteEjercicio DatosActualizados = vm.AjustesSocios.Last();
                                    // Only the six tax fields accumulate. Saldo, distribution,
                                    // ajuste and observaciones were set once, when the person's
                                    // first row was added.
                                    DatosActualizados.Ganancias = DatosActualizados.Ganancias + item.Ganancias;
                                    DatosActualizados.BienesPersonales = DatosActualizados.BienesPersonales + item.BienesPersonales;
                                    DatosActualizados.SaldoDDJJGanancias = DatosActualizados.SaldoDDJJGanancias + item.SaldoDDJJGanancias;
                                    DatosActualizados.SaldoDDJJBienes = DatosActualizados.SaldoDDJJBienes + item.SaldoDDJJBienes;
                                    DatosActualizados.SaldoDDJJCedular = DatosActualizados.SaldoDDJJCedular + item.SaldoDDJJCedular;
                                    DatosActualizados.ImpuestoCedular = DatosActualizados.ImpuestoCedular + item.ImpuestoCedular;
                                }
                                else
                                {
                                    // ITERO EN LA LISTA DE AJUSTE Y SUMO EL IMPORTE + LAS DECLARACIONES  
                                    AjusteEjercicio DatosActualizados = vm.AjustesExSocios.Last();
                                    DatosActualizados.Ganancias = DatosActualizados.Ganancias + item.Ganancias;
                                    DatosActualizados.BienesPersonales = DatosActualizados.BienesPersonales + item.BienesPersonales;
                                    DatosActualizados.SaldoDDJJGanancias = DatosActualizados.SaldoDDJJGanancias + item.SaldoDDJJGanancias;
                                    DatosActualizados.SaldoDDJJBienes = DatosActualizados.SaldoDDJJBienes + item.SaldoDDJJBienes;
                                    DatosActualizados.SaldoDDJJCedular = DatosActualizados.SaldoDDJJCedular + item.SaldoDDJJCedular;
                                    DatosActualizados.ImpuestoCedular = DatosActualizados.ImpuestoCedular + item.ImpuestoCedular;
                                }
                            }
                            else
                            {
                                if (!item.SocioEgreso)
                                {
                                    // A person's first row creates the entry. SaldoInicial takes
                                    // the first matching row and throws if none exists.
                                    // ImporteDistribucion sums every matching row, so 300000 and
                                    // 200000 give 500000. ALTA starts with ajuste 0 and empty
                                    // observaciones; EDICION reads both from the saved ajuste, and
                                    // a missing one throws into the catch.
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
                                        SaldoInicial = listaImporteSaldoInicial.Where( i => i.IdPersona == item.IdPersona).Select(i => i.SaldoInicial).First(),
                                        ImporteDistribucion = listaImporteSaldoInicial.Where(i => i.IdPersona == item.IdPersona).Select(i => i.ImporteDistribucion).Sum(),
                                        Ajuste = vm.Modo == "ALTA" ? 0 : listaDataAjustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Ajuste).First(),
                                        Observaciones = vm.Modo == "ALTA" ? "" : listaDataAjustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Observaciones).First()
                                    });
                                }
                                else
                                {
                                    // Ex-socios get the same entry, built into AjustesExSocios.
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
                                        SaldoInicial = listaImporteSaldoInicial.Where(i => i.IdPersona == item.IdPersona).Select(i => i.SaldoInicial).First(),
                                        ImporteDistribucion = listaImporteSaldoInicial.Where(i => i.IdPersona == item.IdPersona).Select(i => i.ImporteDistribucion).Sum(),
                                        Ajuste = vm.Modo == "ALTA" ? 0 : listaDataAjustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Ajuste).First(),
                                        Observaciones = vm.Modo == "ALTA" ? "" : listaDataAjustes.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Observaciones).First()
                                    });
                                }
                            }
                            // reinicio el valor de idPersonaAnterior
                            idPersonaAnterior = item.IdPersona;
                        }
                        return PartialView("_CargaAjustesEjercicio", vm);
                    }
                    catch (Exception ex)
                    {
                        Tools.GrabarErrorLog(ex);
                        return PartialView("_ErrorCargaVista");
                    }
                }
                else
                {
                    ViewBag.Mensaje = "El sector de RRHH no ha hecho el cierre de la carga de impuestos reales del proceso.";
                    return PartialView("_ErrorCargaVistaMensaje");

                }
            }
            // Any other process state renders the state-change partial.
            return PartialView("_CambioEstado");
        }
        public JsonResult GuardarAjustesEjericicio(CargaAjustesEjercicioVM data)
        {
            var sesion = ObtenerSesion();
            bool respuesta = false;
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.AJUSTES_PENDIENTES || sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.RECHAZO_AJUSTES)
            {
                try
                {
                    if (data.Modo == "ALTA")
                    {
                        // The assignment inside the if stores the BLL result in respuesta, which
                        // later decides whether the admin is mailed. ALTA inserts; any other Modo
                        // updates.
                        if (respuesta = FinanzasBLL.InsertAjustesEjercicio(data, sesion.Proceso.IdProceso.Value, sesion.UserID))
                        {
                            Success(frmHome, "Los ajustes se guardaron correctamente.");
                        }
                        else
                            Danger(frmHome, "Ocurrio un error al guardar los ajustes.");
                    }
                    else
                    {
                        if (respuesta = FinanzasBLL.UpdateAjustesEjercicio(data, sesion.Proceso.IdProceso.Value, sesion.UserID))
                        {
                            Success(frmHome, "Los ajustes se guardaron correctamente.");
                        }
                        else
                            Danger(frmHome, "Ocurrio un error al guardar los ajustes.");
                    }
                    // A false result has already queued its Danger message above and falls through
                    // to hasError false.
                    if (respuesta)
                    {
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            q.Destinatarios = GeneralBLL.Desencriptar(_configuration.GetValue<string>("AppSettings:SOCIO_ADMIN_USER")) + "@empresa.example";
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "La carga de ajustes del ejercicio ya fué realizada. La iteración del proceso ha cambiado al estado -> Validacion de Ajustes Pendiente";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex)
                        {
                            Tools.GrabarErrorLog(ex);
                            Danger(frmHome, "Ocurrió un error en el envío del mail.");
                        }

                        return Json(new { hasError = true });
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Ocurrió un error en el guardado de los ajustes.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
        public IActionResult ModalRechazarImpuestosReales()
        {
            return PartialView("_ModalRechazarImpuestosReales");
        }
        public JsonResult RechazarImpuestosReales(string NotaRevision)
        {
            var sesion = ObtenerSesion();
            // Rejection shares the ajustes state gate, so it is available both before the first
            // load and after ajustes were rejected.
            if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.AJUSTES_PENDIENTES || sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.RECHAZO_AJUSTES)
            {
                try
                {
                    if (FinanzasBLL.RechazarImpuestosReales(NotaRevision, sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmHome, "Los impuestos reales del ejercicio fueron rechazados correctamente.");
                        try
                        {
                            QEmail q = new QEmail();
                            q.DestinatariosCopia = "";
                            // As with the other rejections, RRHH is notified rather than the admin
                            // user.
                            q.Destinatarios = GeneralBLL.GetEmailsRRHH();
                            q.Subject = "El proceso ha cambiado de estado.";
                            q.Contenido = "Los impuestos reales del ejercicio fueron rechazados.";
                            Tools.SendMail(q);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex)
                        {
                            Tools.GrabarErrorLog(ex);
                            Danger(frmHome, "Ocurrió un error en el envío del mail.");
                        }

                        return Json(new { hasError = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al rechazar los impuestos reales.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al rechazar los impuestos reales.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { hasError = false });
        }
    }
}
