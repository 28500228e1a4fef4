/*
 * Serves the partner screens of a profit-distribution process as MVC actions that return partial
 * views, JSON for AJAX calls, or generated files. Most actions read the session through
 * ObtenerSesion for the process id, user id or role, and hand data work to the static
 * IndependienteBLL and GeneralBLL classes. Each outcome comes back as a JSON result flag plus a
 * message queued with Success or Danger, and exceptions are logged with Tools.GrabarErrorLog.
 * Spreadsheet uploads are joined to the process's partners and accepted only when the matched
 * count equals the database count. Files are built in memory: a fixed-width payment TXT, Rotativa
 * PDF receipts, a zip of receipts and EPPlus workbooks.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DistribucionUtilidades.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using BLL = DistribucionUtilidades.BLL;
using System.Dynamic;
using DistribucionUtilidades.Models.Q;
using DistribucionUtilidades.Models.VM;
using DistribucionUtilidades.Models.DTO;
using log4net;
using log4net.Repository.Hierarchy;
using System.Data;
using Microsoft.Extensions.Configuration;
using System.Net.Mail;
using System.DirectoryServices.AccountManagement;
using OfficeOpenXml;
using Rotativa.AspNetCore;
using Rotativa.AspNetCore.Options;
using System.IO.Compression;

namespace DistribucionUtilidades.Controllers
{
    /// <summary>
    /// Relies on members inherited from BaseController: ObtenerSesion for the current session,
    /// Success and Danger for queuing messages, and the frmHome message key used by most actions
    /// below.
    /// </summary>
    public class IndependienteController : BaseController
    {
        /// <summary>
        /// Message key that the dropdown loaders pass to Danger, which keeps their errors apart
        /// from the page-level messages queued under frmHome.
        /// </summary>
        private const string frmCombo = "Combo";
        private const string frmModal = "Modal";

        /// <summary>
        /// Only forwards the configuration to BaseController. Besides the two key constants, this
        /// class keeps no state of its own between requests.
        /// </summary>
        public IndependienteController(IConfiguration configuration) : base(configuration)
        {
        }

        #region Borrador de Impuestos Estimados
        /// <summary>
        /// Returns only the shell of the estimated-tax draft screen; the table inside it comes from
        /// CargarDataTablaBorradorImpuestos. Any exception raised while creating the result is
        /// logged and replaced by the generic error partial.
        /// </summary>
        public IActionResult CargarBorradorImpuestosEstimados()
        {
            try
            {
                return PartialView("_BorradorImpuestosEstimados");
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Builds the draft table from one of two sources. When the posted list is empty it loads
        /// the stored draft for the session's process; otherwise it re-renders exactly the rows
        /// that were posted, such as those returned by ValidarDatosExcelBorradorImpuestos. Either
        /// way the rows are then split by SocioEgreso, so each row lands in exactly one of the two
        /// lists. There is no try/catch here, so a failing load is not turned into the error
        /// partial.
        /// </summary>
        public IActionResult CargarDataTablaBorradorImpuestos(List<SocioImpuestosDTO> data)
        {
            Sesion sesion = ObtenerSesion();

            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
            List<SocioImpuestosDTO> socios;
            ImpuestosEstimadosSociosVM VM = new ImpuestosEstimadosSociosVM();
            // Example: a first load posts an empty list and reads the saved draft, while posting
            // three edited rows skips the database and shows only those three.
            if (data.Count() == 0)
            {
                socios = BLL.IndependienteBLL.GetBorradorImpuestosEstimados(sesion.Proceso.IdProceso.Value);
            }
            else
            {
                socios = data;
            }
            VM.Socios = socios.Where(x => !x.SocioEgreso).ToList();
            VM.ExSocios = socios.Where(x => x.SocioEgreso).ToList();
            return PartialView("_TablaBorradorImpuestosEstimados", VM);
        }

        /// <summary>
        /// Joins the two posted lists into one, with Socios before ExSocios, and saves them
        /// together with the process id and user id. A false return from the BLL and an exception
        /// both give result false, but only the exception is logged. A null Socios or ExSocios list
        /// makes Concat throw, which ends in the catch.
        /// </summary>
        public JsonResult GuardarBorradorImpuestos(ImpuestosEstimadosSociosVM Data)
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                List<SocioImpuestosDTO> socios = Data.Socios.Concat(Data.ExSocios).ToList();
                if (BLL.IndependienteBLL.GuardarBorradorImpuestosEstimados(socios, sesion.Proceso.IdProceso.Value, sesion.UserID))
                {
                    Success(frmHome, "Los datos se guardaron correctamente.");
                    return Json(new { result = true });
                }
                else
                {
                    Danger(frmHome, "Ocurrió un error al intentar guardar los datos.");
                    return Json(new { result = false });
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Danger(frmHome, "Error al guardar los datos del borrador.");
                return Json(new { result = false });
            }
        }
        /// <summary>
        /// Echoes the posted row straight back into the edit modal. Nothing is loaded or validated
        /// here, so the modal shows exactly the values the client sent.
        /// </summary>
        public IActionResult ModalEdicionImpuestosSocio(QEdicionImpuestosBorrador Data)
        {
            return PartialView("_ModalEdicionImpuestosBorradorSocio", Data);
        }

        /// <summary>
        /// Checks an uploaded spreadsheet against the process's partner list without saving
        /// anything. Tools.TempMenssage is cleared before extraction starts. On acceptance the JSON
        /// carries the joined rows with their computed totals; on any rejection it carries result
        /// false, and a Danger message gives the reason, whether that is a missing file, a count
        /// mismatch or an exception.
        /// </summary>
        [HttpPost]
        public JsonResult ValidarDatosExcelBorradorImpuestos(IFormFile file)
        {
            Sesion sesion = ObtenerSesion();
            Tools.TempMenssage.Clear();
            IList<QBorradorImpuestosEstimadosExcel> datosExcel = new List<QBorradorImpuestosEstimadosExcel>();

            if (file != null)
            {
                try
                {
                    // CARGO LOS DATOS DEL EXCEL EN LA LISTA Q
                    var lista = Tools.GenericExtraerDatosExcel<QBorradorImpuestosEstimadosExcel>(file, datosExcel).ToList();
                    // Reference list of the partners and former partners of the session's process.
                    // It supplies the display name and the ExSocio flag, so neither of these is
                    // taken from the file.
                    var BD = BLL.GeneralBLL.GetIdSociosYExSocios(sesion.Proceso.IdProceso.Value);

                    // JOIN PARA CONCATENAR LOS QUERIES Y HACER LA INSERCIÓN POR MASSIVE COPY
                    var insertSocios = from s in datosExcel
                                       join sId in BD on s.IdPersona?.ToUpper() equals sId.IdPersona?.ToUpper()
                                       select new SocioImpuestosDTO()
                                       {
                                           // The join upper-cases IdPersona on both sides, so an
                                           // id typed in lower case in the file still pairs with
                                           // the stored upper-case id, and the upper-cased form is
                                           // kept. File rows with no match are dropped by the
                                           // inner join. Total is the sum of the six amounts; for
                                           // example 100 + 20 + 50 + 0 + 30 + 0 gives 150.
                                           IdPersona = s.IdPersona?.ToUpper(),
                                           Socio = sId.Socio,
                                           ImporteGanancias = s.ImporteGanancias,
                                           ImporteSaldoDDJJGanancias = s.ImporteSaldoDDJJGanancias,
                                           ImporteBienesPersonales = s.ImporteBienesPersonales,
                                           ImporteSaldoDDJJBienes = s.ImporteSaldoDDJJBienes,
                                           ImporteImpuestoCedular = s.ImporteImpuestoCedular,
                                           ImporteSaldoDDJJCedular = s.ImporteSaldoDDJJCedular,
                                           SocioEgreso = sId.ExSocio,
                                           Total = s.ImporteGanancias + s.ImporteSaldoDDJJGanancias +
                                           s.ImporteBienesPersonales + s.ImporteSaldoDDJJBienes +
                                           s.ImporteImpuestoCedular + s.ImporteSaldoDDJJCedular
                                       };
                    // Accepts the file only when the number of matched rows equals the number of
                    // partners and former partners in the process. For example, 12 in the database
                    // and 11 matched rows rejects the file. The query is deferred, so Count() runs
                    // the join once and the JSON serializer runs it again.
                    if (insertSocios.Count() == BD.Count())
                    {
                        return Json(new { result = true, data = insertSocios });
                    }
                    Danger(frmHome, "Los datos del archivo adjunto no coinciden con la base de datos. Por favor verifique que contengan todos los Socios/ExSocios del proceso actual.");
                }
                catch (Exception e)
                {
                    Tools.GrabarErrorLog(e);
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
        #endregion

        #region Carga de informacion de cuentas Independiente para Socios

        /// <summary>
        /// Picks the screen mode from the session role. Role 2 gets "Finanzas"; any other value,
        /// including a missing role, gets "RRHH", because a null compared with 2 is false.
        /// </summary>
        public IActionResult CargaInformacionCuentas()
        {
            Sesion sesion = ObtenerSesion();
            CargaInformacionCuentaVM VM = new CargaInformacionCuentaVM()
            {
                Modo = sesion.Rol == 2 ? "Finanzas" : "RRHH"
            };
            return PartialView("_CargaInformacionCuenta", VM);
        }

        /// <summary>
        /// Prepares the modal for the single Tordevik account record. If none exists, a blank DTO
        /// is returned in "ALTA" mode; otherwise the stored record is returned in "EDICION" mode.
        /// GuardarInfoCuentaTordevik reads this Modo back from the posted data to choose between
        /// insert and update.
        /// </summary>
        public IActionResult ModalInfoCuentaTordevik()
        {
            InformacionTordevikDTO data = BLL.IndependienteBLL.GetInformacionCuentaTordevik();

            if (data == null)
            {
                data = new InformacionTordevikDTO();
                data.Modo = "ALTA";
            }
            else
            {
                data.Modo = "EDICION";
            }

            return PartialView("_ModalInfoCuentaTordevik", data);
        }

        /// <summary>
        /// Chooses insert or update from the posted Modo. Exactly "ALTA" inserts; any other value,
        /// including null, updates. The insert reports success as a bool and the update as an
        /// affected-row count, where only a count above zero counts as success. For example, an
        /// update that matches no row returns 0 and shows the error message.
        /// </summary>
        public JsonResult GuardarInfoCuentaTordevik(InformacionTordevikDTO data)
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                if (data.Modo == "ALTA")
                {
                    if (BLL.IndependienteBLL.InsertInfoCuentaTordevik(data, sesion.UserID))
                    {
                        Success(frmHome, "Los datos se guardaron correctamente.");
                        return Json(new { result = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al intentar guardar los datos.");
                        return Json(new { result = false });
                    }
                }
                else
                {
                    if (BLL.IndependienteBLL.UpdateInfoCuentaTordevik(data, sesion.UserID) > 0)
                    {
                        Success(frmHome, "La información se actualizó correctamente.");
                        return Json(new { result = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al intentar guardar los datos.");
                        return Json(new { result = false });
                    }
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Danger(frmHome, "Error al guardar los datos.");
                return Json(new { result = false });
            }
        }

        /// <summary>
        /// Feeds the account grid with an array of exactly one element on success: the stored
        /// record, or an empty DTO when none exists, so the grid always has one row. The array is
        /// empty only when the lookup throws, and in that case the status is 404 and an error
        /// message is queued.
        /// </summary>
        public JsonResult LlenarGrillaInfoCuentaTordevik()
        {
            IList<InformacionTordevikDTO> lst = new List<InformacionTordevikDTO>();
            try
            {
                InformacionTordevikDTO info = BLL.IndependienteBLL.GetInformacionCuentaTordevik();
                if (info == null)
                {
                    lst.Add(new InformacionTordevikDTO());
                }
                else
                {
                    lst.Add(info);
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmHome, "Error al obtener los registros.");
            }
            return Json(new
            {
                data = lst.ToArray()
            }, new JsonSerializerSettings());

        }

        /// <summary>
        /// Fills the shared DDLBasicCombo partial. identif becomes the control name, so the same
        /// action can populate several dropdowns on one page. On failure the partial still renders
        /// with whatever the VM holds, along with status 404 and a message under frmCombo.
        /// </summary>
        public IActionResult LlenarComboTipoCuenta(string identif)
        {
            BasicVM VM = new BasicVM();
            try
            {
                VM.iLista = BLL.IndependienteBLL.GetTipoCuenta();
                VM.nombre = identif;
                VM.placeholder = "Seleccione tipo de cuenta...";
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener los tipos de cuentas.");
            }
            return PartialView("DDLBasicCombo", VM);
        }

        #region Grilla de Carga de informacion de cuentas de Socios

        /// <summary>
        /// Returns all partner account records under data for the grid. On failure the array is
        /// empty and the status is 404.
        /// </summary>
        public JsonResult LlenarGrillaInfoSociosCuentas()
        {
            IList<InformacionSocioDTO> lst = new List<InformacionSocioDTO>();
            try
            {
                lst = BLL.IndependienteBLL.GetInformacionSociosCuentas();
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmHome, "Error al obtener los registros.");
            }
            return Json(new
            {
                data = lst.ToArray()
            }, new JsonSerializerSettings());

        }

        /// <summary>
        /// Opens the partner account modal. With an id it loads that record and marks it "EDICION";
        /// without one it starts a blank "ALTA" record. GuardarDatosCuentaSocio uses this mode to
        /// choose between insert and update.
        /// </summary>
        public IActionResult ModalInfoSocio(int? IdSocio)
        {
            InformacionSocioDTO data = new InformacionSocioDTO();
            if (IdSocio.HasValue) //si viene un Id recupero los datos de ese id
            {
                data = BLL.IndependienteBLL.GetInfoSocioById(IdSocio.Value);
                data.Modo = "EDICION";
            }
            else
            {
                data.Modo = "ALTA";
            }
            return PartialView("_ModalInfoSocio", data);
        }

        /// <summary>
        /// Search endpoint for the partner picker. The typed text q goes to GetSociosLike, and the
        /// matches come back under data. A failure gives an empty array and status 404.
        /// </summary>
        public JsonResult LlenarComboSocios(string q)
        {
            IList<BasicS> lst = new List<BasicS>();
            try
            {
                lst = BLL.IndependienteBLL.GetSociosLike(q);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener los Nombres");
            }
            return Json(new
            {
                data = lst.ToArray()
            }, new JsonSerializerSettings());

        }

        /// <summary>
        /// Same combo pattern as LlenarComboTipoCuenta, but with the bank list as options and its
        /// own frmCombo error message.
        /// </summary>
        public IActionResult LlenarComboBanco(string identif)
        {
            BasicVM VM = new BasicVM();
            try
            {
                VM.iLista = BLL.IndependienteBLL.GetBancos();
                VM.nombre = identif;
                VM.placeholder = "Seleccionar Banco...";
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener los Bancos.");
            }
            return PartialView("DDLBasicCombo", VM);
        }

        /// <summary>
        /// The email rule runs before the mode switch, so it applies to inserts and edits alike: a
        /// user for whom CheckEsExSocio returns a positive count must have an Email. In "ALTA"
        /// mode, a positive CheckSocio count means the user already has a record, and the save is
        /// refused with a hint to use the grid's Editar button. Any other Modo goes straight to
        /// UpdateInfoCuentaSocio.
        /// </summary>
        public JsonResult GuardarDatosCuentaSocio(InformacionSocioDTO data)
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                if (BLL.IndependienteBLL.CheckEsExSocio(data.IdUsuario) > 0 && string.IsNullOrEmpty(data.Email))
                {
                    Danger(frmHome, "El campo Email debe ser ingresado obligatoriamente para los ExSocios.");
                    return Json(new { result = false });
                }

                if (data.Modo == "ALTA")
                {
                    if (BLL.IndependienteBLL.CheckSocio(data.IdUsuario) > 0)
                    {
                        Danger(frmHome, "El usuario ya ha sido cargado. Por favor, edite sus campos a través del boton Editar de la grilla.");
                    }
                    else
                    {
                        if (BLL.IndependienteBLL.InsertInfoCuentaSocio(data, sesion.UserID))
                        {
                            Success(frmHome, "Los datos se guardaron correctamente.");
                            return Json(new { result = true });
                        }
                        else
                        {
                            Danger(frmHome, "Ocurrió un error al guardar los datos.");
                            return Json(new { result = false });
                        }
                    }
                }
                else
                {
                    if (BLL.IndependienteBLL.UpdateInfoCuentaSocio(data, sesion.UserID))
                    {
                        Success(frmHome, "Los datos se guardaron correctamente.");
                        return Json(new { result = true });
                    }
                    else
                    {
                        Danger(frmHome, "Ocurrió un error al guardar la edición de los datos.");
                        return Json(new { result = false });
                    }
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Danger(frmHome, "Error al guardar los datos.");
                return Json(new { result = false });
            }
            // Reached only from the duplicate-user branch of "ALTA" mode, which is the one path
            // above that queues a message without returning.
            return Json(new { result = false });
        }

        /// <summary>
        /// Deletes one partner account record by its id and passes the session user id along. An
        /// affected count above zero is success, and zero means nothing was removed.
        /// </summary>
        public JsonResult DeleteInfoSocio(int IdInfoCuentaSocio)
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                if (BLL.IndependienteBLL.EliminarInfoSocio(IdInfoCuentaSocio, sesion.UserID) > 0)
                {
                    Success(frmHome, "Los datos se eliminaron correctamente.");
                    return Json(new { result = true });
                }
                else
                {
                    Danger(frmHome, "Ocurrió un error al eliminar las cuentas del socio.");
                    return Json(new { result = false });
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmHome, "Error al eliminar los daots.");
                return Json(new { result = false });
            }
        }
        #endregion

        #endregion

        #region Descarga de Txts - Pagos a Socios

        /// <summary>
        /// Returns the container of the owed-payments screen. The peso and dollar lists each have
        /// their own action, DistribucionPesos and DistribucionDolares.
        /// </summary>
        public IActionResult CargarPagosAdeudados()
        {
            return PartialView("_CargaPagosAdeudados");
        }

        /// <summary>
        /// Loads owed payments with the flag set to true and renders the peso view.
        /// DistribucionDolares makes the same call with false and renders the dollar view.
        /// </summary>
        public IActionResult DistribucionPesos()
        {
            try
            {
                List<PagoAdeudadoDTO> data = BLL.IndependienteBLL.GetPagosAdeudados(true);
                return PartialView("_DistribucionPesos", data);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        public IActionResult DistribucionDolares()
        {
            try
            {
                List<PagoAdeudadoDTO> data = BLL.IndependienteBLL.GetPagosAdeudados(false);
                return PartialView("_DistribucionDolares", data);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Records the listed payments and passes the currency flag through to the BLL unchanged. A
        /// false return and an exception both give result false.
        /// </summary>
        public JsonResult RegistrarPagosAdeudados(List<PagoAdeudadoDTO> Socios, bool PagoEnPesos)
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                if (BLL.IndependienteBLL.UpdatePagosAdeudados(Socios, PagoEnPesos, sesion.UserID))
                {
                    Success(frmHome, "Se registró correctamente el pago.");
                    return Json(new { result = true });
                }
                else
                {
                    Danger(frmHome, "Ocurrio un error al registrar el pago.");
                    return Json(new { result = false });
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Danger(frmHome, "Error al guardar el registro del pago.");
                return Json(new { result = false });
            }
        }

        /// <summary>
        /// Builds the bank payment TXT for the selected partners after three checks, in order.
        /// First, the payment date must be today or later. Second, CheckInfoCuentasSocios must
        /// return as many account records as partners were posted. Third, every record must have a
        /// CBU. A failed check queues a message and returns result false. On success the file bytes
        /// are kept in TempData and only their key is returned, and after that the payment date is
        /// saved for the partners.
        /// </summary>
        public JsonResult GenerarTxtPagosAdeudados(List<PagoAdeudadoDTO> Socios, int TipoBanco, DateTime FechaPago)
        {
            // DateTime.Today has no time part, so a payment date of today passes and a date of
            // yesterday fails with the date message.
            if (FechaPago >= DateTime.Today)
            {
                List<InfoCuentaSocioDTO> infoCuentas = BLL.IndependienteBLL.CheckInfoCuentasSocios(Socios);
                // Example: 5 partners posted but only 4 account records found stops here, because
                // no detail line can be built for the fifth partner.
                if (infoCuentas.Count() == Socios.Count)
                {
                    if (infoCuentas.Where(x => x.Cbu != null).Count() == Socios.Count)
                    {
                        try
                        {
                            // Paying-side account data for the chosen bank type. It supplies the
                            // header's agreement number, CUIT, account type and account number,
                            // plus the concept code repeated on every detail line.
                            InfoCuentaTordevikDTO infoTordevik = BLL.IndependienteBLL.GetInfoCuentaTordevik(TipoBanco);

                            // The header is one fixed-width line of 150 characters: 3 + 6 + 11 + 1
                            // + 1 + 12 + 26 + 14 + 8 + 68. These widths hold only while each
                            // number fits its D-format width, because the D format pads with
                            // leading zeros but never truncates.
                            string primerFila = "";
                            string cabecera = "*H2";

                            // D6 left-pads with zeros, so agreement 1234 becomes "001234". The
                            // CUIT and the account number follow the same rule at 11 and 12
                            // digits.
                            string nroConvenio = infoTordevik.NroConvenio.ToString("D6");
                            string CUIT = infoTordevik.Cuit.ToString("D11");
                            // Only the savings-account type maps to "A"; every other account type
                            // is written as "C".
                            string tipoCuenta = infoTordevik.TipoCuenta == (int)enumTipoCuentaSocio.Caja_Ahorro ? "A" : "C";
                            string monedaCuenta = "1";
                            string nroCuenta = infoTordevik.NroCuenta.ToString("D12");
                            string caracteresVacios = "00000000000000000000000000";
                            // The header amount is the sum of all detail amounts, so the header
                            // agrees with the lines by construction. Example: amounts 1500 and
                            // 2500 sum to 4000, which is written as "000000004000" plus "00",
                            // filling the 14-character field.
                            string importe = infoCuentas.Sum(x => x.Importe).ToString("D12") + "00"; //Le agregamos 00 al final por ser moneda con 2 decimales
                            string fechaPagoString = FechaPago.ToString("yyyyMMdd");
                            string variosEnBlanco = "";
                            variosEnBlanco = variosEnBlanco.PadRight(68, ' '); //Decimos que dentro de este string tenemos que poner 68 veces un vacio => ' '
                            primerFila = cabecera + nroConvenio + CUIT + tipoCuenta + monedaCuenta + nroCuenta + caracteresVacios + importe + fechaPagoString + variosEnBlanco;


                            // The trailer is also 150 characters: "*F", the same agreement number
                            // as the header, the record count and 135 blanks. For example, 4
                            // detail lines give a count of "0000004".
                            string ultimaFila = "";
                            string codigoUltimaFila = "*F";
                            string ultimaFilaVariosEnBlanco = "";
                            ultimaFilaVariosEnBlanco = ultimaFilaVariosEnBlanco.PadRight(135, ' '); //Decimos que dentro de este string tenemos que poner 135 veces un vacio => ' '
                            string cantidadRegistros = infoCuentas.Count().ToString("D7"); //Convertimos la cantidad de registros a un string de 7 caracteres, rellenando con 0 el lado izquierdo. 
                            ultimaFila = codigoUltimaFila + nroConvenio + cantidadRegistros + ultimaFilaVariosEnBlanco;

                            // Each detail line built below is 150 characters plus CRLF: 16 name,
                            // 11 CUIL, 8 payment date, 1 account type, 1 record code, 12 and 26
                            // account fields, 2 bank code, 1 currency, 14 amount, 15 and 22
                            // blanks, 8 load date, 2 concept, 2 return cause and 9 blanks.
                            string filasDetalle = "";
                            string nombreApellido = "";
                            string codigoRegistro = "1";
                            string codigoBanco = "32";
                            string codigoMonedaCuenta = "1";
                            string previsional = "";
                            previsional = previsional.PadRight(15, ' '); //Decimos que dentro de este string tenemos que poner 15 veces un vacio => ' '
                            string otroCampoVacio = "";
                            otroCampoVacio = otroCampoVacio.PadRight(22, ' '); //Decimos que dentro de este string tenemos que poner 22 veces un vacio => ' '
                            string fechaPago = DateTime.Today.ToString("yyyyMMdd"); //Fecha de carga del txt, por ende, hoy.
                            // Concept code padded to two digits, so 5 becomes "05". The same code
                            // is written on every detail line.
                            string codigoConcepto = infoTordevik.CodigoConcepto.ToString("D2");
                            string codigoCausalDevolucion = "  ";
                            string variosEnBlancoFin = "";
                            variosEnBlancoFin = variosEnBlancoFin.PadRight(9, ' '); //Decimos que dentro de este string tenemos que poner 9 veces un vacio => ' '

                            foreach (InfoCuentaSocioDTO item in infoCuentas)
                            {
                                // Names are forced to exactly 16 characters: short names are
                                // right-padded with spaces and long ones are cut, so a
                                // 20-character name keeps its first 16. A null NombreApellido
                                // throws here, and the catch below handles it.
                                nombreApellido = item.NombreApellido.PadRight(16).Substring(0, 16);
                                // Only one of the two account fields carries the CBU, chosen by
                                // TipoBanco. The Frances_886 type writes it into the 12-character
                                // field and BAPRO_923 into the 26-character field, with the other
                                // field left as zeros; for any other TipoBanco both fields are
                                // zeros. PadLeft never shortens a longer CBU. The first date on
                                // the line is the chosen payment date, and the later one is the
                                // load date.
                                filasDetalle += (nombreApellido +
                                item.Cuil.ToString("D11") +
                                fechaPagoString +
                                (item.TipoDeCuenta ? "A" : "C") +
                                codigoRegistro +
                                (TipoBanco == (int)enumTipoBancoCBU.Frances_886 ? item.Cbu.PadLeft(12, '0') : "000000000000") +
                                (TipoBanco == (int)enumTipoBancoCBU.BAPRO_923 ? item.Cbu.PadLeft(26, '0') : "00000000000000000000000000") +
                                codigoBanco +
                                codigoMonedaCuenta +
                                item.Importe.ToString("D12") +
                                "00" +
                                previsional +
                                otroCampoVacio +
                                fechaPago +
                                codigoConcepto +
                                codigoCausalDevolucion +
                                variosEnBlancoFin +
                                "\r\n");
                            }

                            //Aca va todo el TXT completo
                            string archivoTXT = primerFila + "\r\n" + filasDetalle + ultimaFila;
                            //Generamos un id para guardar el txt en memoria local al navegador
                            string gId = Guid.NewGuid().ToString();

                            // The StreamWriter closes the MemoryStream along with itself, but
                            // MemoryStream.ToArray still returns the written bytes after Close.
                            // The writer's default encoding is UTF-8 without a byte-order mark.
                            using (MemoryStream mStream = new MemoryStream())
                            {
                                TextWriter tw = new StreamWriter(mStream);
                                tw.Write(archivoTXT);
                                tw.Flush();
                                tw.Close();
                                // TempData keeps the bytes under the random key until a later
                                // request reads them. By default ASP.NET Core removes a TempData
                                // entry once it is read, so the key serves a single download.
                                TempData[gId] = mStream.ToArray();
                            }
                            // Runs only after the file bytes are already in TempData. An exception
                            // here is handled by the catch below in the same way as a failure
                            // while building the file.
                            BLL.IndependienteBLL.GuardarFechaPago(FechaPago, Socios);
                            return Json(new { result = true, value = gId });
                        }
                        catch (Exception e)
                        {
                            Tools.GrabarErrorLog(e);
                            Danger(frmHome, "Se produjo un error al generar el documento de pago.");
                        }
                    }
                    else
                    {
                        Danger(frmHome, "Falta información de cuenta/s");
                    }
                }
                else
                {
                    Danger(frmHome, "Falta información de cuenta/s");
                }
            }
            else
            {
                Danger(frmHome, "La fecha ingresada debe ser mayor o igual al día de hoy.");
            }
            return Json(new { result = false });
        }
        #endregion

        #region Consulta de pagos a Socios - Acumulado

        /// <summary>
        /// Returns an empty container for the payments query. The detail for a chosen process comes
        /// from ConsultaDePagosDetalle.
        /// </summary>
        public IActionResult ConsultaDePagos()
        {
            try
            {
                Sesion sesion = ObtenerSesion();

                ConsultaPagoContainerVM VM = new ConsultaPagoContainerVM();

                return PartialView("_ConsultaPagosContainer", VM);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }

        }

        /// <summary>
        /// Loads every partner payment of the given process and derives one grid column per payment
        /// iteration. An empty or null parameter returns the view with an empty VM, and a
        /// non-numeric one makes int.Parse throw, which shows the error partial.
        /// </summary>
        public IActionResult ConsultaDePagosDetalle(string idProcesoParam)
        {
            try
            {
                Sesion sesion = ObtenerSesion();
                ConsultaPagoVM VM = new ConsultaPagoVM();

                if (!String.IsNullOrEmpty(idProcesoParam))
                {
                    int idProceso = int.Parse(idProcesoParam);
                    List<ConsultaPagoDTO> data = BLL.IndependienteBLL.GetPagosSociosByProceso(idProceso);

                    // GroupBy keeps groups in the order their keys first appear, and the OrderBy
                    // inside each group sorts by that same key, so First simply takes the first
                    // row of each iteration. Example: rows for iterations 7, 7 and 9 give two
                    // representatives, 7 then 9.
                    var iteraciones = data.GroupBy(element => element.IdIteracion).Select(groups => groups.OrderBy(p => p.IdIteracion).First());

                    var GrillaPagos = iteraciones.ToList();
                    
                    foreach (var item in GrillaPagos)
                    {
                        // Column header built from the representative row: the month, a space, the
                        // payment date, " - ", and then "$" for pesos or "USD" otherwise. It is
                        // paired with the iteration id in the tuple.
                        string Descripcion = item.Mes + " " + item.FechaPago + " - " + (item.PagoEnPesos? "$" : "USD");
                        VM.ColIteracion.Add(new Tuple<string, int>(Descripcion, item.IdIteracion));
                    }

                    VM.Socios = data;
                }

                return PartialView("_ConsultaPagos", VM);
            }
            catch (Exception ex)
            {
                Tools.GrabarErrorLog(ex);
                return PartialView("_ErrorCargaVista");
            }

        }

        /// <summary>
        /// Same combo pattern as the other loaders, with the Ejercicio options taken from
        /// GeneralBLL.GetEjercicios.
        /// </summary>
        public IActionResult LlenarComboEjercicio(string identif)
        {
            BasicVM VM = new BasicVM();
            Sesion sesion = ObtenerSesion();
            try
            {
                IList<Basic> lista = BLL.GeneralBLL.GetEjercicios();
                VM.iLista = lista;
                VM.nombre = identif;
                VM.placeholder = "Seleccione Ejercicio...";
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener las opciones");
            }
            return PartialView("DDLBasicCombo", VM);
        }
        #endregion

        #region Impuestos Reales

        /// <summary>
        /// Collapses the accumulated tax rows into one total per person and splits them into a
        /// partner list and a former-partner list. The merge compares each row only with the
        /// previous one, so it relies on the BLL returning a person's rows next to each other; a
        /// person whose rows are not adjacent gets several entries. Example: rows A (Ganancias
        /// 100), A (50), B (30) produce A with 150 and B with 30.
        /// </summary>
        public IActionResult ConsultaDeImpuestosReales()
        {
            Sesion sesion = ObtenerSesion();
            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
            ConsultaImpuestosRealesVM VM = new ConsultaImpuestosRealesVM();
            try
            {
                List<ConsultaImpuestosRealesDTO> data = BLL.IndependienteBLL.GetAcumuladoSociosExSociosByIdProceso(sesion.Proceso.IdProceso.Value);
                string idPersona = "";
                foreach (ConsultaImpuestosRealesDTO item in data)
                {
                    // A repeat of the previous person adds every amount onto the last entry of the
                    // list chosen by this row's SocioEgreso.
                    if (idPersona == item.IdPersona)
                    {
                        if (!item.SocioEgreso)
                        {
                            var acumulado = VM.AcumuladoSocios.Last();
                            acumulado.Ganancias += item.Ganancias;
                            acumulado.BienesPersonales += item.BienesPersonales;
                            acumulado.SaldoDDJJGanancias += item.SaldoDDJJGanancias;
                            acumulado.SaldoDDJJBienes += item.SaldoDDJJBienes;
                            acumulado.SaldoDDJJCedular += item.SaldoDDJJCedular;
                            acumulado.ImpuestoCedular += item.ImpuestoCedular;
                            acumulado.ImporteTotal += item.ImporteTotal;
                        }
                        else
                        {
                            var acumulado = VM.AcumuladoExSocios.Last();
                            acumulado.Ganancias += item.Ganancias;
                            acumulado.BienesPersonales += item.BienesPersonales;
                            acumulado.SaldoDDJJGanancias += item.SaldoDDJJGanancias;
                            acumulado.SaldoDDJJBienes += item.SaldoDDJJBienes;
                            acumulado.SaldoDDJJCedular += item.SaldoDDJJCedular;
                            acumulado.ImpuestoCedular += item.ImpuestoCedular;
                            acumulado.ImporteTotal += item.ImporteTotal;
                        }
                    }
                    else
                    {
                        // A new person starts a fresh entry copied from this row, and the
                        // following rows of the same person accumulate into it.
                        if (!item.SocioEgreso)
                        {
                            VM.AcumuladoSocios.Add(new ConsultaImpuestosRealesDTO()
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
                                ImporteTotal = item.ImporteTotal
                            });
                        }
                        else
                        {
                            VM.AcumuladoExSocios.Add(new ConsultaImpuestosRealesDTO()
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
                                ImporteTotal = item.ImporteTotal
                            });
                        }
                    }
                    // Stored after the row is processed, so the next row is compared against this
                    // one.
                    idPersona = item.IdPersona;
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
            return PartialView("_ConsultaImpuestosReales", VM);
        }

        /// <summary>
        /// Lists one month's tax rows split by SocioEgreso. IdMes 0 means no month is chosen; the
        /// view is then returned with an empty VM and no query is made.
        /// </summary>
        public IActionResult ConsultaImpuestosRealesPorMes(int IdMes)
        {
            Sesion sesion = ObtenerSesion();
            ConsultaImpuestosRealesPorMesVM VM = new ConsultaImpuestosRealesPorMesVM();
            if (IdMes != 0)
            {
                try
                {
                    List<ConsultaImpuestosRealesDTO> data = BLL.IndependienteBLL.GetSociosExSociosByIdProcesoAndMes(sesion.Proceso.IdProceso.Value, IdMes);
                    VM.Socios = data.Where(x => !x.SocioEgreso).ToList();
                    VM.ExSocios = data.Where(x => x.SocioEgreso).ToList();
                }
                catch (Exception e)
                {
                    Tools.GrabarErrorLog(e);
                    return PartialView("_ErrorCargaVista");
                }
            }


            return PartialView("_ConsultaImpuestosRealesPorMes", VM);
        }

        /// <summary>
        /// Months offered on the query screen. LlenarComboMesImpuestosRealesCarga uses a separate
        /// BLL list for the load screen.
        /// </summary>
        public IActionResult LlenarComboMesImpuestosRealesConsulta(string identif)
        {
            Sesion sesion = ObtenerSesion();
            BasicVM VM = new BasicVM();
            try
            {
                VM.iLista = BLL.IndependienteBLL.GetMesesImpuestosRealesConsulta(sesion.Proceso.IdProceso.Value);
                VM.nombre = identif;
                VM.placeholder = "Seleccione mes...";
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener los meses.");
            }
            return PartialView("DDLBasicCombo", VM);
        }

        /// <summary>
        /// Gates the load screen on the process's closing flag. The load partial renders only when
        /// CierreImpuestosReales is false; any other value shows a message view instead. The
        /// revision note and process type are put into ViewBag before the check, so both are
        /// available to either view.
        /// </summary>
        public IActionResult CargaDeImpuestosReales()
        {
            try
            {
                Sesion sesion = ObtenerSesion();
                ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
                ViewBag.NotaRevision = BLL.IndependienteBLL.GetNotaRevisionImpuestos(sesion.Proceso.IdProceso.Value);
                if (sesion.Proceso.CierreImpuestosReales == false)
                {
                    return PartialView("_CargaImpuestosReales");
                }
                else
                {
                    ViewBag.Mensaje = "Ya se ha producido el cierre de los impuestos reales, no pueden volver a modificarse a menos que sean rechazados por parte del usuario de finanzas al realizar el ajuste.";
                    return PartialView("_ErrorCargaVistaMensaje");
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        public IActionResult LlenarComboMesImpuestosRealesCarga(string identif)
        {
            Sesion sesion = ObtenerSesion();
            BasicVM VM = new BasicVM();
            try
            {
                VM.iLista = BLL.IndependienteBLL.GetMesesImpuestosRealesCarga(sesion.Proceso.IdProceso.Value);
                VM.nombre = identif;
                VM.placeholder = "Seleccione mes...";
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Response.StatusCode = 404;
                Danger(frmCombo, "Error al obtener los meses.");
            }
            return PartialView("DDLBasicCombo", VM);
        }

        /// <summary>
        /// Validates an uploaded real-tax spreadsheet for the month picked in the combo, without
        /// saving. The month is read from the first extracted row, so an empty sheet makes First
        /// throw and ends in the generic error. Unlike the draft upload, the join compares
        /// IdPersona exactly, so a case difference drops the row from the match.
        /// </summary>
        [HttpPost]
        public JsonResult ValidarDatosExcelImpuestosReales(IFormFile file, int Mes)
        {
            Sesion sesion = ObtenerSesion();
            Tools.TempMenssage.Clear();
            IList<ImpuestosRealesSocioDTO> datosExcel = new List<ImpuestosRealesSocioDTO>();

            if (file != null)
            {
                try
                {
                    // CARGO LOS DATOS DEL EXCEL EN LA LISTA Q
                    var lista = Tools.GenericExtraerDatosExcel<ImpuestosRealesSocioDTO>(file, datosExcel).ToList();
                    if (lista.Select(x => x.Mes).First() == Mes)
                    {
                        var BD = BLL.IndependienteBLL.GetIdSociosYExSociosImpuestosReales(sesion.Proceso.IdProceso.Value);

                        // JOIN PARA CONCATENAR LOS QUERIES Y HACER LA INSERCIÓN POR MASSIVE COPY
                        var insertSocios = from s in lista
                                           join sId in BD on s.IdPersona equals sId.IdPersona
                                           select new ImpuestosRealesSocioDTO()
                                           {
                                               // ImporteTotal is the sum of the six amounts for
                                               // each person. The partner name and SocioEgreso come
                                               // from the database row, not from the file.
                                               IdPersona = s.IdPersona,
                                               Socio = sId.Socio,
                                               Ganancias = s.Ganancias,
                                               SaldoDDJJGanancias = s.SaldoDDJJGanancias,
                                               BienesPersonales = s.BienesPersonales,
                                               SaldoDDJJBienes = s.SaldoDDJJBienes,
                                               ImpuestoCedular = s.ImpuestoCedular,
                                               SaldoImpuestoCedular = s.SaldoImpuestoCedular,
                                               SocioEgreso = sId.SocioEgreso,
                                               ImporteTotal = s.Ganancias + s.SaldoDDJJGanancias +
                                               s.BienesPersonales + s.SaldoDDJJBienes +
                                               s.ImpuestoCedular + s.SaldoImpuestoCedular
                                           };

                        // Seven column totals for partners and seven for former partners, plus
                        // seven grand totals below, all go back in the JSON. Each Sum re-runs the
                        // deferred join over lista and BD, because insertSocios is never
                        // materialized.
                        var totalGSocio = insertSocios.Where(x => !x.SocioEgreso).Sum(x => x.Ganancias);
                        var totalSGSocio = insertSocios.Where(x => !x.SocioEgreso).Sum(x => x.SaldoDDJJGanancias);
                        var totalBPSocio = insertSocios.Where(x => !x.SocioEgreso).Sum(x => x.BienesPersonales);
                        var totalSBSocio = insertSocios.Where(x => !x.SocioEgreso).Sum(x => x.SaldoDDJJBienes);
                        var totalICSocio = insertSocios.Where(x => !x.SocioEgreso).Sum(x => x.ImpuestoCedular);
                        var totalSICSocio = insertSocios.Where(x => !x.SocioEgreso).Sum(x => x.SaldoImpuestoCedular);
                        var totalITSocio = insertSocios.Where(x => !x.SocioEgreso).Sum(x => x.ImporteTotal);
                        var totalGrESocio = insertSocios.Where(x => x.SocioEgreso).Sum(x => x.Ganancias);
                        var totalSGrESocio = insertSocios.Where(x => x.SocioEgreso).Sum(x => x.SaldoDDJJGanancias);
                        var totalBPrESocio = insertSocios.Where(x => x.SocioEgreso).Sum(x => x.BienesPersonales);
                        var totalSBrESocio = insertSocios.Where(x => x.SocioEgreso).Sum(x => x.SaldoDDJJBienes);
                        var totalICrESocio = insertSocios.Where(x => x.SocioEgreso).Sum(x => x.ImpuestoCedular);
                        var totalSICrESocio = insertSocios.Where(x => x.SocioEgreso).Sum(x => x.SaldoImpuestoCedular);
                        var totalITrESocio = insertSocios.Where(x => x.SocioEgreso).Sum(x => x.ImporteTotal);

                        // Each grand total is the partner total plus the former-partner total of
                        // that column. For example, Ganancias of 900 for partners and 100 for
                        // former partners gives a totalG of 1000.
                        var totalG = totalGSocio + totalGrESocio;
                        var totalSG = totalSGSocio + totalSGrESocio;
                        var totalBP = totalBPSocio + totalBPrESocio;
                        var totalSB = totalSBSocio + totalSBrESocio;
                        var totalIC = totalICSocio + totalICrESocio;
                        var totalSIC = totalSICSocio + totalSICrESocio;
                        var totalIT = totalITSocio + totalITrESocio;


                        // Same acceptance rule as the draft upload: the matched rows must equal
                        // the database count. Rows are returned with partners first, because
                        // OrderBy on a bool puts false before true.
                        if (insertSocios.Count() == BD.Count())
                        {
                            return Json(new
                            {
                                result = true,
                                data = insertSocios.OrderBy(x => x.SocioEgreso).ToList(),
                                totalGSocio = totalGSocio,
                                totalSGSocio = totalSGSocio,
                                totalBPSocio = totalBPSocio,
                                totalSBSocio = totalSBSocio,
                                totalICSocio = totalICSocio,
                                totalSICSocio = totalSICSocio,
                                totalITSocio = totalITSocio,
                                totalGrESocio = totalGrESocio,
                                totalSGrESocio = totalSGrESocio,
                                totalBPrESocio = totalBPrESocio,
                                totalSBrESocio = totalSBrESocio,
                                totalICrESocio = totalICrESocio,
                                totalSICrESocio = totalSICrESocio,
                                totalITrESocio = totalITrESocio,
                                totalG = totalG,
                                totalSG = totalSG,
                                totalBP = totalBP,
                                totalSB = totalSB,
                                totalIC = totalIC,
                                totalSIC = totalSIC,
                                totalIT = totalIT
                            });
                        }
                        Danger(frmHome, "Los datos del archivo adjunto no coinciden con la base de datos. Por favor verifique que contengan todos los Socios/ExSocios del proceso actual.");
                    }
                    else
                    {
                        Danger(frmHome, "El mes seleccionado del combo debe ser el mismo que el dato cargado en el excel.");
                    }
                }
                catch (Exception e)
                {
                    Tools.GrabarErrorLog(e);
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
        /// Saves the posted real-tax load for the session's process and user. A false return and an
        /// exception both fall through to the single result false at the end.
        /// </summary>
        public JsonResult GuardarImpuestosReales(CargaImpuestosRealesVM cvm)
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                if (BLL.IndependienteBLL.GuardarImpuestosReales(cvm, sesion.Proceso.IdProceso.Value, sesion.UserID))
                {
                    Success(frmHome, "Los datos fueron guardados correctamente.");
                    return Json(new { result = true });
                }
                else
                {
                    Danger(frmHome, "Ocurrio un error al guardar los impuestos reales.");
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Danger(frmHome, "Error al guardar los impuestos reales.");
            }
            return Json(new { result = false });
        }

        /// <summary>
        /// Closes the real-tax stage for the process. When the session's process state is
        /// AJUSTES_PENDIENTES, the finance users are mailed. A mail failure is logged and reported
        /// but does not affect the close, which still returns result true. When the mail succeeds,
        /// two success messages are queued.
        /// </summary>
        public JsonResult CierreImpuestos()
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                if (BLL.IndependienteBLL.CierreImpuestosReales(sesion.Proceso.IdProceso.Value, sesion.UserID))
                {
                    if (sesion.Proceso.IdEstadoProceso == ConstantHelpers.ESTADO_PROCESO.AJUSTES_PENDIENTES)
                    {
                        try
                        {
                            QEmail qMail = new QEmail();
                            qMail.DestinatariosCopia = "";
                            qMail.Destinatarios = BLL.GeneralBLL.GetEmailsFinanzas();
                            qMail.Subject = "Carga completa de Impuestos reales.";
                            qMail.Contenido = "Se han cargado todos los impuestos reales. <br/> Por favor, verifique y realice los ajustes del cierre del proceso.";
                            Tools.SendMail(qMail);
                            Success(frmHome, "Se le envió un mail al responsable de la siguiente etapa.");
                        }
                        catch (Exception ex)
                        {
                            Tools.GrabarErrorLog(ex);
                            Danger(frmHome, "Ocurrió un error en el envío del mail a Finanzas.");
                        }
                    }


                    Success(frmHome, "Los impuestos reales fueron cerrados correctamente.");
                    return Json(new { result = true }, new JsonSerializerSettings());
                }
                else
                {
                    Danger(frmHome, "Ocurrio un error al cerrar los impuestos reales.");
                    return Json(new { result = false });
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Danger(frmHome, "Error al cerrar los impuestos reales.");
                return Json(new { result = false });
            }
        }

        /// <summary>
        /// Combines two BLL lists into one progress row per person. The starting balance and the
        /// distributed amount come from GetSaldoInicialAndTotalDistribuido, and each tax column is
        /// the sum of that person's rows in GetImpuestosRealesByIdProceso. A person with no tax
        /// rows gets zeros, because Sum over an empty sequence is 0. Example: two tax rows with
        /// Ganancias of 40 and 60 give 100.
        /// </summary>
        public IActionResult CargarAvanceDistribucion()
        {
            Sesion sesion = ObtenerSesion();
            AvanceDistribucionVM VM = new AvanceDistribucionVM();
            try
            {
                var distribucion = BLL.IndependienteBLL.GetImpuestosRealesByIdProceso(sesion.Proceso.IdProceso.Value);
                var data = BLL.IndependienteBLL.GetSaldoInicialAndTotalDistribuido(sesion.Proceso.IdProceso.Value);
                foreach (var item in data)
                {
                    // Each column rescans the whole tax list, which makes six passes per person,
                    // and each match is exact on IdPersona.
                    var Ganancias = distribucion.Where(i => i.IdPersona == item.IdPersona).Select(i => i.Ganancias).Sum();
                    var BienesPersonales = distribucion.Where(i => i.IdPersona == item.IdPersona).Select(i => i.BienesPersonales).Sum();
                    var SaldoDDJJGanancias = distribucion.Where(i => i.IdPersona == item.IdPersona).Select(i => i.SaldoDDJJGanancias).Sum();
                    var SaldoDDJJBienes = distribucion.Where(i => i.IdPersona == item.IdPersona).Select(i => i.SaldoDDJJBienes).Sum();
                    var SaldoDDJJCedular = distribucion.Where(i => i.IdPersona == item.IdPersona).Select(i => i.SaldoDDJJCedular).Sum();
                    var ImpuestoCedular = distribucion.Where(i => i.IdPersona == item.IdPersona).Select(i => i.ImpuestoCedular).Sum();
                    AvanceDistribucion VAvance = new AvanceDistribucion()
                    {
                        IdPersona = item.IdPersona,
                        Socio = item.Socio,
                        SocioEgreso = item.SocioEgreso,
                        Ganancias = Ganancias,
                        BienesPersonales = BienesPersonales,
                        SaldoDDJJGanancias = SaldoDDJJGanancias,
                        SaldoDDJJBienes = SaldoDDJJBienes,
                        SaldoDDJJCedular = SaldoDDJJCedular,
                        ImpuestoCedular = ImpuestoCedular,
                        SaldoInicial = item.SaldoInicial,
                        ImporteDistribucion = item.ImporteDistribucion
                    };
                    if (!item.SocioEgreso)
                    {
                        VM.AcumuladoSocios.Add(VAvance);
                    }
                    else
                    {
                        VM.AcumuladoExSocios.Add(VAvance);
                    }
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
            return PartialView("_AvanceDistribucion", VM);
        }
        #endregion

        #region Descarga de recibos

        /// <summary>
        /// Lists paid distributions for the signed-in user only, looked up by the session user id.
        /// </summary>
        public IActionResult CargaDescargaRecibos()
        {
            Sesion sesion = ObtenerSesion();

            try
            {
                IList<InfoGeneralDescargaReciboDTO> lstGeneral = BLL.IndependienteBLL.GetDistribucionesPagadas(sesion.UserID);

                return PartialView("_DescargaDeRecibos", lstGeneral);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }

        }

        /// <summary>
        /// Renders one receipt PDF from the query-string values id, iteracion and modo; a missing
        /// or malformed number or boolean makes Parse throw. The PDF is returned only when a
        /// partner was found and id equals the session user id. Otherwise an exception is thrown
        /// and, like any other failure, turned into empty content.
        /// </summary>
        public IActionResult GenerarRecibo()
        {
            try
            {
                string id = HttpContext.Request.Query["id"];
                int iteracion = int.Parse(HttpContext.Request.Query["iteracion"]);
                bool modo = bool.Parse(HttpContext.Request.Query["modo"]);
                InfoReciboSocioDTO info = BLL.IndependienteBLL.GetInfoReciboSocio(id, iteracion, modo);
                // Descuentos is retentions plus travel expenses, so 200 + 50 gives 250. The amount
                // in words is built from the absolute net value, so a net amount of -1500 is
                // converted as 1500.
                info.Descuentos = info.Retenciones + info.GastosViajes;
                info.PagoEnPesos = modo;
                info.ImporteString = Tools.NumeroALetras(Convert.ToDouble(Math.Abs(info.ImporteNeto)));
                info.Path = Startup.ContentRoot;
                if (info.Socio != null && id == ObtenerSesion().UserID)
                {
                    var pdf = new ViewAsPdf("_Recibo", info)
                    {
                        FileName = "Recibo.pdf",
                        PageSize = Size.A4,
                        PageOrientation = Orientation.Portrait,
                        PageMargins = new Margins(15, 15, 30, 15)
                    };
                    return pdf;
                }
                else
                {
                    // Both a missing partner and a receipt that belongs to another user end here,
                    // and both get the same empty response as any other failure.
                    throw new Exception("Ocurrio un error");
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return Content("");
            }
        }

        /// <summary>
        /// Renders every receipt of an iteration in parallel and packs them into one zip. If any
        /// receipt lacks a partner or any rendering fails, Parallel.ForEach ends with an
        /// AggregateException and the action returns empty content, so no zip is produced.
        /// </summary>
        public IActionResult GenerarZipDeRecibos(int idIteracion)
        {
            try
            {
                IList<InfoReciboSocioDTO> infoRecibos = BLL.IndependienteBLL.GetInfoByIteracion(idIteracion);
                var lstPDFs = new List<Tuple<byte[], string>>();

                // Each worker changes only its own DTO. The shared list is touched only inside the
                // lock, because List<T> does not support concurrent Add. Entries are added in
                // completion order, so the order inside the zip can differ from the BLL order.
                Parallel.ForEach(infoRecibos, info =>
                {
                    info.Descuentos = info.Retenciones + info.GastosViajes;
                    info.ImporteString = Tools.NumeroALetras(Convert.ToDouble(Math.Abs(info.ImporteNeto)));
                    info.Path = Startup.ContentRoot;
                    if (info.Socio != null)
                    {
                        var pdf = new ViewAsPdf("_Recibo", info)
                        {
                            FileName = info.NombrePdf,
                            PageSize = Size.A4,
                            PageOrientation = Orientation.Portrait,
                            PageMargins = new Margins(15, 15, 30, 15)
                        };
                        // BuildFile is asynchronous; blocking on it inside the worker makes each
                        // parallel iteration finish its own PDF before adding it to the list.
                        var pdfStream = pdf.BuildFile(ControllerContext).GetAwaiter().GetResult();
                        lock (lstPDFs)
                        {
                            lstPDFs.Add(new Tuple<byte[], string>(pdfStream, info.NombrePdf));
                        }
                    }
                    else
                    {
                        throw new Exception("Ocurrio un error");
                    }
                });

                byte[] data;
                using (MemoryStream ms = new MemoryStream())
                {
                    // leaveOpen is true so the MemoryStream stays usable after the archive is
                    // disposed. Disposing the archive writes the zip's central directory, which is
                    // why ToArray runs only after this block.
                    using (ZipArchive archivo = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        foreach (var pdf in lstPDFs)
                        {
                            // Entry names are the NombrePdf values exactly as given, so two
                            // receipts with the same name produce two entries with the same name.
                            var zipEntry = archivo.CreateEntry(pdf.Item2);
                            using (var streamEntry = zipEntry.Open())
                            {
                                streamEntry.Write(pdf.Item1, 0, pdf.Item1.Length);
                            }
                        }
                    }
                    data = ms.ToArray();
                }
                // The download name uses the current date as day-month-year joined by dashes,
                // because a slash would act as a path separator in a file name.
                return File(data, "application/zip", $"Recibos_{DateTime.Now.ToString("dd/MM/yyyy").Replace("/", "-")}.zip");
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return Content("");
            }
        }

        /// <summary>
        /// Opens the signing modal with the payment id stored in the login DTO, so FirmarRecibo
        /// receives the id back together with the password.
        /// </summary>
        public IActionResult ModalFirmarRecibo(int idImportePagoSocios)
        {
            LogInVM logInVM = new LogInVM();
            logInVM.LogInDTO.IdImportePagoSocios = idImportePagoSocios;
            return PartialView("_ModalFirmarRecibo", logInVM);
        }

        /// <summary>
        /// Signs a receipt after checking the session user's password against the domain through
        /// PrincipalContext. When no exception occurs the JSON always has result true, and value
        /// tells whether the credentials were accepted and the receipt signed. A failed BLL update
        /// is thrown, logged and answered with empty content instead of JSON.
        /// </summary>
        [HttpPost]
        public IActionResult FirmarRecibo(LogInVM panelVM)
        {
            try
            {
                Sesion sesion = ObtenerSesion();

                using PrincipalContext pc = new PrincipalContext(ContextType.Domain);
                bool autenticado = Startup.IsDevelopment ? true : pc.ValidateCredentials(sesion.UserID, panelVM.LogInDTO.Password);

                if (!autenticado)
                {
                    return Json(new { result = true, value = false });
                }

                bool actualizado = BLL.IndependienteBLL.FirmarRecibo(sesion.UserID, panelVM.LogInDTO.IdImportePagoSocios);
                if (!actualizado)
                {
                    throw new ArgumentException("No se pudo firmar el recibo");
                }

                return Json(new { result = true, value = true });
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return Content("");
            }
        }

        #endregion

        #region Plan de Pagos Impuestos
        /// <summary>
        /// Container for the tax payment plan. The process type and role go into ViewBag for the
        /// view.
        /// </summary>
        public IActionResult PlanDePagosImpuestos()
        {
            Sesion sesion = ObtenerSesion();
            ViewBag.TipoProceso = sesion.Proceso.TipoProceso;
            ViewBag.Rol = sesion.Rol;
            return PartialView("_PlanDePagoImpuestos");
        }

        /// <summary>
        /// Same two-source rule as the draft table: a non-empty posted list is shown as is, an
        /// empty one loads the stored plan, and both are split by SocioEgreso. sesion.Rol.Value
        /// throws when the session has no role, which leads to the error partial.
        /// </summary>
        public IActionResult PagosImpuestosTable(List<PlanPagosImpuestosDTO> Lista)
        {
            try
            {
                Sesion sesion = ObtenerSesion();
                PlanPagosImpuestosVM vm = new PlanPagosImpuestosVM();
                ViewBag.Rol = sesion.Rol.Value;
                if (Lista.Count != 0)
                {
                    vm.Socios = Lista.Where(x => x.SocioEgreso == false).ToList();
                    vm.ExSocios = Lista.Where(x => x.SocioEgreso == true).ToList();
                }
                else
                {
                    var data = BLL.IndependienteBLL.GetPagosImpuestos(sesion.Proceso.IdProceso.Value);
                    vm.Socios = data.Where(x => x.SocioEgreso == false).ToList();
                    vm.ExSocios = data.Where(x => x.SocioEgreso == true).ToList();
                }

                return PartialView("_TablaPlanDePagoImpuestos", vm);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Validates a payment-plan spreadsheet with the same join-and-count rule as the other
        /// uploads. The join is exact on IdPersona. In the result, the id, name and former-partner
        /// flag come from the database, while the _C1 to _C5 amounts for Ganancias and for Bienes
        /// come from the file.
        /// </summary>
        [HttpPost]
        public JsonResult ValidarDatosExcel(IFormFile file)
        {
            Sesion sesion = ObtenerSesion();
            Tools.TempMenssage.Clear();
            IList<PlanPagosImpuestosDTO> datosExcel = new List<PlanPagosImpuestosDTO>();

            if (file != null)
            {
                try
                {
                    // CARGO LOS DATOS DEL EXCEL EN LA LISTA Q
                    var lista = Tools.GenericExtraerDatosExcel<PlanPagosImpuestosDTO>(file, datosExcel).ToList();
                    var BD = BLL.GeneralBLL.GetIdSociosYExSocios(sesion.Proceso.IdProceso.Value);

                    // JOIN PARA CONCATENAR LOS QUERIES Y HACER LA INSERCIÓN POR MASSIVE COPY
                    var insertSocios = from L in lista
                                       join sId in BD on L.IdPersona equals sId.IdPersona
                                       select new PlanPagosImpuestosDTO()
                                       {
                                           IdPersona = sId.IdPersona,
                                           Socio = sId.Socio,
                                           SocioEgreso = sId.ExSocio,
                                           Ganancias_C1 = L.Ganancias_C1,
                                           Ganancias_C2 = L.Ganancias_C2,
                                           Ganancias_C3 = L.Ganancias_C3,
                                           Ganancias_C4 = L.Ganancias_C4,
                                           Ganancias_C5 = L.Ganancias_C5,
                                           Bienes_C1 = L.Bienes_C1,
                                           Bienes_C2 = L.Bienes_C2,
                                           Bienes_C3 = L.Bienes_C3,
                                           Bienes_C4 = L.Bienes_C4,
                                           Bienes_C5 = L.Bienes_C5,
                                       };
                    if (insertSocios.Count() == BD.Count())
                    {
                        return Json(new { result = true, data = insertSocios });
                    }
                    Danger(frmHome, "Los datos del archivo adjunto no coinciden con la base de datos. Por favor verifique que contengan todos los Socios/ExSocios del proceso actual.");
                }
                catch (Exception e)
                {
                    Tools.GrabarErrorLog(e);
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
        /// Saves the plan list for the session's process and user. The BLL's bool picks the
        /// message, and an exception is logged and gives result false.
        /// </summary>
        public JsonResult GuardarPlanPagoImpuestos(List<PlanPagosImpuestosDTO> Data)
        {
            Sesion sesion = ObtenerSesion();
            try
            {
                if (BLL.IndependienteBLL.GuardarPlanPagoImpuestos(Data, sesion.Proceso.IdProceso.Value, sesion.UserID))
                {
                    Success(frmHome, "Los datos fueron guardados correctamente.");
                    return Json(new { result = true });
                }
                else
                {
                    Danger(frmHome, "Ocurrió un error al guardar los datos.");
                    return Json(new { result = false });
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                Danger(frmHome, "Error al guardar los datos del plan de pagos.");
                return Json(new { result = false });
            }
        }

        #endregion

        #region Reporte de distribución por socio
        /// <summary>
        /// Loads the distribution report rows for the session's process into the view model. Any
        /// failure shows the error partial.
        /// </summary>
        public IActionResult ReporteDistribuciones()
        {
            try
            {
                Sesion sesion = ObtenerSesion();

                ReporteDistribucionVM vm = new ReporteDistribucionVM();
                vm.ReporteDistribucionDTOs = BLL.IndependienteBLL.GetReporteDistribucionByProceso(sesion.Proceso.IdProceso.Value);

                return PartialView("_ReporteDistribuciones", vm);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }
        #endregion


        #region Reporte para información contable

        public IActionResult ReporteParaInformacionContableContainer()
        {
            try
            {
                InformacionContableVM vm = new InformacionContableVM();

                return PartialView("_ReporteParaInformacionContableContainer", vm);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Builds the month combo from the iterations linked to the session's current iteration.
        /// Each IdIteracion becomes an option value and each MesString its text, so the chosen
        /// value matches the idIteracion parameter of the table and Excel actions. A session
        /// without a current iteration makes .Value throw.
        /// </summary>
        public IActionResult CargarComboReporteParaInformacionContable(string identif)
        {
            try
            {
                Sesion sesion = ObtenerSesion();

                BasicVM vm = new BasicVM();
                IList<Basic> listaTemp = BLL.IndependienteBLL.GetMesesInformacionContableByIteracion(sesion.Iteracion.IdIteracion.Value)
                    .Select(u => new Basic()
                    {
                        Id = u.IdIteracion,
                        Descripcion = u.MesString
                    })
                    .ToList();
                vm.iLista = listaTemp;
                vm.nombre = identif;
                vm.placeholder = "Seleccione Mes...";

                return PartialView("DDLBasicCombo", vm);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Loads the accounting rows of one iteration for the on-screen table.
        /// GenerarExcelTablaReporteParaInformacionContable exports the same data.
        /// </summary>
        public IActionResult TablaReporteParaInformacionContable(int idIteracion)
        {
            try
            {
                InformacionContableVM vm = new InformacionContableVM();
                vm.InformacionesContables = BLL.IndependienteBLL.GetInformacionContableByIteracion(idIteracion);

                return PartialView("_ReporteParaInformacionContable", vm);
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Exports the accounting report as one Excel sheet with six text columns. The rows come in
        /// this order: partner rows, a "Total Socios" row, former-partner rows, a "Total ExSocios"
        /// row, and a final "Total" row. Amounts are written as text with "$ " and the N0 format,
        /// so the sheet holds formatted strings rather than numbers.
        /// </summary>
        public IActionResult GenerarExcelTablaReporteParaInformacionContable(int idIteracion)
        {
            try
            {
                var infoContable = BLL.IndependienteBLL.GetInformacionContableByIteracion(idIteracion);

                DataTable tabla = new DataTable();
                tabla.Columns.Add("Socio", typeof(string));
                tabla.Columns.Add("Departamento", typeof(string));
                tabla.Columns.Add("Distribución Bruta", typeof(string));
                tabla.Columns.Add("Gastos de Viajes", typeof(string));
                tabla.Columns.Add("Retenciones", typeof(string));
                tabla.Columns.Add("Distribución Neta", typeof(string));
                foreach (var item in infoContable.Where(x => x.ExSocio == false))
                {
                    // N0 rounds to whole units and adds the group separators of the server's
                    // current culture. For example, 1234567.6 becomes "$ 1,234,568" under an
                    // English culture and "$ 1.234.568" under a Spanish one.
                    tabla.Rows.Add(item.Socio, item.Departamento, "$ "+item.DistribucionBruta.ToString("N0"), "$ "+item.GastosDeViaje.ToString("N0"), "$ "+item.Retenciones.ToString("N0"), "$ "+item.DistribucionNeta.ToString("N0"));
                }

                tabla.Rows.Add("Total Socios", "", "$ "+infoContable.Where(x => x.ExSocio == false).Sum(x => x.DistribucionBruta).ToString("N0"), "$ "+infoContable.Where(x => x.ExSocio == false).Sum(x => x.GastosDeViaje).ToString("N0"), "$ "+infoContable.Where(x => x.ExSocio == false).Sum(x => x.Retenciones).ToString("N0"), "$ "+infoContable.Where(x => x.ExSocio == false).Sum(x => x.DistribucionNeta).ToString("N0"));

                foreach (var item in infoContable.Where(x => x.ExSocio == true))
                {
                    tabla.Rows.Add(item.Socio, item.Departamento, "$ "+item.DistribucionBruta.ToString("N0"), "$ "+item.GastosDeViaje.ToString("N0"), "$ "+item.Retenciones.ToString("N0"), "$ "+item.DistribucionNeta.ToString("N0"));
                }

                tabla.Rows.Add("Total ExSocios", "", "$ "+infoContable.Where(x => x.ExSocio == true).Sum(x => x.DistribucionBruta).ToString("N0"), "$ "+infoContable.Where(x => x.ExSocio == true).Sum(x => x.GastosDeViaje).ToString("N0"), "$ "+infoContable.Where(x => x.ExSocio == true).Sum(x => x.Retenciones).ToString("N0"), "$ "+infoContable.Where(x => x.ExSocio == true).Sum(x => x.DistribucionNeta).ToString("N0"));

                // The final row sums over all rows without filtering by ExSocio.
                tabla.Rows.Add("Total", "",
                    "$ "+infoContable.Sum(x => x.DistribucionBruta).ToString("N0"),
                    "$ "+infoContable.Sum(x => x.GastosDeViaje).ToString("N0"),
                    "$ "+infoContable.Sum(x => x.Retenciones).ToString("N0"),
                    "$ "+infoContable.Sum(x => x.DistribucionNeta).ToString("N0"));

                Attachment attachment = GetAttachment(tabla);

                // GetAttachment has already rewound the stream, so CopyTo takes the whole
                // workbook. The download uses the attachment's name and media type.
                using (MemoryStream mStream = new MemoryStream())
                {
                    attachment.ContentStream.CopyTo(mStream);
                    return File(mStream.ToArray(), attachment.ContentType.MediaType, attachment.Name);
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Turns a table posted by the client into an Excel download. The first row supplies the
        /// column names and each further row becomes one record. An empty or null body, a row
        /// longer than the header, or a repeated column name makes DataTable throw, and each of
        /// these ends in the error partial. Example: [["Socio","Total"],["A","10"]] gives a
        /// two-column sheet with one data row.
        /// </summary>
        [HttpPost]
        public IActionResult GenerarExcelTablaReporteParaDistribucion([FromBody]string[][] datos)
        {
            try
            {
                DataTable tabla = new DataTable();
                foreach (string item in datos[0])
                {
                    tabla.Columns.Add(item);
                }
                for (int i = 1; i < datos.Length; i++)
                {
                    // The string[] is passed as the params object[] of Rows.Add, so its elements
                    // fill the columns in order, and a shorter row leaves the remaining cells
                    // empty.
                    tabla.Rows.Add(datos[i]);
                }

                Attachment attachment = GetAttachment(tabla);

                using (MemoryStream mStream = new MemoryStream())
                {
                    attachment.ContentStream.CopyTo(mStream);
                    return File(mStream.ToArray(), attachment.ContentType.MediaType, attachment.Name);
                }
            }
            catch (Exception e)
            {
                Tools.GrabarErrorLog(e);
                return PartialView("_ErrorCargaVista");
            }
        }

        /// <summary>
        /// Writes the DataTable to a one-sheet workbook in memory, with the column names as the
        /// first row, and wraps it in a mail Attachment used here only to carry the stream, name
        /// and media type. Save has to run before the package is disposed. Position is reset to 0
        /// so callers copy the workbook from its start rather than from its end.
        /// </summary>
        private static Attachment GetAttachment(DataTable dataTable)
        {
            MemoryStream memoryStream = new MemoryStream();
            using (var excelPackage = new ExcelPackage(memoryStream))
            {
                var newWorksheet = excelPackage.Workbook.Worksheets.Add("sheetName");
                newWorksheet.Cells.LoadFromDataTable(dataTable, true);
                excelPackage.Save();
            }
            memoryStream.Position = 0;

            return new Attachment(memoryStream, "adjunto.xlsx", "application/vnd.ms-excel");
        }
        #endregion

    }
}
