/*
 * Serves the human-resources steps of a profit-distribution workflow as partial views and JSON
 * actions. The steps are: sending amounts to the auditors, loading bonuses and withdrawals, travel
 * expenses, retentions, the payment date, account validation, the payment certificate number, and
 * the payment documents. Every action reads the current Sesion through ObtenerSesion and checks
 * the process state (Proceso.IdEstadoProceso) and the iteration state (Iteracion or Iteraciones).
 * A view action uses those states to pick an "ALTA" or "EDICION" form, or the _CambioEstado view.
 * The matching save action checks the same states again before calling RrhhBLL, so a form opened
 * before someone else moved the process gets the "modified by another user" message instead of
 * saving. Once a save moves the process forward, most actions email the people who handle the next
 * step, and a failed email never undoes the save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using DistribucionUtilidades.BLL;
using DistribucionUtilidades.Models;
using DistribucionUtilidades.Models.DTO;
using DistribucionUtilidades.Models.Q;
using DistribucionUtilidades.Models.VM;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using OfficeOpenXml;

namespace DistribucionUtilidades.Controllers
{
    /// <summary>
    /// HR-side controller. The configuration passed to the constructor reaches BaseController, and
    /// the actions here read it through _configuration.
    /// </summary>
    public class RRHHController : BaseController
    {
        public RRHHController(IConfiguration configuration) : base(configuration)
        {
        }

        /// <summary>
        /// Name of the partial view that EnvioAuditores shows once amounts have been approved.
        /// </summary>
        private const string frmInfoAuditores = "_EnvioAuditores";
        /// <summary>
        /// The &gt;= comparison relies on the numeric order of enumEstadoProceso: every state
        /// numbered at or after IMPORTES_APROBADOS opens the send form, so the auditors can be sent
        /// the file again at any later stage.
        /// </summary>
        public IActionResult EnvioAuditores()
        {
            Sesion sesion = ObtenerSesion();
            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;

            if (sesion.Proceso.IdEstadoProceso >= (int)enumEstadoProceso.IMPORTES_APROBADOS)
            {
                return PartialView(frmInfoAuditores);
            }
            else
            {
                return PartialView("_CambioEstado");
            }
        }

        /// <summary>
        /// Builds a password-protected workbook of amounts per partner and former partner, and
        /// emails it to the address in AppSettings:EMAIL_AUDITOR. The process state moves forward
        /// only on the first send, while the state is still exactly IMPORTES_APROBADOS; a later
        /// send only mails the file again. On success the client gets { result = true }, and on
        /// every failure it gets { success = false }. The message text travels through
        /// Success/Danger, not in the JSON.
        /// </summary>
        public JsonResult EnvioInfoAuditores(string PasswordExcel)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso >= (int)enumEstadoProceso.IMPORTES_APROBADOS)
            {
                try
                {
                    DataTable dataTable = RrhhBLL.GetImporteSociosExSocios(sesion.Proceso.IdProceso.Value);
                    foreach (DataRow row in dataTable.Rows)
                    {
                        // The Importe column arrives encrypted from RrhhBLL. Each cell is replaced
                        // in place with its decrypted text before the table is written to Excel,
                        // otherwise the auditors would receive ciphertext.
                        row["Importe"] = GeneralBLL.Desencriptar(row["Importe"].ToString());
                    }
                    Attachment attachment = GetAttachment(dataTable, PasswordExcel);

                    int ejercicioDesde = sesion.Proceso.EjercicioDesde.Value;
                    // The period label is the EjercicioDesde year followed by the next year. For
                    // example, EjercicioDesde 5 gives "5/6" in the subject and body.
                    int ejercicioHasta = sesion.Proceso.EjercicioDesde.Value + 1;

                    QEmail q = new QEmail();
                    q.DestinatariosCopia = "";
                    // The auditor address is kept encrypted in configuration and decrypted on
                    // every call.
                    q.Destinatarios = GeneralBLL.Desencriptar(_configuration.GetValue<string>("AppSettings:EMAIL_AUDITOR"));
                    q.Subject = "Utilidades - Ejercicio " + ejercicioDesde + "/" + ejercicioHasta;
                    q.Contenido = "Buenos días.<br />Se adjunta la distribución de utilidades del ejercicio " + ejercicioDesde + "/" + ejercicioHasta + ".<br />Saludos.";
                    q.Adjunto = attachment;
                    Tools.SendMailAlways(q);

                    // The state change and the notice to HR happen only when the process is
                    // exactly at IMPORTES_APROBADOS. For any later state the mail has already gone
                    // out, and the method returns success without touching the state.
                    if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.IMPORTES_APROBADOS)
                    {
                        if (RrhhBLL.CambiarEstadoProceso(sesion.Proceso.IdProceso.Value, sesion.UserID))
                        {
                            // A failure in this second mail is only logged and flagged. The state
                            // change has already been saved and is kept, and the method still
                            // returns result = true.
                            try
                            {
                                q = new QEmail();
                                q.DestinatariosCopia = "";
                                q.Destinatarios = GeneralBLL.GetEmailsRRHH();
                                q.Subject = "El proceso ha cambiado de estado.";
                                q.Contenido = "En envío de la información a auditoria ya fué realizado. El proceso ha cambiado al estado -> Info Auditoria Enviada";
                                Tools.SendMail(q);
                                Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                            }
                            catch (Exception ex)
                            {
                                Tools.GrabarErrorLog(ex);
                                Danger(frmHome, "Ocurrió un error en el envío del mail.");
                            }

                            Success(frmHome, "Se envió con éxito la información a Auditoria");
                            return Json(new { result = true }, new JsonSerializerSettings());
                        }
                        else
                        {
                            // Here the auditor mail has already been sent but the state did not
                            // change, so the method falls through to success = false. The next
                            // attempt will send the file again.
                            Danger(frmHome, "Ocurrió un error al enviar la información a auditoria.");
                        }
                    }
                    else
                    {
                        Success(frmHome, "Se envió con éxito la información a Auditoria");
                        return Json(new { result = true }, new JsonSerializerSettings());
                    }
                }
                catch (Exception e)
                {
                    Tools.GrabarErrorLog(e);
                    // Sets status 404 on the response but still returns the JSON body, so the
                    // client sees both the error status and success = false.
                    Response.StatusCode = 404;
                    Danger(frmHome, "Ocurrió un error al enviar la información.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false }, new JsonSerializerSettings());
        }

        /// <summary>
        /// Writes the table into a one-sheet workbook (header row taken from the column names),
        /// encrypts it with passWord, and wraps it as an attachment named adjunto.xlsx.
        /// </summary>
        private static Attachment GetAttachment(DataTable dataTable, string passWord)
        {

            // The MemoryStream is left open on purpose. The Attachment reads from it when the mail
            // is sent, after this method has returned.
            MemoryStream stream = new MemoryStream();
            using (ExcelPackage package = new ExcelPackage(stream))
            {
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("sheetName");
                worksheet.Cells.LoadFromDataTable(dataTable, true);
                package.Encryption.Password = passWord;
                package.Save();
            }

            // Save leaves the position at the end of the written data. Rewinding to 0 lets the
            // attachment read the whole file instead of nothing.
            stream.Position = 0;
            return new Attachment(stream, "adjunto.xlsx", "application/vnd.ms-excel");
        }

        /// <summary>
        /// Copies the attachment's content into a file in the drive root, named after
        /// attachment.Name.
        /// </summary>
        public void SaveMailAttachment(Attachment attachment)
        {
            // Reads ContentStream.Length bytes starting from the stream's current position. A
            // stream that has already been read must be rewound first, or the buffer will not hold
            // the file's start.
            byte[] bytes = new byte[attachment.ContentStream.Length];
            attachment.ContentStream.Read(bytes, 0, (int)attachment.ContentStream.Length);
            string str = "C:\\" + attachment.Name;
            using BinaryWriter BinaryWriter = new BinaryWriter(new FileStream(str, FileMode.Create, FileAccess.Write, FileShare.None));
            BinaryWriter.Write(bytes);
            BinaryWriter.Close();
        }

        #region Tabla Bonos y Retiros
        /// <summary>
        /// Bonuses and withdrawals can be entered in three states: INGRESO_DE_BONOS_Y_RETIROS,
        /// BONOS_RETIROS_RECHAZADOS, or IMPORTES_APROBADOS when the process is provisional. Any
        /// other state gets _CambioEstado.
        /// </summary>
        public IActionResult CargaBonosYRetiros()
        {
            try
            {
                Sesion sesion = ObtenerSesion();
                CargaBonosYRetirosVM vm = new CargaBonosYRetirosVM();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                if ((sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.INGRESO_DE_BONOS_Y_RETIROS) ||
                    (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.BONOS_RETIROS_RECHAZADOS) ||
                    (sesion.Proceso.TipoProceso == (int)Enums.TipoProceso.Provisorio && sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.IMPORTES_APROBADOS))
                {
                    // A fresh entry, or a provisional process whose amounts are approved, opens in
                    // "ALTA" mode. A rejected load opens in "EDICION" mode together with the
                    // reviewer's note, so the user sees why it came back.
                    if ((sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.INGRESO_DE_BONOS_Y_RETIROS) || (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.IMPORTES_APROBADOS))
                        vm.Modo = "ALTA";
                    else
                    {
                        vm.Modo = "EDICION";
                        vm.NotaRevision = RrhhBLL.GetNotaRevision(sesion.Proceso.IdProceso.Value);
                    }
                    return PartialView("_cargaBonosYRetiros", vm);
                }
                else
                {
                    return PartialView("_CambioEstado");
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        [HttpPost]
        public JsonResult ValidarDatosExcel(IFormFile file)
        {
            Sesion sesion = ObtenerSesion();
            // Tools.TempMenssage is cleared before parsing, so messages left over from an earlier
            // call are not mixed with this one.
            Tools.TempMenssage.Clear();
            IList<SocioImporteDTO> lista = new List<SocioImporteDTO>();
            if (file != null)
            {
                try
                {
                    var list = Tools.GenericExtraerDatosExcel<SocioImporteDTO>(file, lista).ToList();
                    List<SocioImporteDTO> socios = RrhhBLL.GetIdSociosYExSocios(sesion.Proceso.IdProceso.Value);
                    // An inner join on PersonaId: a file row whose PersonaId is not in the process
                    // is dropped, and each surviving row takes its Socio name from the database
                    // instead of the file.
                    var SociosImportesSubir = from L in list
                                              join sId in socios
                                              on L.PersonaId equals sId.PersonaId
                                              select new SocioImporteDTO
                                              {
                                                  PersonaId = L.PersonaId,
                                                  Socio = sId.Socio,
                                                  Bono = L.Bono,
                                                  Retiro = L.Retiro
                                              };

                    // Only counts are compared. With 12 people in the process, 12 joined rows
                    // pass. A PersonaId repeated in the file adds one joined row per copy, so the
                    // test compares rows, not distinct people. The query is deferred, and Count,
                    // Sum and the JSON serialization each run the join again.
                    if (SociosImportesSubir.Count() == socios.Count)
                    {
                        long totalbonos = SociosImportesSubir.Sum(item => item.Bono);
                        long totalretiros = SociosImportesSubir.Sum(item => item.Retiro);
                        return Json(new { success = true, socios = SociosImportesSubir, totalbonos, totalretiros });
                    }
                    else
                    {
                        Danger(frmHome, "Los datos del archivo adjunto no coinciden con la base de datos. Por favor verifique que contengan todos los Socios/ExSocios del proceso actual.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al validar los datos del excel.");
                }
            }
            else
            {
                Danger(frmHome, "Debe cargar un archivo.");
            }
            return Json(new { result = false });
        }

        /// <summary>
        /// Repeats the state test from CargaBonosYRetiros, so a form opened before a state change
        /// cannot save. Modo "ALTA" inserts and any other value updates. After either one succeeds,
        /// finance is emailed, and a failure of that mail does not undo the save.
        /// </summary>
        public JsonResult GuardarImporteBonosYRetiros(List<SocioImporteDTO> Socios, string Modo)
        {
            Sesion sesion = ObtenerSesion();
            if ((sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.INGRESO_DE_BONOS_Y_RETIROS) ||
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.BONOS_RETIROS_RECHAZADOS) ||
                (sesion.Proceso.TipoProceso == (int)Enums.TipoProceso.Provisorio && sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.IMPORTES_APROBADOS))
            {
                try
                {
                    if (Modo == "ALTA")
                    {
                        if (RrhhBLL.GuardarBonosYRetiros(Socios, sesion.UserID, sesion.Proceso.IdProceso.Value))
                        {
                            Success(frmHome, "Se ha cargado correctamente los Bonos y Retiros. El proceso cambió de estado.");
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al guardar los bonos y retiros.");
                            return Json(new { success = false }, new JsonSerializerSettings());
                        }
                    }
                    else
                    {
                        if (RrhhBLL.UpdateBonosYRetiros(Socios, sesion.UserID, sesion.Proceso.IdProceso.Value))
                        {
                            Success(frmHome, "Se ha cargado correctamente los Bonos y Retiros. El proceso cambió de estado.");
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al guardar los bonos y retiros.");
                            return Json(new { success = false }, new JsonSerializerSettings());
                        }
                    }
                    try
                    {
                        // This mail is sent only after the insert or update has returned true. The
                        // early returns above leave before it when saving fails.
                        QEmail q = new QEmail();
                        q.DestinatariosCopia = "";
                        q.Destinatarios = GeneralBLL.GetEmailsFinanzas();
                        q.Subject = "El proceso ha cambiado de estado.";
                        q.Contenido = "La carga de Bonos-Retiros ya fué realizada. El proceso ha cambiado al estado -> Bonos-Retiros Cargados";
                        Tools.SendMail(q);
                        Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                    }
                    catch (Exception ex)
                    {
                        Tools.GrabarErrorLog(ex);
                        Danger(frmHome, "Ocurrió un error en el envío del mail.");
                    }
                    return Json(new { success = true }, new JsonSerializerSettings());
                }
                catch (Exception e)
                {
                    Tools.GrabarErrorLog(e);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Ocurrió un error en la carga de bonos y retiros.");
                }

            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }

            return Json(new { result = false });
        }
        #endregion

        #region Gastos de viajes

        private const string frmCargaBonosYRetiros = "_";
        private const string frmCombo = "Combo";

        /// <summary>
        /// Fills the header for the current iteration (month name, gross amount, iteration number)
        /// and picks the form mode. "ALTA" is used when the process is in iteration and the load is
        /// pending. "EDICION", with the reviewer's note, is used when the load was observed or when
        /// retentions were corrected. Any other state gets _CambioEstado.
        /// </summary>
        public IActionResult CargaDeGastosViajes()
        {
            Sesion sesion = ObtenerSesion();
            CargaDeGastosVM vm = new CargaDeGastosVM();
            try
            {
                // The year given to the DateTime only makes a valid date, since only the month is
                // formatted, in Spanish. A Mes outside 1–12 throws here, and the catch shows
                // _ErrorCargaVista.
                vm.MesIteracion = new DateTime(2021, sesion.Iteracion.Mes.Value, 1).ToString("MMMM", new CultureInfo("es-ES"));
                vm.MontoDistribucion = sesion.Iteracion.ImporteBruto.Value;
                vm.NroIteracion = sesion.Iteracion.NroIteracion.Value;
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION
                    && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.PendienteCarga)
                {
                    vm.Modo = "ALTA";
                }
                else
                {
                    if (sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Ret_corregidas ||
                        sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Gastos_y_ret_observados ||
                        sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Carga_Observada)
                    {
                        vm.Modo = "EDICION";
                        vm.NotaRevision = RrhhBLL.GetNotaRevisionGastosViajes(sesion.Iteracion.IdIteracion.Value);
                    }
                    else
                        return PartialView("_CambioEstado");

                }
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }

            return PartialView("_CargaDeGastosViajes", vm);
        }

        /// <summary>
        /// Returns the table rows for the form. "ALTA" lists the iteration's partners with no
        /// amounts yet. "EDICION" loads the amounts already saved. "EXCEL" shows back the rows the
        /// client posted after validation. Any other Modo renders an empty table.
        /// </summary>
        public IActionResult CargarTablaGastosViajes(string Modo, List<SocioGastoViajeDTO> lista)
        {
            Sesion sesion = ObtenerSesion();
            List<SocioGastoViajeDTO> socios = new List<SocioGastoViajeDTO>();
            switch (Modo)
            {
                case "ALTA":
                    socios = RrhhBLL.GetSociosGastosViajes(sesion.Iteracion.IdIteracion.Value);
                    break;
                case "EDICION":
                    socios = RrhhBLL.GetSociosByIdGastosViajes(sesion.Iteracion.IdIteracion.Value);
                    break;
                case "EXCEL":
                    socios = lista;
                    break;
            }

            return PartialView("_TablaGastosViajes", socios);
        }

        [HttpPost]
        public JsonResult ValidarDatosExcelGastosViajes(IFormFile file)
        {
            Sesion sesion = ObtenerSesion();
            Tools.TempMenssage.Clear();
            IList<QGastosViajesExcel> lista = new List<QGastosViajesExcel>();
            List<SocioInfoDTO> socios = new List<SocioInfoDTO>();


            if (file != null)
            {
                try
                {
                    var list = Tools.GenericExtraerDatosExcel<QGastosViajesExcel>(file, lista).ToList();
                    // Only entries with ExSocio false are kept, so the file must cover exactly the
                    // current partners of the process. A former partner listed in the file finds
                    // no match in the join.
                    socios = GeneralBLL.GetIdSociosYExSocios(sesion.Proceso.IdProceso.Value)
                                                .Where(item => !item.ExSocio).ToList();
                    var SociosImportesSubir = from Lista in list
                                              join sId in socios
                                              on Lista.IdPersona equals sId.IdPersona
                                              select new SocioGastoViajeDTO
                                              {
                                                  IdPersona = Lista.IdPersona,
                                                  Socio = sId.Socio,
                                                  Importe = Lista.Importe
                                              };

                    if (SociosImportesSubir.Count() == socios.Count)
                    {
                        return Json(new { success = true, socios = SociosImportesSubir });
                    }
                    else
                    {
                        Danger(frmHome, "Los datos del archivo adjunto no coinciden con la base de datos. Por favor verifique que contengan todos los Socios/ExSocios del proceso actual.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Response.StatusCode = 404;
                    Danger(frmHome, "Error al validar los datos del excel.");
                }
            }
            else
            {
                Danger(frmHome, "Debe cargar un archivo.");
            }
            return Json(new { result = false });
        }

        /// <summary>
        /// Accepts a save only while the process is EN_ITERACION and the iteration is pending load,
        /// observed, or has retentions corrected. "ALTA" saves new amounts. Other modes save an
        /// edit together with the next iteration state chosen below.
        /// </summary>
        public JsonResult GuardarGastosViajes(CargaDeGastosVM cvm)
        {
            Sesion sesion = ObtenerSesion();
            var idEstado = 0;
            if ((sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.PendienteCarga) ||
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Ret_corregidas) ||
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Gastos_y_ret_observados) ||
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Carga_Observada))
            {
                try
                {
                    if (cvm.Modo == "ALTA")
                    {
                        if (RrhhBLL.GuardarGastosViajesAlta(cvm.Socios, sesion.Iteracion.IdIteracion.Value, sesion.UserID, sesion.Proceso.IdProceso.Value))
                        {
                            Success(frmHome, "Se guardo correctamente los gastos. El proceso cambió de estado.");
                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al guardar los gastos.");
                        }
                    }
                    else
                    {
                        // The next state depends on where the edit started. Corrected retentions
                        // or an observed load go to GASTOS_CORREGIDOS_PENDIENTES_DE_APROBACION.
                        // When both expenses and retentions were observed, the iteration goes to
                        // Rev_gastos_completa, which CargaDeRetenciones accepts, so retentions can
                        // then be corrected. Any other state leaves idEstado at 0.
                        switch (sesion.Iteracion.IdEstadoIteracion)
                        {
                            case (int)enumEstadoIteracion.Ret_corregidas:
                                idEstado = ConstantHelpers.ESTADO_ITERACION.GASTOS_CORREGIDOS_PENDIENTES_DE_APROBACION;
                                break;
                            case (int)enumEstadoIteracion.Gastos_y_ret_observados:
                                idEstado = (int)enumEstadoIteracion.Rev_gastos_completa;
                                break;
                            case (int)enumEstadoIteracion.Carga_Observada:
                                idEstado = ConstantHelpers.ESTADO_ITERACION.GASTOS_CORREGIDOS_PENDIENTES_DE_APROBACION;
                                break;
                        }

                        if (RrhhBLL.GuardarGastosViajesEdicion(cvm.Socios, sesion.Iteracion.IdIteracion.Value, sesion.UserID, sesion.Proceso.IdProceso.Value, idEstado))
                        {

                            Success(frmHome, "Se guardo correctamente la edición de los gastos. El proceso cambió de estado.");
                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al guardar los gastos.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Danger(frmHome, "Error al guardar los datos de gastos de viajes.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }

            return Json(new { success = false });
        }

        #endregion

        #region Carga de retenciones
        /// <summary>
        /// Fills the retentions form. In "ALTA" mode it works out a proposed retention for each
        /// former partner; in "EDICION" mode it loads the saved retentions and the reviewer's note.
        /// Both modes compute totals of retentions and of amounts. Any other state gets
        /// _CambioEstado.
        /// </summary>
        public IActionResult CargaDeRetenciones()
        {
            Sesion sesion = ObtenerSesion();
            CargaDeRetencionesVM vm = new CargaDeRetencionesVM();
            try
            {

                vm.MesIteracion = new DateTime(2021, sesion.Iteracion.Mes.Value, 1).ToString("MMMM", new CultureInfo("es-ES"));
                vm.MontoDistribucion = sesion.Iteracion.ImporteBruto.Value;
                vm.NroIteracion = sesion.Iteracion.NroIteracion.Value;
                // EsDistribucionEnPesos is read with .Value, so a missing value throws and leads
                // to _ErrorCargaVista before any calculation.
                vm.enPesos = sesion.Iteracion.EsDistribucionEnPesos.Value;

                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION
                    && (sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.En_revision ||
                        sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Importe_dolares_aprobado))
                {
                    vm.Modo = "ALTA";
                    vm.ExSocios = RrhhBLL.GetExSociosRetenciones(sesion.Iteracion.IdIteracion.Value);
                    // The configured MINIMO_NO_IMPONIBLE is an integer in the configuration. For a
                    // dollar distribution it is divided by the iteration's exchange rate so it is
                    // in the same currency as Importe. For example, 100000 with TipoDeCambio 200
                    // gives 500. The integer turns into a decimal before the division, so no
                    // digits are lost there.
                    decimal minNoImponible;
                    if(sesion.Iteracion.EsDistribucionEnPesos.GetValueOrDefault() == false)
                    {
                        minNoImponible = _configuration.GetValue<int>("AppSettings:MINIMO_NO_IMPONIBLE") / sesion.Iteracion.TipoDeCambio.Value;
                    }
                    else
                    {
                        minNoImponible = _configuration.GetValue<int>("AppSettings:MINIMO_NO_IMPONIBLE");
                    }

                    // Only the first iteration subtracts the minimum. In pesos with minimum 100000
                    // and IGGG 0.35: Importe 250000 gives (250000 − 100000) × 0.35 = 52500, and
                    // Importe 80000 gives a negative value that Math.Max raises to 0. In later
                    // iterations the rate applies to the whole amount, so 250000 gives 87500.
                    if (sesion.Iteracion.NroIteracion == 1)
                    {
                        foreach (var item in vm.ExSocios)
                        { 
                            // The minimum is rounded to a whole number before subtracting, and the
                            // product is rounded again by Convert.ToInt64. Decimal-to-Int64
                            // conversion rounds to the nearest whole number, with ties going to
                            // the even one, so 2.5 becomes 2.
                            item.Retenciones = Math.Max(0, Convert.ToInt64((item.Importe - Convert.ToInt64(minNoImponible)) * _configuration.GetValue<decimal>("AppSettings:IGGG")));
                        }
                    }
                    else
                    {
                        foreach (var item in vm.ExSocios)
                        {
                            item.Retenciones = Convert.ToInt64(item.Importe * _configuration.GetValue<decimal>("AppSettings:IGGG"));
                        }
                    }
                    vm.TotalExSocios = vm.ExSocios.Sum(item => item.Retenciones);
                    vm.TotalImportesExSocios = vm.ExSocios.Sum(item => item.Importe);

                }
                else
                {
                    if (sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Ret_observadas ||
                        sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Gastos_y_ret_observados ||
                        sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Rev_gastos_completa)
                    {
                        vm.Modo = "EDICION";
                        vm.ExSocios = RrhhBLL.GetExSociosByIdRetenciones(sesion.Iteracion.IdIteracion.Value);
                        vm.NotaRevision = RrhhBLL.GetNotaRevisionRetenciones(sesion.Iteracion.IdIteracion.Value);
                        vm.TotalExSocios = vm.ExSocios.Sum(item => item.Retenciones);
                        vm.TotalImportesExSocios = vm.ExSocios.Sum(item => item.Importe);
                    }
                    else
                        return PartialView("_CambioEstado");
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }

            return PartialView("_CargaDeRetenciones", vm);
        }

        /// <summary>
        /// Accepts a save only while the process is EN_ITERACION and the iteration is in one of the
        /// five states CargaDeRetenciones can open. Both the insert path and the edit path email
        /// finance once the save has succeeded.
        /// </summary>
        public JsonResult GuardarRetenciones(CargaDeRetencionesVM crvm)
        {
            Sesion sesion = ObtenerSesion();
            var idEstado = 0;
            if ((sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.En_revision) ||
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Importe_dolares_aprobado) ||
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Ret_observadas) ||
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Gastos_y_ret_observados) || 
                (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.Rev_gastos_completa)
                 )
            {
                try
                {
                    if (crvm.Modo == "ALTA")
                    {
                        if (RrhhBLL.GuardarRetencionesAlta(crvm.ExSocios, sesion.Iteracion.IdIteracion.Value, sesion.UserID, sesion.Proceso.IdProceso.Value))
                        {
                            Success(frmHome, "Se guardo correctamente las retenciones.");
                            try
                            {
                                QEmail q = new QEmail();
                                q.DestinatariosCopia = "";
                                q.Destinatarios = GeneralBLL.GetEmailsFinanzas();
                                q.Subject = "El proceso ha cambiado de estado.";
                                q.Contenido = "Se realizó carga de Retenciones. <br/> El proceso ha cambiado de estado.";
                                Tools.SendMail(q);
                                Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                            }
                            catch (Exception ex)
                            {
                                Tools.GrabarErrorLog(ex);
                                Danger(frmHome, "Ocurrió un error en el envío del mail.");
                            }
                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al guardar las retenciones.");
                        }

                    }
                    else
                    {
                        // Mirrors GuardarGastosViajes. When both expenses and retentions were
                        // observed, saving retentions first moves the iteration to Ret_corregidas,
                        // which the expenses form accepts. Saving retentions after expenses
                        // (Rev_gastos_completa), or after only retentions were observed, moves it
                        // to RETENCIONES_CORREGIDAS_PENDIENTES_DE_APROBACION. Either order
                        // therefore ends up pending approval.
                        switch (sesion.Iteracion.IdEstadoIteracion)
                        {
                            case (int)enumEstadoIteracion.Ret_observadas:
                                idEstado = ConstantHelpers.ESTADO_ITERACION.RETENCIONES_CORREGIDAS_PENDIENTES_DE_APROBACION;
                                break;
                            case (int)enumEstadoIteracion.Gastos_y_ret_observados:
                                idEstado = (int)enumEstadoIteracion.Ret_corregidas;
                                break;
                            case (int)enumEstadoIteracion.Rev_gastos_completa:
                                idEstado = ConstantHelpers.ESTADO_ITERACION.RETENCIONES_CORREGIDAS_PENDIENTES_DE_APROBACION;
                                break;
                        }

                        if (RrhhBLL.GuardarRetencionesEdicion(crvm.ExSocios, sesion.Iteracion.IdIteracion.Value, sesion.UserID, sesion.Proceso.IdProceso.Value, idEstado))
                        {
                            Success(frmHome, "Se guardo correctamente la edición de las retenciones.");
                            try
                            {
                                QEmail q = new QEmail();
                                q.DestinatariosCopia = "";
                                q.Destinatarios = GeneralBLL.GetEmailsFinanzas();
                                q.Subject = "El proceso ha cambiado de estado.";
                                q.Contenido = "Se realizó la edición de las Retenciones. <br/> El proceso ha cambiado de estado.";
                                Tools.SendMail(q);
                                Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                            }
                            catch (Exception ex)
                            {
                                Tools.GrabarErrorLog(ex);
                                Danger(frmHome, "Ocurrió un error en el envío del mail.");
                            }
                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al guardar las retenciones.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Danger(frmHome, "Error al guardar los datos de retenciones.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }
            return Json(new { success = false });
        }

        #endregion

        #region Carga fecha de pago
        /// <summary>
        /// The payment-date form opens only while the iteration is in CargaFechaPago. Its header
        /// uses the same month, amount and number fields as the other iteration forms.
        /// </summary>
        public IActionResult CargaFechaPago()
        {
            Sesion sesion = ObtenerSesion();
            CargaFechaPagoVM vm = new CargaFechaPagoVM();
            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
            if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION
                && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.CargaFechaPago)
            {
                vm.MesIteracion = new DateTime(2021, sesion.Iteracion.Mes.Value, 1).ToString("MMMM", new CultureInfo("es-ES"));
                vm.MontoDistribucion = sesion.Iteracion.ImporteBruto.Value;
                vm.NroIteracion = sesion.Iteracion.NroIteracion.Value;
                return PartialView("_CargaFechaPago", vm);
            }
            else
            {
                return PartialView("_CambioEstado");
            }
        }

        /// <summary>
        /// Saves the payment date. If AppSettings:SENDMAIL_PAGOS is true, it then emails each
        /// partner their own amount using the EmailSocioTemplate view. Once the date is saved the
        /// method returns success = true, even if some or all of the mails fail.
        /// </summary>
        public JsonResult GuardarFechaPago(DateTime fecha)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION && sesion.Iteracion.IdEstadoIteracion == (int)enumEstadoIteracion.CargaFechaPago)
            {
                try
                {
                    // Lower bound: the first day of the iteration's month and year. The month name
                    // here comes from the current culture, not from the fixed es-ES culture used
                    // for the form headers.
                    var fechaMinima = new DateTime(sesion.Iteracion.Anio.Value, sesion.Iteracion.Mes.Value, 1);
                    var nombreMes = DateTimeFormatInfo.CurrentInfo.GetMonthName(sesion.Iteracion.Mes.Value);

                    // Both bounds apply. For iteration month 3, any day of month 2 fails. Day 5 of
                    // month 3 passes the first test but still fails if today is already the 10th.
                    if (fecha >= fechaMinima && fecha >= DateTime.Today)
                    {
                        if (RrhhBLL.GuardarFechaPago(fecha, sesion.Iteracion.IdIteracion.Value, sesion.Proceso.IdProceso.Value, sesion.UserID))
                        {
                            Success(frmHome, "Se guardo correctamente la fecha de pago.");
                            if (_configuration.GetValue<bool>("AppSettings:SENDMAIL_PAGOS"))
                            {
                                try
                                {
                                    // One QEmail is reused for every partner. Destinatarios,
                                    // Subject and Contenido are overwritten on each pass, so
                                    // nothing carries over from the previous recipient.
                                    QEmail q = new QEmail();
                                    q.DestinatariosCopia = "";
                                    List<DistribucionDTO> emails = RrhhBLL.GetEmailsSociosAndImporte(sesion.Iteracion.IdIteracion.Value);
                                    foreach (DistribucionDTO item in emails)
                                    {
                                        // By default the address is built from IdPersona and a
                                        // fixed domain. Partners marked SocioEgreso use the Email
                                        // stored for them instead. Only that stored value can be
                                        // null, so only those partners can be skipped by the check
                                        // below.
                                        string email = item.IdPersona + "@estudio.example";
                                        if (item.SocioEgreso)
                                        {
                                            email = item.Email;
                                        }

                                        if (email != null)
                                        {
                                            q.Destinatarios = email;
                                            q.Subject = "Distribución en " + (item.PagoEnPesos ? " pesos " : " dólares ") + " - " + nombreMes + " " + sesion.Iteracion.Anio;
                                            EmailSocioVM vm = new EmailSocioVM();
                                            vm.item = item;
                                            vm.fecha = fecha.Date;
                                            vm.proceso = sesion.Proceso;
                                            try
                                            {
                                                // The rendered template is URL-decoded as ISO-8859-1
                                                // before sending. A failure for one partner is
                                                // logged and reported with that address, and the
                                                // loop moves on to the next partner.
                                                string data = RenderRazorViewToString("EmailSocioTemplate", vm);
                                                q.Contenido = HttpUtility.UrlDecode(data, Encoding.GetEncoding("iso-8859-1"));
                                                Tools.SendMail(q);
                                            }
                                            catch (Exception ex)
                                            {
                                                Tools.GrabarErrorLog(ex);
                                                Danger(frmHome, "Ocurrió un error en el envío del mail a: " + email);
                                            }
                                        }

                                    }
                                    // This message is added after the loop ends, whether or not
                                    // any single send failed. Failures of individual mails show
                                    // only in their own Danger messages.
                                    Success(frmHome, "Se enviaron los mails a los socio informando la fecha e importe de pago.");
                                }
                                catch (Exception ex)
                                {
                                    Tools.GrabarErrorLog(ex);
                                    Danger(frmHome, "Ocurrió un error al obtener la información de los socios.");
                                }
                            }
                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrio un error al guardar la fecha de pago.");
                        }
                    }
                    else
                    {
                        Danger(frmHome, "La fecha ingresada no debe ser menor al mes de iteración ni ser menor a la fecha actual.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Danger(frmHome, "Error al guardar la fecha de pago.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }

            return Json(new { success = false });
        }

        #endregion

        #region Validación de cuentas

        /// <summary>
        /// Among the session's iterations, the first one in FechaPagoIngresada is offered for
        /// account validation. Its id goes into ViewBag so the form can post it back to
        /// CuentasValidadas.
        /// </summary>
        public IActionResult ValidacionCuentas()
        {
            Sesion sesion = ObtenerSesion();
            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
            if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION)
            {

                if (sesion.Iteraciones.Count(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.FechaPagoIngresada) > 0)
                {
                    IteracionDTO iteracion = sesion.Iteraciones.Where(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.FechaPagoIngresada).First();
                    ViewBag.MesIteracion = DateTimeFormatInfo.CurrentInfo.GetMonthName(iteracion.Mes.Value);
                    ViewBag.MontoDistribucion = "$ " + iteracion.ImporteBruto.Value.ToString("N0");
                    ViewBag.NroIteracion = iteracion.NroIteracion.Value;
                    ViewBag.IdIteracion = iteracion.IdIteracion.Value;
                    return PartialView("_ValidacionCuentas");
                }
            }

            return PartialView("_CambioEstado");
        }

        /// <summary>
        /// Accepts the posted id only if the session still has that iteration in
        /// FechaPagoIngresada. An id that has moved on, or that does not belong to the session,
        /// gets the stale-state message.
        /// </summary>
        public JsonResult CuentasValidadas(int idIteracion)
        {
            Sesion sesion = ObtenerSesion();
            IteracionDTO iteracion = sesion.Iteraciones.Where(xx => xx.IdIteracion == idIteracion && xx.IdEstadoIteracion == (int)enumEstadoIteracion.FechaPagoIngresada).FirstOrDefault();
            if (iteracion != null)
            {
                try
                {
                    if (RrhhBLL.ValidarCuentas(idIteracion, sesion.Proceso.IdProceso.Value, sesion.UserID))
                    {
                        Success(frmHome, "Se guardo correctamente la validación de las cuentas.");
                        return Json(new { success = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrio un error al validar las cuentas.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Danger(frmHome, "Error al validar las cuentas.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }

            return Json(new { success = false });
        }
        #endregion

        #region Carga Nro constancia de pago
        /// <summary>
        /// Opens the certificate form for the first iteration whose accounts are validated. The
        /// IdIteracion stored in the view model is checked again by GuardarConstanciaDePago.
        /// </summary>
        public IActionResult CargaNroConstanciaPago()
        {

            try
            {
                Sesion sesion = ObtenerSesion();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION
                    && (sesion.Iteraciones.Count(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.CuentasValidadas)) > 0)
                {

                    IteracionDTO iteracion = sesion.Iteraciones.Where(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.CuentasValidadas).First();
                    CargaNroConstanciaPagoVM vm = new CargaNroConstanciaPagoVM();
                    vm.MesIteracion = new DateTime(2021, iteracion.Mes.Value, 1).ToString("MMMM", new CultureInfo("es-ES"));
                    vm.MontoDistribucion = iteracion.ImporteBruto.Value;
                    vm.NroIteracion = iteracion.NroIteracion.Value;
                    vm.IdIteracion = iteracion.IdIteracion.Value;
                    return PartialView("_CargaNroConstanciaPago", vm);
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
        /// Modo "Guardar" stores the certificate number; any other Modo stores an omission reason
        /// instead. A null NroConstanciaPago in "Guardar" mode throws on .Value and ends in the
        /// generic error message.
        /// </summary>
        public JsonResult GuardarConstanciaDePago(CargaNroConstanciaPagoVM cvm)
        {
            Sesion sesion = ObtenerSesion();
            IteracionDTO iteracion = sesion.Iteraciones.Where(xx => xx.IdIteracion == cvm.IdIteracion && xx.IdEstadoIteracion == (int)enumEstadoIteracion.CuentasValidadas).FirstOrDefault();
            if (iteracion != null)
            {
                try
                {
                    if (cvm.Modo == "Guardar")
                    {
                        if (RrhhBLL.GuardarNroConstancia(cvm.IdIteracion, sesion.Proceso.IdProceso.Value, sesion.UserID, cvm.NroConstanciaPago.Value))
                        {
                            Success(frmHome, "Se guardo correctamente el Nro de constancia de pago.");
                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrio un error al guardar el Nro de constancia.");
                        }
                    }
                    else
                    {
                        if (RrhhBLL.GuardarMotivoOmision(cvm.IdIteracion, sesion.Proceso.IdProceso.Value, sesion.UserID, cvm.MotivoOmision))
                        {
                            Success(frmHome, "Se guardo correctamente el motivo de omisión.");
                            return Json(new { success = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrio un error al guardar la nota de omisión.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Danger(frmHome, "Error al guardar la constancia de pago.");
                }
            }
            else
            {
                Danger(frmHome, "El proceso ha sufrido modificaciones por otro usuario mientras utilizaba este módulo. Por favor recargue el sistema para ver los últimos cambios.");
            }

            return Json(new { success = false });
        }

        #endregion

        #region Documentos de pago
        /// <summary>
        /// Shows the payment-document screen only when every partner of the iteration has account
        /// data and, for a pesos payment, a CBU. Otherwise it shows _ErrorCargaVistaMensaje, which
        /// points to the account information screen.
        /// </summary>
        public IActionResult CargaGeneracionDocsPagos()
        {

            try
            {
                Sesion sesion = ObtenerSesion();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION
                    && ((sesion.Iteraciones.Count(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.ConstanciaPagoIngresada)) > 0 ||
                        sesion.Iteraciones.Count(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.ConstanciaPagoOmitida) > 0))
                {
                    CargaGeneracionDocsPagosVM vm = new CargaGeneracionDocsPagosVM();
                    // An iteration with a certificate entered takes priority. One with an omitted
                    // certificate is used only when no such iteration exists.
                    IteracionDTO iteracion = sesion.Iteraciones.Where(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.ConstanciaPagoIngresada).FirstOrDefault();
                    if (iteracion == null)
                    {
                        iteracion = sesion.Iteraciones.Where(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.ConstanciaPagoOmitida).First();
                    }
                    List<PagoSocioDTO> socios = RrhhBLL.GetSociosYTipoPago(iteracion.IdIteracion.Value);
                    // The currency of the whole iteration is taken from the first partner's
                    // PagoEnPesos. If the list is empty, First throws and the catch shows
                    // _ErrorCargaVista.
                    vm.EsPagoEnPesos = socios.Select(item => item.PagoEnPesos).First();
                    List<PagoSocioDTO> sociosInfo = RrhhBLL.CheckInfoCuentasSocios(iteracion.IdIteracion.Value, vm.EsPagoEnPesos);
                    // Joining on IdPersona keeps only partners who have an account row. With 8
                    // partners and 8 rows of which 7 have a CBU, a pesos iteration is blocked,
                    // while a dollar iteration is shown because the CBU check is skipped.
                    var sociosConDatos = from L in socios
                                            join sId in sociosInfo
                                            on L.IdPersona equals sId.IdPersona
                                            select new PagoSocioDTO
                                            {
                                                IdPersona = sId.IdPersona,
                                                Cbu = sId.Cbu
                                            };
                    if (sociosConDatos.Count() == socios.Count)
                    {
                        if(sociosConDatos.Where(x=>x.Cbu != null).Count() == socios.Count || !vm.EsPagoEnPesos)
                        {
                            vm.MesIteracion = new DateTime(2021, iteracion.Mes.Value, 1).ToString("MMMM", new CultureInfo("es-ES"));
                            vm.MontoDistribucion = iteracion.ImporteBruto.Value;
                            vm.NroIteracion = iteracion.NroIteracion.Value;
                            vm.IdIteracion = iteracion.IdIteracion.Value;
                            vm.Socios = sociosInfo;
                            return PartialView("_CargaGeneracionDocsPagos", vm);
                        }
                        else
                        {
                            ViewBag.Mensaje = "El módulo no puede visualizarse ya que uno o más socios no poseen la información bancaria completa. Por favor, corrobore la información ingresando al módulo 'Información de Cuentas'.";
                            return PartialView("_ErrorCargaVistaMensaje");
                        }

                    }
                    else
                    {
                        ViewBag.Mensaje = "El módulo no puede visualizarse ya que uno o más socios no poseen la información bancaria completa. Por favor, corrobore la información ingresando al módulo 'Información de Cuentas'.";
                        return PartialView("_ErrorCargaVistaMensaje");
                    }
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
        /// Registers payment for the selected partners of an iteration whose certificate was
        /// entered or omitted. After that it either closes only the iteration, or closes the
        /// iteration and moves the process on when the whole fiscal year is covered.
        /// </summary>
        public JsonResult RegistrarPago(List<string> Socios, int IdIteracion)
        {
            Sesion sesion = ObtenerSesion();
            if (sesion.Proceso.IdEstadoProceso == (int)enumEstadoProceso.EN_ITERACION &&
                ((sesion.Iteraciones.Count(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.ConstanciaPagoIngresada && xx.IdIteracion == IdIteracion)) > 0 ||
                (sesion.Iteraciones.Count(xx => xx.IdEstadoIteracion == (int)enumEstadoIteracion.ConstanciaPagoOmitida && xx.IdIteracion == IdIteracion)) > 0)
                )
            {
                try
                {
                    if (RrhhBLL.GuardarRegistroPagos(IdIteracion, sesion.Proceso.IdProceso.Value, sesion.UserID, Socios))
                    {
                        Success(frmHome, "Se guardo correctamente el registro de pago.");

                        // The sum of TotalSociosIteraciones across all progress rows is compared
                        // with TotalSociosEjercicio from the first row. For example, iterations
                        // paying 4, 3 and 3 partners reach 10, which meets a year total of 10. An
                        // empty progress list ends in the error message.
                        IList<AvanceDistribucionDTO> avance = GeneralBLL.ObtenerAvanceDistribucion(sesion.Proceso.IdProceso.Value);
                        if (avance.Count > 0)
                        {
                            var totalSociosIteraciones = avance.Sum(x => x.TotalSociosIteraciones);
                            var totalSocios = avance.First().TotalSociosEjercicio;
                            // The session is read again after the payment was saved, instead of
                            // reusing the copy read at the start of the method.
                            sesion = ObtenerSesion();
                            // Iteration states numbered below Completado count as unfinished, so
                            // this depends on the order of the enumEstadoIteracion values. The
                            // process moves on, and finance is mailed, only when all partners are
                            // covered and no iteration is unfinished.
                            if (totalSociosIteraciones >= totalSocios && sesion.Iteraciones.Where(xx => xx.IdEstadoIteracion < (int)enumEstadoIteracion.Completado).Count() == 0)
                            {
                                if (RrhhBLL.CambiarEstadoIteracionYProceso(sesion.Proceso.IdProceso.Value, IdIteracion))
                                {
                                    try
                                    {
                                        QEmail q = new QEmail();
                                        q.DestinatariosCopia = "";
                                        q.Destinatarios = GeneralBLL.GetEmailsFinanzas();
                                        q.Subject = "El proceso ha cambiado de estado.";
                                        q.Contenido = "La iteración cambió al estado -> Iteración Completada.<br/>Por favor realice los ajustes correspondientes. <br/> El proceso ha cambiado al estado -> Ajustes Pendientes.";
                                        Tools.SendMail(q);
                                        Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                                    }
                                    catch (Exception ex)
                                    {
                                        Tools.GrabarErrorLog(ex);
                                        Danger(frmHome, "Ocurrió un error en el envío del mail.");
                                    }
                                    return Json(new { success = true });
                                }
                                else
                                {
                                    Danger(frmHome, "Ocurrió un error en la verificación de fin de proceso.");
                                }
                            }
                            else
                            {
                                if (RrhhBLL.CambiarEstadoIteracion(sesion.Proceso.IdProceso.Value, IdIteracion))
                                {
                                    Success(frmHome, "Se ha completado la iteración correctamente.");
                                    return Json(new { success = true });
                                }
                                else
                                {
                                    Danger(frmHome, "Ocurrió un error en la verificación de fin de proceso.");
                                }
                            }
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrio un error al guardar el registro de pago.");
                        }
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrio un error al guardar el registro de pago.");
                    }
                }
                catch (Exception ex)
                {
                    Tools.GrabarErrorLog(ex);
                    Danger(frmHome, "Error al guardar el registro de pago.");
                }
            }
            else
            {
                Danger(frmHome, "La iteración ha cambiado de estado. No se puede realizar el registro de los pagos.");
            }

            return Json(new { success = false });
        }

        /// <summary>
        /// Builds a fixed-width bank payment file: one header record, one detail record per
        /// selected partner, then a closing record. It is sent as CRLF-separated text and stored in
        /// TempData under a new GUID, which is returned so a later request can retrieve the bytes.
        /// The layout adds up to 150 characters per record when every value fits its width.
        /// </summary>
        public JsonResult GenerarTxt(List<string> Socios, int TipoBanco, int IdIteracion)
        {
            try
            {
                List<InfoCuentaSocioDTO> lista = RrhhBLL.GetInfoCuentasSocios(Socios, IdIteracion);
                var infoCuentaTordevikDTO = RrhhBLL.GetInfoCuentaTordevik(TipoBanco, IdIteracion);
                string encabezado = "";
                string headerID = "*H2";

                // "D" formats pad on the left with zeros but never cut. A convenio number with
                // more than 6 digits, or a CUIT with more than 11, widens the record and shifts
                // every later field.
                string tordevikAccountNumber = infoCuentaTordevikDTO.NroConvenio.ToString("D6");

                string cuitEmpresa = infoCuentaTordevikDTO.Cuit.ToString("D11");
                string tipoCuentaM = (infoCuentaTordevikDTO.TipoCuenta == (int)enumTipoCuentaSocio.Caja_Ahorro) ? "A" : "C";
                string tipoMoneda = "1";
                string cuentaM = infoCuentaTordevikDTO.NroCuenta.ToString("D12");
                string reservado = "00000000000000000000000000";

                // Amounts are whole units padded to 12 digits, followed by "00" for cents. For
                // example, a total of 1234 becomes 000000001234 plus "00", 14 characters.
                string importeTotal = (lista.Sum(x => x.Importe)).ToString("D12") + "00";

                string fecha;

                fecha = infoCuentaTordevikDTO.FechaPago.ToString("yyyyMMdd");

                string libre = "";
                libre = libre.PadRight(68, ' ');

                // Header widths: 3 + 6 + 11 + 1 + 1 + 12 + 26 + 14 + 8 + 68 = 150. The closing
                // record below is 2 + 6 + 7 + 135 = 150, and its 7-digit count is the number of
                // detail rows.
                encabezado = headerID + tordevikAccountNumber + cuitEmpresa + tipoCuentaM + tipoMoneda +
                             cuentaM + reservado + importeTotal + fecha + libre;

                var tipoRegistro = "*F";
                string filler = "";
                filler = filler.PadRight(135, ' ');
                string amountRecords = lista.Count.ToString("D7");
                string endLine = tipoRegistro + tordevikAccountNumber + amountRecords + filler;

                string body = "";
                string detalleNombre = "";
                string tipoCuentaS = "1";
                string codBanco = "32";
                string tipoMonedaRow = "1";
                string filler1 = "";
                filler1 = filler1.PadRight(15, ' ');
                string filler2 = "";
                filler2 = filler2.PadRight(22, ' ');
                string fechaDisponiblePago = System.DateTime.Today.ToString("yyyyMMdd");
                string codigoConcepto = infoCuentaTordevikDTO.CodigoConcepto.ToString("D2");
                string codigoRechazo = "  ";
                string filler3 = "";
                filler3 = filler3.PadRight(9, ' ');



                foreach (InfoCuentaSocioDTO item in lista)
                {
                    // Names are padded and then cut to exactly 16 characters. That is the only
                    // field here that is truncated; every other field only pads.
                    detalleNombre = item.NombreApellido.PadRight(16).Substring(0, 16);
                    // Detail widths: 16 name, 11 CUIL, 8 payment date, 1 account letter, 1, 12
                    // account, 26 CBU, 2 bank code, 1 currency, 14 amount, 15 + 22 filler, 8
                    // availability date, 2 concept, 2 rejection, 9 filler, which makes 150. Only
                    // one of the two account fields is filled with the CBU, depending on
                    // TipoBanco; the other is all zeros.
                    body = body + detalleNombre + item.Cuil.ToString("D11") + fecha + (item.TipoDeCuenta ? "A" : "C") + tipoCuentaS + ((TipoBanco == (int)enumTipoBancoCBU.Frances_886) ? item.Cbu.PadLeft(12, '0') : "000000000000") +
                           ((TipoBanco == (int)enumTipoBancoCBU.BAPRO_923) ? item.Cbu.PadLeft(26, '0') : "00000000000000000000000000") + codBanco + tipoMonedaRow + item.Importe.ToString("D12") + "00" + filler1 + filler2 + fechaDisponiblePago + codigoConcepto + codigoRechazo + filler3 + "\r\n";
                }


                string id = Guid.NewGuid().ToString();

                using (MemoryStream stream = new MemoryStream())
                {
                    // Flush and Close write everything to the MemoryStream. ToArray still works
                    // after the stream is closed, which is why it is called after Close. Widths
                    // count characters; StreamWriter's default UTF-8 encoding stores a non-ASCII
                    // character in more than one byte.
                    TextWriter txt = new StreamWriter(stream);
                    txt.Write(encabezado + "\r\n" + body + endLine);
                    txt.Flush();
                    txt.Close();
                    TempData[id] = stream.ToArray();
                }
                return Json(new { success = true, id = id });
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                Danger(frmHome, "Se produjo un error al generar el documento de pago.");
            }

            return Json(new { success = false });
        }
        #endregion

        #region Util

        /// <summary>
        /// Fills an email template with a partner's figures. It writes Descuentos (retentions plus
        /// travel) back into the passed DTO, then replaces the {…} placeholders with values
        /// formatted as N0 in the current culture.
        /// </summary>
        private StringBuilder CargarDatosEmailSocio(string data, DistribucionDTO item, DateTime fecha, ProcesoDTO proceso)
        {
            StringBuilder sb = new StringBuilder();
            string simbolo = item.PagoEnPesos ? "$ " : "U$D ";
            string moneda = item.PagoEnPesos ? "pesos" : "dólares";
            item.Descuentos = item.Retenciones + item.GastosViajes;
            sb.Append(data);
            sb.Replace("{fecha}", fecha.Date.ToString("dd/MM/yyyy"));
            sb.Replace("{ejercicioDesde}", proceso.EjercicioDesde.ToString());
            // If EjercicioDesde is null, adding 1 gives null, and both year placeholders are
            // replaced with empty text.
            sb.Replace("{ejercicioHasta}", (proceso.EjercicioDesde + 1).ToString());
            sb.Replace("{simbolo}", simbolo);
            sb.Replace("{importeBruto}", item.ImporteBruto.ToString("N0"));
            if (item.GastosViajes == 0)
            {
                // When travel expenses are 0, the table row with class gastosViajes is removed
                // instead of showing a zero. The lazy [\s\S]*? match spans line breaks and stops
                // at the first </tr>. For example, Retenciones 1500 with GastosViajes 0 gives
                // Descuentos 1500 and no travel row.
                Match mGastos = Regex.Match(sb.ToString(), "<tr class=\"gastosViajes\">[\\s\\S]*?</tr>");
                if (mGastos.Success)
                {
                    sb.Replace(mGastos.Value, "");
                }
            }
            else
            {
                sb.Replace("{gastosViajes}", item.GastosViajes.ToString("N0"));
            }
            if (item.Retenciones == 0)
            {
                Match mRet = Regex.Match(sb.ToString(), "<tr class=\"retenciones\">[\\s\\S]*?</tr>");
                if (mRet.Success)
                {
                    sb.Replace(mRet.Value, "");
                }
            }
            else
            {
                sb.Replace("{retenciones}", item.Retenciones.ToString("N0"));
            }
            sb.Replace("{descuentos}", item.Descuentos.ToString("N0"));
            // If Importe is null, the conditional call gives null, and StringBuilder.Replace with
            // a null replacement simply removes the placeholder.
            sb.Replace("{importeNeto}", item.Importe?.ToString("N0"));
            sb.Replace("{moneda}", moneda);
            return sb;

        }

        /// <summary>
        /// Sends one fixed test message through Tools.SendMail and returns plain text saying
        /// whether it went through.
        /// </summary>
        public IActionResult TestEmailSocio()
        {
            try
            {
                QEmail q = new QEmail();
                q.DestinatariosCopia = "";
                string email = "usuario.pruebas@proveedor.example";
                q.Destinatarios = email;
                q.Subject = "PRUEBA ENVIO EMAIL";
                q.Contenido = "Estoy probando enviar email";
                Tools.SendMail(q);
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return Content("Error en envío de email");
            }
            return Content("Envío de email correcto.");
        }

        /// <summary>
        /// Sends a test message directly with SmtpClient, reading the sender and server from
        /// EmailsSettings in Startup.StaticConfig instead of going through Tools.
        /// </summary>
        public IActionResult SendEmail()
        {
            try
            {
                var fromAddress = Startup.StaticConfig.GetValue<string>("EmailsSettings:FROM");
                var fromName = Startup.StaticConfig.GetValue<string>("EmailsSettings:DISPLAY");
                var smtpServer = Startup.StaticConfig.GetValue<string>("EmailsSettings:SERVER");
                MailAddress from = new MailAddress(fromAddress, fromName, Encoding.GetEncoding("iso-8859-1"));
                using (SmtpClient smtp = new SmtpClient("smtp.example.com"))
                {
                    smtp.EnableSsl = false;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Host is set from configuration after construction, which replaces the host
                    // given to the constructor, so the configured SERVER is the one used to send.
                    smtp.Host = smtpServer;
                    // The client authenticates with the process's default credentials over an
                    // unencrypted connection. Both disposals (mail and client) run before the
                    // success text is returned.
                    smtp.UseDefaultCredentials = true;

                    using (var mail = new MailMessage())
                    {
                        mail.From = from;
                        mail.To.Add("usuario.pruebas@proveedor.example");
                        mail.Subject = "Test";
                        mail.Body = "Test";
                        smtp.Send(mail);
                    }
                }
                return Content("Envío de email correcto.");
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return Content("Error en envío de email");
            }

        }
        #endregion
    }
}
