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
        public static DataTable GetImporteSociosExSocios(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            using var dr = cn.ExecuteReader(@"select s.id_persona as ""PersonaId"", p.nombre as ""Socio"",
                case when s.socio_egreso then 'Ex socio' else 'Socio' end as ""Tipo"", s.importe as ""Importe""
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso });
            DataTable dt = new DataTable();
            dt.Load(dr);
            foreach (DataColumn col in dt.Columns)
            {
                col.ReadOnly = false;
            }
            return dt;
        }

        public static bool CambiarEstadoProceso(int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update proceso set id_estado_proceso = 5 where id_proceso = @idProceso", new { idProceso }) == 1;
        }

        public static string GetNotaRevision(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<string>("select nota from nota_revision where id_proceso = @idProceso and etapa = 'BONOS_RETIROS' order by id_nota_revision desc limit 1", new { idProceso });
        }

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
                if (cn.Execute("update socio_proceso set bono = @Bono, retiro = @Retiro where id_proceso = @idProceso and id_persona = @PersonaId",
                    new { s.Bono, s.Retiro, idProceso, s.PersonaId }, tx) != 1)
                {
                    return false;
                }
            }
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
            return GuardarGastosViajesEdicion(socios, idIteracion, usuario, idProceso, (int)Models.Enums.EstadoIteracion.GastosPendientesDeAprobación);
        }

        public static bool GuardarGastosViajesEdicion(List<SocioGastoViajeDTO> socios, int idIteracion, string usuario, int idProceso, int idEstado)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            foreach (var s in socios)
            {
                cn.Execute("update iteracion_socio set gastos_viajes_pesos = @Importe where id_iteracion = @idIteracion and id_persona = @IdPersona",
                    new { s.Importe, idIteracion, s.IdPersona }, tx);
            }
            cn.Execute("update iteracion set id_estado_iteracion = @idEstado where id_iteracion = @idIteracion", new { idEstado, idIteracion }, tx);
            tx.Commit();
            return true;
        }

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
            bool enPesos = cn.ExecuteScalar<bool?>("select es_distribucion_en_pesos from iteracion where id_iteracion = @idIteracion", new { idIteracion }, tx) != false;
            string columna = enPesos ? "retenciones_pesos" : "retenciones_dolares";
            foreach (var s in exSocios)
            {
                cn.Execute("update iteracion_socio set " + columna + " = @Retenciones where id_iteracion = @idIteracion and id_persona = @PersonaId",
                    new { s.Retenciones, idIteracion, s.PersonaId }, tx);
            }
            cn.Execute("update iteracion set id_estado_iteracion = @idEstado where id_iteracion = @idIteracion", new { idEstado, idIteracion }, tx);
            tx.Commit();
            return true;
        }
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
