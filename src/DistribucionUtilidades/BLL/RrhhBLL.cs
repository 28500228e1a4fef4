using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using DistribucionUtilidades.Models.DTO;

namespace DistribucionUtilidades.BLL
{
    public static class RrhhBLL
    {
        #region Auditores, bonos y retiros
        public static DataTable GetImporteSociosExSocios(int idProceso) => throw new NotImplementedException();
        public static bool CambiarEstadoProceso(int idProceso, string usuario) => throw new NotImplementedException();
        public static string GetNotaRevision(int idProceso) => throw new NotImplementedException();
        public static List<SocioImporteDTO> GetIdSociosYExSocios(int idProceso) => throw new NotImplementedException();
        public static bool GuardarBonosYRetiros(List<SocioImporteDTO> socios, string usuario, int idProceso) => throw new NotImplementedException();
        public static bool UpdateBonosYRetiros(List<SocioImporteDTO> socios, string usuario, int idProceso) => throw new NotImplementedException();
        #endregion

        #region Gastos de viajes y retenciones
        public static string GetNotaRevisionGastosViajes(int idIteracion) => throw new NotImplementedException();
        public static List<SocioGastoViajeDTO> GetSociosGastosViajes(int idIteracion) => throw new NotImplementedException();
        public static List<SocioGastoViajeDTO> GetSociosByIdGastosViajes(int idIteracion) => throw new NotImplementedException();
        public static bool GuardarGastosViajesAlta(List<SocioGastoViajeDTO> socios, int idIteracion, string usuario, int idProceso) => throw new NotImplementedException();
        public static bool GuardarGastosViajesEdicion(List<SocioGastoViajeDTO> socios, int idIteracion, string usuario, int idProceso, int idEstado) => throw new NotImplementedException();
        public static List<SocioImporteDTO> GetExSociosRetenciones(int idIteracion) => throw new NotImplementedException();
        public static List<SocioImporteDTO> GetExSociosByIdRetenciones(int idIteracion) => throw new NotImplementedException();
        public static string GetNotaRevisionRetenciones(int idIteracion) => throw new NotImplementedException();
        public static bool GuardarRetencionesAlta(List<SocioImporteDTO> exSocios, int idIteracion, string usuario, int idProceso) => throw new NotImplementedException();
        public static bool GuardarRetencionesEdicion(List<SocioImporteDTO> exSocios, int idIteracion, string usuario, int idProceso, int idEstado) => throw new NotImplementedException();
        #endregion

        #region Pagos
        public static bool GuardarFechaPago(DateTime fecha, int idIteracion, int idProceso, string usuario) => throw new NotImplementedException();
        public static List<DistribucionDTO> GetEmailsSociosAndImporte(int idIteracion) => throw new NotImplementedException();
        public static bool ValidarCuentas(int idIteracion, int idProceso, string usuario) => throw new NotImplementedException();
        public static bool GuardarNroConstancia(int idIteracion, int idProceso, string usuario, long nroConstancia) => throw new NotImplementedException();
        public static bool GuardarMotivoOmision(int idIteracion, int idProceso, string usuario, string motivo) => throw new NotImplementedException();
        public static List<PagoSocioDTO> GetSociosYTipoPago(int idIteracion) => throw new NotImplementedException();
        public static List<PagoSocioDTO> CheckInfoCuentasSocios(int idIteracion, bool enPesos) => throw new NotImplementedException();
        public static bool GuardarRegistroPagos(int idIteracion, int idProceso, string usuario, List<string> socios) => throw new NotImplementedException();
        public static bool CambiarEstadoIteracion(int idProceso, int idIteracion) => throw new NotImplementedException();
        public static bool CambiarEstadoIteracionYProceso(int idProceso, int idIteracion) => throw new NotImplementedException();
        public static List<InfoCuentaSocioDTO> GetInfoCuentasSocios(List<string> socios, int idIteracion) => throw new NotImplementedException();
        public static InfoCuentaTordevikDTO GetInfoCuentaTordevik(int tipoBanco, int idIteracion) => throw new NotImplementedException();
        #endregion
    }
}
