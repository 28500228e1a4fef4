using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using DistribucionUtilidades.Models;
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
        public static bool GuardarFechaPago(DateTime fecha, int idIteracion, int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update iteracion set fecha_pago = @fecha, id_estado_iteracion = @estado, usuario = @usuario where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { fecha = fecha.Date, estado = (int)Enums.EstadoIteracion.FechaDePagoIngresada, usuario, idIteracion, idProceso }) == 1;
        }

        public static List<DistribucionDTO> GetEmailsSociosAndImporte(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<DistribucionDTO>(@"select s.id_persona, s.socio_egreso, c.email, coalesce(i.es_distribucion_en_pesos, true) as pago_en_pesos,
                case when coalesce(i.es_distribucion_en_pesos, true) then s.importe_pesos else s.importe_dolares end as importe_bruto,
                case when coalesce(i.es_distribucion_en_pesos, true) then s.gastos_viajes_pesos else 0 end as gastos_viajes,
                case when coalesce(i.es_distribucion_en_pesos, true) then s.retenciones_pesos else s.retenciones_dolares end as retenciones,
                s.importe_final as importe
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion
                left join info_cuenta_socio c on c.id_usuario = s.id_persona
                where s.id_iteracion = @idIteracion order by s.id_persona", new { idIteracion }).ToList();
        }

        public static bool ValidarCuentas(int idIteracion, int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update iteracion set id_estado_iteracion = @estado, usuario = @usuario where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { estado = (int)Enums.EstadoIteracion.ValidaciónDeCuentasRealizada, usuario, idIteracion, idProceso }) == 1;
        }

        public static bool GuardarNroConstancia(int idIteracion, int idProceso, string usuario, long nroConstancia)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update iteracion set nro_constancia_pago = @nroConstancia, id_estado_iteracion = @estado, usuario = @usuario where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { nroConstancia, estado = (int)Enums.EstadoIteracion.ConstanciaDePagoIngresada, usuario, idIteracion, idProceso }) == 1;
        }

        public static bool GuardarMotivoOmision(int idIteracion, int idProceso, string usuario, string motivo)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update iteracion set motivo_omision = @motivo, id_estado_iteracion = @estado, usuario = @usuario where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { motivo, estado = (int)Enums.EstadoIteracion.ConstanciaDePagoOmitida, usuario, idIteracion, idProceso }) == 1;
        }

        private const string SqlSociosPago = @"select s.id_persona, p.nombre as socio, coalesce(i.es_distribucion_en_pesos, true) as pago_en_pesos,
                coalesce(s.importe_final, 0) as importe{0}
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion
                left join personal p on p.iniciales = s.id_persona{1}
                where s.id_iteracion = @idIteracion order by s.socio_egreso, p.nombre";

        public static List<PagoSocioDTO> GetSociosYTipoPago(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<PagoSocioDTO>(string.Format(SqlSociosPago, "", ""), new { idIteracion }).ToList();
        }

        public static List<PagoSocioDTO> CheckInfoCuentasSocios(int idIteracion, bool enPesos)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<PagoSocioDTO>(string.Format(SqlSociosPago, ", c.cbu", " join info_cuenta_socio c on c.id_usuario = s.id_persona"), new { idIteracion }).ToList();
        }

        public static bool GuardarRegistroPagos(int idIteracion, int idProceso, string usuario, List<string> socios)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            cn.Execute(@"update iteracion_socio s set pagado = true, fecha_pago = coalesce(i.fecha_pago, current_date)
                from iteracion i where i.id_iteracion = s.id_iteracion and s.id_iteracion = @idIteracion and s.id_persona = any(@socios)",
                new { idIteracion, socios = (socios ?? new List<string>()).ToArray() }, tx);
            int n = cn.Execute(@"update iteracion set id_estado_iteracion = @estado, usuario = @usuario where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { estado = (int)Enums.EstadoIteracion.PagosRealizados, usuario, idIteracion, idProceso }, tx);
            tx.Commit();
            return n == 1;
        }

        public static bool CambiarEstadoIteracion(int idProceso, int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update iteracion set id_estado_iteracion = @estado where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { estado = (int)Enums.EstadoIteracion.IteraciónCompletada, idIteracion, idProceso }) == 1;
        }

        public static bool CambiarEstadoIteracionYProceso(int idProceso, int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            cn.Execute("update iteracion set id_estado_iteracion = @estado where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { estado = (int)Enums.EstadoIteracion.IteraciónCompletada, idIteracion, idProceso }, tx);
            cn.Execute("update proceso set id_estado_proceso = @estado where id_proceso = @idProceso",
                new { estado = (int)Enums.EstadoProceso.AjustesPendientes, idProceso }, tx);
            tx.Commit();
            return true;
        }

        public static List<InfoCuentaSocioDTO> GetInfoCuentasSocios(List<string> socios, int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<InfoCuentaSocioDTO>(@"select left(p.nombre, 16) as nombre_apellido, coalesce(c.cuil, p.cuil, 0) as cuil,
                coalesce(c.id_tipo_cuenta = 1, false) as tipo_de_cuenta, c.cbu, coalesce(s.importe_final, 0) as importe
                from iteracion_socio s join info_cuenta_socio c on c.id_usuario = s.id_persona
                left join personal p on p.iniciales = s.id_persona
                where s.id_iteracion = @idIteracion and s.id_persona = any(@socios) order by p.nombre",
                new { idIteracion, socios = (socios ?? new List<string>()).ToArray() }).ToList();
        }

        public static InfoCuentaTordevikDTO GetInfoCuentaTordevik(int tipoBanco, int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<InfoCuentaTordevikDTO>(@"select t.nro_convenio, t.cuit, t.tipo_cuenta, t.nro_cuenta, t.codigo_concepto, i.fecha_pago
                from info_cuenta_tordevik t, iteracion i where i.id_iteracion = @idIteracion order by t.id_info_cuenta_tordevik limit 1", new { idIteracion });
        }
        #endregion
    }
}
