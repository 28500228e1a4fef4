using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DistribucionUtilidades.Models;
using DistribucionUtilidades.Models.DTO;
using DistribucionUtilidades.Models.VM;

namespace DistribucionUtilidades.BLL
{
    public static class IndependienteBLL
    {
        #region Borrador de impuestos estimados
        public static List<SocioImpuestosDTO> GetBorradorImpuestosEstimados(int idProceso) => throw new NotImplementedException();
        public static bool GuardarBorradorImpuestosEstimados(List<SocioImpuestosDTO> socios, int idProceso, string usuario) => throw new NotImplementedException();
        #endregion

        #region Informacion de cuentas
        public static InformacionTordevikDTO GetInformacionCuentaTordevik() => throw new NotImplementedException();
        public static bool InsertInfoCuentaTordevik(InformacionTordevikDTO data, string usuario) => throw new NotImplementedException();
        public static int UpdateInfoCuentaTordevik(InformacionTordevikDTO data, string usuario) => throw new NotImplementedException();
        public static IList<Basic> GetTipoCuenta() => throw new NotImplementedException();
        public static IList<Basic> GetBancos() => throw new NotImplementedException();
        public static IList<InformacionSocioDTO> GetInformacionSociosCuentas() => throw new NotImplementedException();
        public static InformacionSocioDTO GetInfoSocioById(int idInfoCuentaSocio) => throw new NotImplementedException();
        public static IList<BasicS> GetSociosLike(string q) => throw new NotImplementedException();
        public static int CheckEsExSocio(string idUsuario) => throw new NotImplementedException();
        public static int CheckSocio(string idUsuario) => throw new NotImplementedException();
        public static bool InsertInfoCuentaSocio(InformacionSocioDTO data, string usuario) => throw new NotImplementedException();
        public static bool UpdateInfoCuentaSocio(InformacionSocioDTO data, string usuario) => throw new NotImplementedException();
        public static int EliminarInfoSocio(int idInfoCuentaSocio, string usuario) => throw new NotImplementedException();
        #endregion

        #region Pagos adeudados y consulta de pagos
        public static List<PagoAdeudadoDTO> GetPagosAdeudados(bool enPesos) => throw new NotImplementedException();
        public static bool UpdatePagosAdeudados(List<PagoAdeudadoDTO> socios, bool enPesos, string usuario) => throw new NotImplementedException();
        public static List<InfoCuentaSocioDTO> CheckInfoCuentasSocios(List<PagoAdeudadoDTO> socios) => throw new NotImplementedException();
        public static InfoCuentaTordevikDTO GetInfoCuentaTordevik(int tipoBanco) => throw new NotImplementedException();
        public static void GuardarFechaPago(DateTime fechaPago, List<PagoAdeudadoDTO> socios) => throw new NotImplementedException();
        public static List<ConsultaPagoDTO> GetPagosSociosByProceso(int idProceso) => throw new NotImplementedException();
        #endregion

        #region Impuestos reales
        public static List<ConsultaImpuestosRealesDTO> GetAcumuladoSociosExSociosByIdProceso(int idProceso) => throw new NotImplementedException();
        public static List<ConsultaImpuestosRealesDTO> GetSociosExSociosByIdProcesoAndMes(int idProceso, int mes) => throw new NotImplementedException();
        public static IList<Basic> GetMesesImpuestosRealesConsulta(int idProceso) => throw new NotImplementedException();
        public static IList<Basic> GetMesesImpuestosRealesCarga(int idProceso) => throw new NotImplementedException();
        public static string GetNotaRevisionImpuestos(int idProceso) => throw new NotImplementedException();
        public static List<ImpuestosRealesSocioDTO> GetIdSociosYExSociosImpuestosReales(int idProceso) => throw new NotImplementedException();
        public static bool GuardarImpuestosReales(CargaImpuestosRealesVM cvm, int idProceso, string usuario) => throw new NotImplementedException();
        public static bool CierreImpuestosReales(int idProceso, string usuario) => throw new NotImplementedException();
        public static List<AvanceDistribucion> GetImpuestosRealesByIdProceso(int idProceso) => throw new NotImplementedException();
        public static List<AvanceDistribucion> GetSaldoInicialAndTotalDistribuido(int idProceso) => throw new NotImplementedException();
        #endregion

        #region Recibos
        public static IList<InfoGeneralDescargaReciboDTO> GetDistribucionesPagadas(string usuario) => throw new NotImplementedException();
        public static InfoReciboSocioDTO GetInfoReciboSocio(string idPersona, int idIteracion, bool enPesos) => throw new NotImplementedException();
        public static IList<InfoReciboSocioDTO> GetInfoByIteracion(int idIteracion) => throw new NotImplementedException();
        public static bool FirmarRecibo(string usuario, int idImportePagoSocios) => throw new NotImplementedException();
        #endregion

        #region Plan de pagos y reportes
        public static List<PlanPagosImpuestosDTO> GetPagosImpuestos(int idProceso) => throw new NotImplementedException();
        public static bool GuardarPlanPagoImpuestos(List<PlanPagosImpuestosDTO> data, int idProceso, string usuario) => throw new NotImplementedException();
        public static List<ReporteDistribucionDTO> GetReporteDistribucionByProceso(int idProceso) => throw new NotImplementedException();
        public static List<MesIteracionDTO> GetMesesInformacionContableByIteracion(int idIteracion) => throw new NotImplementedException();
        public static List<InformacionContableDTO> GetInformacionContableByIteracion(int idIteracion) => throw new NotImplementedException();
        #endregion
    }
}
