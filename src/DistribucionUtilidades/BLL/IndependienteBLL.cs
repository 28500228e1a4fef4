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
        public static List<SocioImpuestosDTO> GetBorradorImpuestosEstimados(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<SocioImpuestosDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso, s.saldo_inicial, s.importe_ganancias,
                s.importe_saldo_ddjj_ganancias, s.importe_bienes_personales, s.importe_saldo_ddjj_bienes, s.importe_impuesto_cedular, s.importe_saldo_ddjj_cedular,
                s.importe_ganancias + s.importe_saldo_ddjj_ganancias + s.importe_bienes_personales + s.importe_saldo_ddjj_bienes + s.importe_impuesto_cedular + s.importe_saldo_ddjj_cedular as total
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static bool GuardarBorradorImpuestosEstimados(List<SocioImpuestosDTO> socios, int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            GuardarImportesImpuestos(cn, tx, socios, idProceso);
            tx.Commit();
            return true;
        }

        // importe_* de cada socio del proceso (borrador de impuestos estimados)
        internal static void GuardarImportesImpuestos(Npgsql.NpgsqlConnection cn, Npgsql.NpgsqlTransaction tx, List<SocioImpuestosDTO> socios, int idProceso)
        {
            cn.Execute(@"update socio_proceso set importe_ganancias = @ImporteGanancias, importe_saldo_ddjj_ganancias = @ImporteSaldoDDJJGanancias,
                importe_bienes_personales = @ImporteBienesPersonales, importe_saldo_ddjj_bienes = @ImporteSaldoDDJJBienes,
                importe_impuesto_cedular = @ImporteImpuestoCedular, importe_saldo_ddjj_cedular = @ImporteSaldoDDJJCedular
                where id_proceso = @IdProceso and id_persona = @IdPersona", socios.Select(s => new
            {
                s.ImporteGanancias, s.ImporteSaldoDDJJGanancias, s.ImporteBienesPersonales, s.ImporteSaldoDDJJBienes,
                s.ImporteImpuestoCedular, s.ImporteSaldoDDJJCedular, IdProceso = idProceso, s.IdPersona
            }), tx);
        }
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
