using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DistribucionUtilidades.Models;
using DistribucionUtilidades.Models.DTO;
using DistribucionUtilidades.Models.Q;
using DistribucionUtilidades.Models.VM;

namespace DistribucionUtilidades.BLL
{
    public static class FinanzasBLL
    {
        #region Proceso e importes
        private const string sqlSociosPersonal = @"select iniciales as persona_id, nombre as socio, fecha_egreso is not null as socio_egreso
                from personal where flag_socio";

        public static int CrearProceso(string TipoProceso, string usuario)
        {
            int tipo = (int)Enum.Parse<Enums.TipoProceso>(TipoProceso);
            using var cn = GeneralBLL.Conexion();
            return cn.ExecuteScalar<int>(@"insert into proceso (tipo_proceso, id_estado_proceso, usuario) values (@tipo, @estado, @usuario) returning id_proceso",
                new { tipo, estado = ConstantHelpers.ESTADO_PROCESO.ALTA, usuario });
        }

        public static int ValidCargaInicial(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.ExecuteScalar<int>("select count(distinct id_proceso) from socio_proceso where id_proceso < @idProceso", new { idProceso });
        }

        public static IList<SocioImporteDTO> GetSociosYExSociosCargaInicial()
        {
            return GetAllSociosYExSocios();
        }

        public static IList<SocioImporteDTO> GetSociosYExSociosEjercicioAnterior(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<SocioImporteDTO>(@"select s.id_persona as persona_id, p.nombre as socio, p.fecha_egreso is not null as socio_egreso
                from socio_proceso s join personal p on p.iniciales = s.id_persona
                where s.id_proceso = (select max(id_proceso) from socio_proceso where id_proceso < @idProceso) order by 3, 2", new { idProceso }).ToList();
        }

        public static CargaDeImportesVM GetCargaDeImportes(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<CargaDeImportesVM>(@"select p.id_proceso as id_importe_proceso, p.ejercicio_desde::text as ejercicio, p.total_socios, p.total_ex_socios,
                (select n.nota from nota_revision n where n.id_proceso = p.id_proceso and n.etapa = 'IMPORTES' order by n.id_nota_revision desc limit 1) as nota_revision
                from proceso p where p.id_proceso = @idProceso", new { idProceso });
        }

        public static List<SocioImporteDTO> GetImportesSocios(int idImporteProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query(@"select s.id_persona, p.nombre, s.socio_egreso, s.importe, s.porcentaje from socio_proceso s
                left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idImporteProceso order by s.socio_egreso, p.nombre", new { idImporteProceso })
                .Select(r => new SocioImporteDTO
                {
                    PersonaId = r.id_persona,
                    Socio = r.nombre,
                    SocioEgreso = r.socio_egreso,
                    Importe = r.importe == null ? 0 : long.Parse(GeneralBLL.Desencriptar(r.importe)),
                    Porcentaje = r.porcentaje
                }).ToList();
        }

        public static List<SocioImporteDTO> GetAllSociosYExSocios()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<SocioImporteDTO>(sqlSociosPersonal + " order by 3, 2").ToList();
        }

        public static int GetFechaUltimoEjercicio()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.ExecuteScalar<int>("select coalesce(max(ejercicio_desde), 0) from proceso where id_proceso < (select max(id_proceso) from proceso)");
        }

        public static IList<BasicS> GetSociosYExSocios(string q)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<BasicS>(@"select iniciales as id, iniciales || ' - ' || nombre || case when fecha_egreso is null then '' else ' (ex socio)' end as descripcion
                from personal where flag_socio and (iniciales ilike @q or nombre ilike @q) order by nombre limit 20", new { q = "%" + q + "%" }).ToList();
        }

        public static SocioImporteDTO GetDataSocioExSocio(string idPersona)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<SocioImporteDTO>(sqlSociosPersonal + " and iniciales = @idPersona", new { idPersona });
        }

        public static bool GuardarImportes(CargaDeImportesVM de, string usuario, int idProceso)
        {
            return GrabarImportes(de, idProceso);
        }

        public static bool UpdateImportes(CargaDeImportesVM de, string usuario, int idProceso)
        {
            return GrabarImportes(de, idProceso);
        }

        // Totales y ejercicio en el proceso, una fila de socio_proceso por socio (las anteriores se reemplazan), estado 2.
        private static bool GrabarImportes(CargaDeImportesVM de, int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            cn.Execute(@"update proceso set ejercicio_desde = @ejercicio, total_socios = @TotalSocios, total_ex_socios = @TotalExSocios, id_estado_proceso = @estado
                where id_proceso = @idProceso", new { ejercicio = int.Parse(de.Ejercicio), de.TotalSocios, de.TotalExSocios, estado = (int)Enums.EstadoProceso.PendienteDeAprobacionDeImportes, idProceso }, tx);
            cn.Execute("delete from socio_proceso where id_proceso = @idProceso", new { idProceso }, tx);
            var filas = de.Socios.Select(s => new { s.PersonaId, egreso = false, importe = GeneralBLL.Encriptar(s.Importe.ToString()), s.Porcentaje })
                .Concat(de.ExSocios.Select(s => new { s.PersonaId, egreso = true, importe = GeneralBLL.Encriptar(s.Importe.ToString()), Porcentaje = (decimal?)null }))
                .Select(s => new { idProceso, s.PersonaId, s.egreso, s.importe, s.Porcentaje });
            cn.Execute("insert into socio_proceso (id_proceso, id_persona, socio_egreso, importe, porcentaje) values (@idProceso, @PersonaId, @egreso, @importe, @Porcentaje)", filas, tx);
            tx.Commit();
            return true;
        }
        #endregion

        #region Calculos iniciales
        public static List<DatosMecanusDTO> GetDatosMecanus(int ejercicio) => throw new NotImplementedException();
        public static List<SocioImporteDTO> GetCalculosIniciales(int idProceso) => throw new NotImplementedException();
        public static string GetNotaRevisionCalculosIniciales(int idProceso) => throw new NotImplementedException();
        public static List<SocioImporteDTO> GetValoresInicialesCargados(int idProceso) => throw new NotImplementedException();
        public static bool RechazarBonosRetiros(string notaRevision, int idProceso, string usuario) => throw new NotImplementedException();
        public static bool GuardarValoresIniciales(QValoresIniciales data, string usuario, int idEstado, int idProceso) => throw new NotImplementedException();
        public static bool GuardarValoresInicialesModificados(QValoresIniciales data, string usuario, int idEstado, int idProceso) => throw new NotImplementedException();
        #endregion

        #region Impuestos estimados e iteraciones
        public static DateCombo GetMesUltimaIteracionProceso(int idProceso) => throw new NotImplementedException();
        public static List<SocioImpuestosDTO> GetImpuestosEstimados(int idProceso) => throw new NotImplementedException();
        public static List<SocioDistribucionIteracionDTO> GetIteracionProcesoActual(int idProceso) => throw new NotImplementedException();
        public static List<SocioDistribucionIteracionDTO> GetIteracionProcesoAnterior(int idProceso) => throw new NotImplementedException();
        public static bool GuardarImpuestosEstimados(CargaImpuestosEstimadosVM cvm, int idProceso, string usuario) => throw new NotImplementedException();
        public static IList<AvanceDistribucionDTO> GetAvanceDistribucion(int idProceso) => GeneralBLL.ObtenerAvanceDistribucion(idProceso);
        public static decimal GetTipoCambioActual() => throw new NotImplementedException();
        public static List<SocioDistribucionIteracionDTO> GetPorcentajesSocios(int idIteracion) => throw new NotImplementedException();
        public static CargaDeValorDistribucionIteracionVM GetDistribucionIteracion(int idIteracion) => throw new NotImplementedException();
        public static List<SocioDistribucionIteracionDTO> GetDistribucionIteracionBySocios(int idDistribucionIteracion) => throw new NotImplementedException();
        public static bool GuardarDistribucionIteracionAlta(CargaDeValorDistribucionIteracionVM vm, int idProceso, int idIteracion, string usuario) => throw new NotImplementedException();
        public static bool GuardarDistribucionIteracionEdicion(CargaDeValorDistribucionIteracionVM vm, int idProceso, int idIteracion, string usuario) => throw new NotImplementedException();
        #endregion

        #region Validacion de la distribucion
        public static List<SocioDistribucionIteracionDTO> GetDistribucionFinalIteracion(int idIteracion) => throw new NotImplementedException();
        public static bool RechazarGastosRetenciones(string notaRevision, int idIteracion, string usuario, bool rechazoGastos, bool rechazoRetenciones) => throw new NotImplementedException();
        public static bool AprobacionDistribucion(List<SocioDistribucionIteracionDTO> lista, int idIteracion, string usuario, bool enPesos) => throw new NotImplementedException();
        #endregion

        #region Ajustes del ejercicio
        public static List<AjusteEjercicioDTO> GetAjustesSocios(int idProceso) => throw new NotImplementedException();
        public static bool InsertAjustesEjercicio(CargaAjustesEjercicioVM data, int idProceso, string usuario) => throw new NotImplementedException();
        public static bool UpdateAjustesEjercicio(CargaAjustesEjercicioVM data, int idProceso, string usuario) => throw new NotImplementedException();
        public static bool RechazarImpuestosReales(string notaRevision, int idProceso, string usuario) => throw new NotImplementedException();
        #endregion
    }
}
