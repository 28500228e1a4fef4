using System;
using System.Collections.Generic;
using System.Globalization;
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
        public static List<PlanPagosImpuestosDTO> GetPagosImpuestos(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<PlanPagosImpuestosDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso,
                s.ganancias_c1, s.ganancias_c2, s.ganancias_c3, s.ganancias_c4, s.ganancias_c5, s.bienes_c1, s.bienes_c2, s.bienes_c3, s.bienes_c4, s.bienes_c5
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static bool GuardarPlanPagoImpuestos(List<PlanPagosImpuestosDTO> data, int idProceso, string usuario)
        {
            if (data == null || data.Count == 0)
            {
                return false;
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            int filas = 0;
            foreach (var item in data)
            {
                var parametros = new DynamicParameters(item);
                parametros.Add("idProceso", idProceso);
                filas += cn.Execute(@"update socio_proceso set ganancias_c1 = @Ganancias_C1, ganancias_c2 = @Ganancias_C2, ganancias_c3 = @Ganancias_C3,
                    ganancias_c4 = @Ganancias_C4, ganancias_c5 = @Ganancias_C5, bienes_c1 = @Bienes_C1, bienes_c2 = @Bienes_C2, bienes_c3 = @Bienes_C3,
                    bienes_c4 = @Bienes_C4, bienes_c5 = @Bienes_C5 where id_proceso = @idProceso and id_persona = @IdPersona", parametros, tx);
            }
            if (filas != data.Count)
            {
                return false;
            }
            tx.Commit();
            return true;
        }

        public static List<ReporteDistribucionDTO> GetReporteDistribucionByProceso(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<ReporteDistribucionDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso, i.nro_iteracion, i.mes,
                coalesce(i.es_distribucion_en_pesos, true) as pago_en_pesos,
                case when coalesce(i.es_distribucion_en_pesos, true) then s.importe_pesos else s.importe_dolares end as importe_bruto,
                s.gastos_viajes_pesos as gastos_viajes,
                case when coalesce(i.es_distribucion_en_pesos, true) then s.retenciones_pesos else s.retenciones_dolares end as retenciones,
                coalesce(s.importe_final, 0) as importe_neto
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion left join personal p on p.iniciales = s.id_persona
                where i.id_proceso = @idProceso order by s.socio_egreso, p.nombre, i.nro_iteracion", new { idProceso }).ToList();
        }

        public static List<MesIteracionDTO> GetMesesInformacionContableByIteracion(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            var cultura = CultureInfo.GetCultureInfo("es-AR");
            return cn.Query<IteracionDTO>(@"select id_iteracion, mes, anio, nro_iteracion from iteracion
                where id_proceso = (select id_proceso from iteracion where id_iteracion = @idIteracion) order by id_iteracion", new { idIteracion })
                .Select(i => new MesIteracionDTO()
                {
                    IdIteracion = i.IdIteracion.Value,
                    MesString = cultura.TextInfo.ToTitleCase(cultura.DateTimeFormat.GetMonthName(i.Mes.Value)) + " " + i.Anio + " - iteración " + i.NroIteracion
                })
                .ToList();
        }

        public static List<InformacionContableDTO> GetInformacionContableByIteracion(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<InformacionContableDTO>(@"select p.nombre as socio, p.departamento, s.socio_egreso as ex_socio, s.importe_pesos as distribucion_bruta,
                s.gastos_viajes_pesos as gastos_de_viaje, s.retenciones_pesos as retenciones,
                coalesce(s.importe_final, s.importe_pesos - s.gastos_viajes_pesos - s.retenciones_pesos) as distribucion_neta
                from iteracion_socio s left join personal p on p.iniciales = s.id_persona where s.id_iteracion = @idIteracion order by s.socio_egreso, p.nombre", new { idIteracion }).ToList();
        }
        #endregion
    }
}
