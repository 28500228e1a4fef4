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
        private const string SelectImpuestosReales = @"select r.id_persona, p.nombre as socio, s.socio_egreso, r.ganancias, r.saldo_ddjj_ganancias, r.bienes_personales,
            r.saldo_ddjj_bienes, r.impuesto_cedular, r.saldo_impuesto_cedular as saldo_ddjj_cedular,
            r.ganancias + r.saldo_ddjj_ganancias + r.bienes_personales + r.saldo_ddjj_bienes + r.impuesto_cedular + r.saldo_impuesto_cedular as importe_total
            from impuesto_real r join socio_proceso s on s.id_proceso = r.id_proceso and s.id_persona = r.id_persona
            left join personal p on p.iniciales = r.id_persona where r.id_proceso = @idProceso";

        private static string NombreMes(int mes)
        {
            var cultura = CultureInfo.GetCultureInfo("es-AR");
            return cultura.TextInfo.ToTitleCase(cultura.DateTimeFormat.GetMonthName(mes));
        }

        public static List<ConsultaImpuestosRealesDTO> GetAcumuladoSociosExSociosByIdProceso(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<ConsultaImpuestosRealesDTO>(SelectImpuestosReales + " order by s.socio_egreso, p.nombre, r.id_persona, r.mes", new { idProceso }).ToList();
        }

        public static List<ConsultaImpuestosRealesDTO> GetSociosExSociosByIdProcesoAndMes(int idProceso, int mes)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<ConsultaImpuestosRealesDTO>(SelectImpuestosReales + " and r.mes = @mes order by s.socio_egreso, p.nombre", new { idProceso, mes }).ToList();
        }

        public static IList<Basic> GetMesesImpuestosRealesConsulta(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<int>("select distinct mes from impuesto_real where id_proceso = @idProceso order by mes", new { idProceso })
                .Select(m => new Basic { Id = m, Descripcion = NombreMes(m) }).ToList();
        }

        public static IList<Basic> GetMesesImpuestosRealesCarga(int idProceso)
        {
            return Enumerable.Range(1, 12).Select(m => new Basic { Id = m, Descripcion = NombreMes(m) }).ToList();
        }

        public static string GetNotaRevisionImpuestos(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<string>(@"select nota from nota_revision where id_proceso = @idProceso and etapa = 'IMPUESTOS_REALES'
                order by id_nota_revision desc limit 1", new { idProceso });
        }

        public static List<ImpuestosRealesSocioDTO> GetIdSociosYExSociosImpuestosReales(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<ImpuestosRealesSocioDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso from socio_proceso s
                left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static bool GuardarImpuestosReales(CargaImpuestosRealesVM cvm, int idProceso, string usuario)
        {
            if (cvm.Mes < 1 || cvm.Mes > 12 || cvm.Socios.Count == 0)
            {
                return false;
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            cn.Execute("delete from impuesto_real where id_proceso = @idProceso and mes = @Mes", new { idProceso, cvm.Mes }, tx);
            cn.Execute(@"insert into impuesto_real (id_proceso, mes, id_persona, ganancias, saldo_ddjj_ganancias, bienes_personales, saldo_ddjj_bienes,
                impuesto_cedular, saldo_impuesto_cedular, usuario) values (@idProceso, @Mes, @IdPersona, @Ganancias, @SaldoDDJJGanancias, @BienesPersonales,
                @SaldoDDJJBienes, @ImpuestoCedular, @SaldoImpuestoCedular, @usuario)",
                cvm.Socios.Select(s => new { idProceso, cvm.Mes, s.IdPersona, s.Ganancias, s.SaldoDDJJGanancias, s.BienesPersonales, s.SaldoDDJJBienes, s.ImpuestoCedular, s.SaldoImpuestoCedular, usuario }), tx);
            tx.Commit();
            return true;
        }

        public static bool CierreImpuestosReales(int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update proceso set cierre_impuestos_reales = true where id_proceso = @idProceso", new { idProceso }) == 1;
        }

        public static List<AvanceDistribucion> GetImpuestosRealesByIdProceso(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<AvanceDistribucion>(@"select s.id_persona, p.nombre as socio, s.socio_egreso, coalesce(r.ganancias, 0) as ganancias,
                coalesce(r.saldo_ddjj_ganancias, 0) as saldo_ddjj_ganancias, coalesce(r.bienes_personales, 0) as bienes_personales,
                coalesce(r.saldo_ddjj_bienes, 0) as saldo_ddjj_bienes, coalesce(r.impuesto_cedular, 0) as impuesto_cedular,
                coalesce(r.saldo_impuesto_cedular, 0) as saldo_ddjj_cedular
                from socio_proceso s left join impuesto_real r on r.id_proceso = s.id_proceso and r.id_persona = s.id_persona
                left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso
                order by s.socio_egreso, p.nombre, s.id_persona, r.mes", new { idProceso }).ToList();
        }

        public static List<AvanceDistribucion> GetSaldoInicialAndTotalDistribuido(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<AvanceDistribucion>(@"select s.id_persona, p.nombre as socio, s.socio_egreso, s.saldo_inicial, coalesce(i.importe_pesos, 0) as importe_distribucion
                from socio_proceso s left join personal p on p.iniciales = s.id_persona
                left join iteracion_socio i on i.id_persona = s.id_persona and i.id_iteracion in (select id_iteracion from iteracion where id_proceso = @idProceso)
                where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre, s.id_persona, i.id_iteracion", new { idProceso }).ToList();
        }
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
