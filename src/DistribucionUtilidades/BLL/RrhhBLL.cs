/*
 * Data access for the HR steps of a distribution: bonuses and withdrawals per process, then per
 * iteration travel expenses, ex-partner retentions, payment date, account checks, payment
 * constancy and marking payments. Each step that saves data also moves the iteration or process to
 * a fixed state id or EstadoIteracion value, so the workflow advances only through these writes.
 * Connections come from GeneralBLL.Conexion and are disposed per call. Multi-row saves share one
 * transaction with their state change, so a throw rolls both back.
 */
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
        public static DataTable GetImporteSociosExSocios(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // The aliases are quoted to keep their capitalised names as the DataTable column
            // names. Tipo is the text 'Ex socio' or 'Socio', derived from socio_egreso.
            using var dr = cn.ExecuteReader(@"select s.id_persona as ""PersonaId"", p.nombre as ""Socio"",
                case when s.socio_egreso then 'Ex socio' else 'Socio' end as ""Tipo"", s.importe as ""Importe""
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso });
            DataTable dt = new DataTable();
            dt.Load(dr);
            // DataTable.Load can mark columns read-only from the reader's schema; clearing the
            // flag lets callers edit cells in the returned table.
            foreach (DataColumn col in dt.Columns)
            {
                col.ReadOnly = false;
            }
            return dt;
        }

        /// <summary>
        /// The target state is always INGRESO_DE_BONOS_Y_RETIROS, whatever the current state.
        /// </summary>
        public static bool CambiarEstadoProceso(int idProceso, string usuario) => GeneralBLL.CambiarEstadoProceso(idProceso, (int)enumEstadoProceso.INGRESO_DE_BONOS_Y_RETIROS);

        public static string GetNotaRevision(int idProceso) => GeneralBLL.GetNotaRevision(idProceso, "BONOS_RETIROS");

        public static List<SocioImporteDTO> GetIdSociosYExSocios(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<SocioImporteDTO>(@"select s.id_persona as persona_id, p.nombre as socio, s.socio_egreso
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static bool GuardarBonosYRetiros(List<SocioImporteDTO> socios, string usuario, int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            foreach (SocioImporteDTO s in socios)
            {
                // Every partner must match exactly one socio_proceso row. On the first that
                // doesn't, the method returns before Commit, so disposing the transaction undoes
                // all earlier updates and the process state stays as it was.
                if (cn.Execute("update socio_proceso set bono = @Bono, retiro = @Retiro where id_proceso = @idProceso and id_persona = @PersonaId",
                    new { s.Bono, s.Retiro, idProceso, s.PersonaId }, tx) != 1)
                {
                    return false;
                }
            }
            // Runs only after all partners saved. It shares the transaction, so the amounts and
            // the state change are committed together.
            cn.Execute("update proceso set id_estado_proceso = 6 where id_proceso = @idProceso", new { idProceso }, tx);
            tx.Commit();
            return true;
        }

        public static bool UpdateBonosYRetiros(List<SocioImporteDTO> socios, string usuario, int idProceso)
        {
            return GuardarBonosYRetiros(socios, usuario, idProceso);
        }
        #endregion

        #region Gastos de viajes y retenciones
        private static string GetNotaRevisionIteracion(int idIteracion, string etapa)
        {
            using var cn = GeneralBLL.Conexion();
            // Latest note of the given stage for one iteration, by descending id, or null when
            // none exists.
            return cn.QueryFirstOrDefault<string>(@"select nota from nota_revision where id_iteracion = @idIteracion and etapa = @etapa
                order by id_nota_revision desc limit 1", new { idIteracion, etapa });
        }

        public static string GetNotaRevisionGastosViajes(int idIteracion)
        {
            return GetNotaRevisionIteracion(idIteracion, "GASTOS");
        }

        public static List<SocioGastoViajeDTO> GetSociosGastosViajes(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            // A blank form: only current partners (socio_egreso false), each with importe 0
            // instead of the stored amount.
            return cn.Query<SocioGastoViajeDTO>(@"select s.id_persona, p.nombre as socio, 0 as importe
                from iteracion_socio s left join personal p on p.iniciales = s.id_persona
                where s.id_iteracion = @idIteracion and not s.socio_egreso order by p.nombre", new { idIteracion }).ToList();
        }

        public static List<SocioGastoViajeDTO> GetSociosByIdGastosViajes(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<SocioGastoViajeDTO>(@"select s.id_persona, p.nombre as socio, s.gastos_viajes_pesos as importe
                from iteracion_socio s left join personal p on p.iniciales = s.id_persona
                where s.id_iteracion = @idIteracion and not s.socio_egreso order by p.nombre", new { idIteracion }).ToList();
        }

        public static bool GuardarGastosViajesAlta(List<SocioGastoViajeDTO> socios, int idIteracion, string usuario, int idProceso)
        {
            // Creation and editing share the same code; creation only fixes the resulting state to
            // GastosPendientesDeAprobación.
            return GuardarGastosViajesEdicion(socios, idIteracion, usuario, idProceso, (int)Models.Enums.EstadoIteracion.GastosPendientesDeAprobación);
        }

        public static bool GuardarGastosViajesEdicion(List<SocioGastoViajeDTO> socios, int idIteracion, string usuario, int idProceso, int idEstado)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            foreach (var s in socios)
            {
                // A partner absent from the iteration matches no row and is skipped without error;
                // the state below still changes.
                cn.Execute("update iteracion_socio set gastos_viajes_pesos = @Importe where id_iteracion = @idIteracion and id_persona = @IdPersona",
                    new { s.Importe, idIteracion, s.IdPersona }, tx);
            }
            // The state change shares the transaction with the amounts. The method returns true
            // once both commit.
            cn.Execute("update iteracion set id_estado_iteracion = @idEstado where id_iteracion = @idIteracion", new { idEstado, idIteracion }, tx);
            tx.Commit();
            return true;
        }

        /// <summary>
        /// Only ex-partners (socio_egreso true) are listed. The dollar columns are used only when
        /// the flag is strictly false; null reads as pesos.
        /// </summary>
        private const string sqlExSociosRetenciones = @"select s.id_persona as persona_id, p.nombre as socio, s.socio_egreso,
                case when i.es_distribucion_en_pesos = false then s.importe_dolares else s.importe_pesos end as importe,
                case when i.es_distribucion_en_pesos = false then s.retenciones_dolares else s.retenciones_pesos end as retenciones
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion left join personal p on p.iniciales = s.id_persona
                where s.id_iteracion = @idIteracion and s.socio_egreso order by p.nombre";

        public static List<SocioImporteDTO> GetExSociosRetenciones(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<SocioImporteDTO>(sqlExSociosRetenciones, new { idIteracion }).ToList();
        }

        public static List<SocioImporteDTO> GetExSociosByIdRetenciones(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<SocioImporteDTO>(sqlExSociosRetenciones, new { idIteracion }).ToList();
        }

        public static string GetNotaRevisionRetenciones(int idIteracion)
        {
            return GetNotaRevisionIteracion(idIteracion, "RETENCIONES");
        }

        public static bool GuardarRetencionesAlta(List<SocioImporteDTO> exSocios, int idIteracion, string usuario, int idProceso)
        {
            return GuardarRetencionesEdicion(exSocios, idIteracion, usuario, idProceso, (int)Models.Enums.EstadoIteracion.RetencionesPendientesDeAprobación);
        }

        public static bool GuardarRetencionesEdicion(List<SocioImporteDTO> exSocios, int idIteracion, string usuario, int idProceso, int idEstado)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            // `!= false` makes a null flag, or an iteration with no row, count as pesos. The
            // column name comes from one of two fixed literals.
            bool enPesos = cn.ExecuteScalar<bool?>("select es_distribucion_en_pesos from iteracion where id_iteracion = @idIteracion", new { idIteracion }, tx) != false;
            string columna = enPesos ? "retenciones_pesos" : "retenciones_dolares";
            foreach (var s in exSocios)
            {
                // Each ex-partner's retention goes to the column matching the iteration's
                // currency.
                cn.Execute("update iteracion_socio set " + columna + " = @Retenciones where id_iteracion = @idIteracion and id_persona = @PersonaId",
                    new { s.Retenciones, idIteracion, s.PersonaId }, tx);
            }
            cn.Execute("update iteracion set id_estado_iteracion = @idEstado where id_iteracion = @idIteracion", new { idEstado, idIteracion }, tx);
            tx.Commit();
            return true;
        }
        #endregion

        #region Pagos
        public static bool GuardarFechaPago(DateTime fecha, int idIteracion, int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // Both ids must match, so an iteration of another process updates nothing and gives
            // false. Only the date part is stored.
            return cn.Execute("update iteracion set fecha_pago = @fecha, id_estado_iteracion = @estado, usuario = @usuario where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { fecha = fecha.Date, estado = (int)Enums.EstadoIteracion.FechaDePagoIngresada, usuario, idIteracion, idProceso }) == 1;
        }

        public static List<DistribucionDTO> GetEmailsSociosAndImporte(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            // email comes from info_cuenta_socio through a left join and is null when the partner
            // has no account row. A null currency flag counts as pesos. importe is importe_final
            // without coalesce, so it can be null.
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
            // Moves the iteration to ValidaciónDeCuentasRealizada and records the user; true only
            // if the iteration belongs to idProceso.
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
            // Records the reason the constancy is skipped and moves to ConstanciaDePagoOmitida,
            // matched by both ids.
            return cn.Execute("update iteracion set motivo_omision = @motivo, id_estado_iteracion = @estado, usuario = @usuario where id_iteracion = @idIteracion and id_proceso = @idProceso",
                new { motivo, estado = (int)Enums.EstadoIteracion.ConstanciaDePagoOmitida, usuario, idIteracion, idProceso }) == 1;
        }

        /// <summary>
        /// {0} takes extra select columns and {1} an extra join, filled through string.Format. Both
        /// empty give just name, currency and amount.
        /// </summary>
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
            // Adds cbu through an inner join, so partners without an account row are left out of
            // the result.
            return cn.Query<PagoSocioDTO>(string.Format(SqlSociosPago, ", c.cbu", " join info_cuenta_socio c on c.id_usuario = s.id_persona"), new { idIteracion }).ToList();
        }

        public static bool GuardarRegistroPagos(int idIteracion, int idProceso, string usuario, List<string> socios)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            // Listed partners are marked paid, with the iteration's fecha_pago or, if that is
            // null, today. A null list becomes an empty array, which marks nobody.
            cn.Execute(@"update iteracion_socio s set pagado = true, fecha_pago = coalesce(i.fecha_pago, current_date)
                from iteracion i where i.id_iteracion = s.id_iteracion and s.id_iteracion = @idIteracion and s.id_persona = any(@socios)",
                new { idIteracion, socios = (socios ?? new List<string>()).ToArray() }, tx);
            // The iteration moves to PagosRealizados even when no partner was marked. The result
            // reflects only this update: true when exactly one iteration matched both ids.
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
            // The iteration and process updates commit together. true is returned after commit
            // whether or not any row matched.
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
            // Same shape as the bank-file rows in IndependienteBLL: inner join on account data,
            // name cut to 16 characters, cuil falling back to personal and then 0. Here it is
            // filtered by iteration and partner list and sorted by name.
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
            // The comma join pairs the account row with the lowest id with the iteration's
            // fecha_pago. If the iteration or the account table is missing, no row comes back and
            // the result is null.
            return cn.QueryFirstOrDefault<InfoCuentaTordevikDTO>(@"select t.nro_convenio, t.cuit, t.tipo_cuenta, t.nro_cuenta, t.codigo_concepto, i.fecha_pago
                from info_cuenta_tordevik t, iteracion i where i.id_iteracion = @idIteracion order by t.id_info_cuenta_tordevik limit 1", new { idIteracion });
        }
        #endregion
    }
}
