/*
 * Backs the approving side of the distribution workflow: deciding which initials hold which role,
 * and approving or rejecting amounts, initial calculations, iterations and adjustments saved
 * through FinanzasBLL. Reads mostly reuse FinanzasBLL queries. Process-level approvals and
 * rejections pass a state id to GeneralBLL, and rejections also pass a stage name and a note.
 * Iteration-level rejection and approval write the iteracion row directly, and each call opens its
 * own connection.
 */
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
    public static class SocioAdmBLL
    {
        #region Gestion de usuarios
        public static IList<UsuarioDTO> GetUsuarios()
        {
            using var cn = GeneralBLL.Conexion();
            // Role id 2 is shown as Finanzas and every other id as RRHH. The left join keeps users
            // whose initials are missing from personal.
            return cn.Query<UsuarioDTO>(@"select u.id_usuario, u.iniciales, p.nombre, case u.id_rol when 2 then 'Finanzas' else 'RRHH' end as rol
                from usuario_rol u left join personal p on p.iniciales = u.iniciales order by u.iniciales").ToList();
        }

        public static IList<BasicS> GetPersonasLike(string q)
        {
            using var cn = GeneralBLL.Conexion();
            // Same case-insensitive substring search as the partner lookup, but over all people,
            // returning at most 20 rows.
            return cn.Query<BasicS>(@"select iniciales as id, iniciales || ' - ' || nombre as descripcion from personal
                where iniciales ilike @q or nombre ilike @q order by nombre limit 20", new { q = "%" + q + "%" }).ToList();
        }

        public static int VerificarRol(string iniciales)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns the number of role rows for these initials. InsertAsignacionRol stores
            // initials upper-cased while this query compares them as given, so pass upper-case
            // initials.
            return cn.ExecuteScalar<int>("select count(*) from usuario_rol where iniciales = @iniciales", new { iniciales });
        }

        public static bool InsertAsignacionRol(QGestionUsuarios q)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns true only when exactly one row was inserted; the parameters are bound from
            // the IdUsuario and IdRol properties of q.
            return cn.Execute("insert into usuario_rol (iniciales, id_rol) values (upper(@IdUsuario), @IdRol)", q) == 1;
        }

        public static int EliminarRegistro(int idUsuario)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns the number of rows deleted, 0 when the id does not exist.
            return cn.Execute("delete from usuario_rol where id_usuario = @idUsuario", new { idUsuario });
        }
        #endregion

        #region Validacion de importes y calculos iniciales
        public static ValidacionImportesVM GetTotalImportes(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns null when the process does not exist.
            return cn.QueryFirstOrDefault<ValidacionImportesVM>("select total_socios, total_ex_socios from proceso where id_proceso = @idProceso", new { idProceso });
        }

        public static List<SocioImporteDTO> GetImportesSociosYExSocios(int idProceso)
        {
            return FinanzasBLL.GetImportesSocios(idProceso);
        }

        public static bool AprobacionImportes(int idProceso, string usuario) => GeneralBLL.CambiarEstadoProceso(idProceso, (int)Enums.EstadoProceso.ImportesAprobados);

        public static bool RechazarImportes(string notaRevision, int idProceso, string usuario) => GeneralBLL.RechazarProceso(idProceso, ConstantHelpers.ESTADO_PROCESO.RECHAZO_SOCIOS, "IMPORTES", notaRevision, usuario);

        public static List<SocioImporteBaseDTO> GetCalculosIniciales(int idProceso)
        {
            // Returns the values as saved, without the initial-calculation zeroing, cast to the
            // base DTO.
            return FinanzasBLL.GetValoresInicialesCargados(idProceso).ToList<SocioImporteBaseDTO>();
        }

        public static bool RechazarCalculosIniciales(string notaRevision, int idProceso, string usuario) => GeneralBLL.RechazarProceso(idProceso, ConstantHelpers.ESTADO_PROCESO.RECHAZO_VALOR_INICIAL, "CALCULOS_INICIALES", notaRevision, usuario);

        public static bool AprobacionCalculosIniciales(int idProceso, string usuario) => GeneralBLL.CambiarEstadoProceso(idProceso, ConstantHelpers.ESTADO_PROCESO.CALCULOS_INICIALES_VALIDADOS);
        #endregion

        #region Iteraciones y ajustes
        public static List<SocioDistribucionIteracionDTO> GetImportesIteracion(int idIteracion) => FinanzasBLL.GetDistribucionIteracionBySocios(idIteracion);

        public static bool RechazarImportesIteracion(string notaRevision, int idIteracion, string usuario)
        {
            // A blank note returns false before any write, so every iteration rejection carries an
            // explanation.
            if (string.IsNullOrWhiteSpace(notaRevision))
            {
                return false;
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            cn.Execute("update iteracion set id_estado_iteracion = @estado where id_iteracion = @idIteracion", new { estado = ConstantHelpers.ESTADO_ITERACION.RECHAZADA, idIteracion }, tx);
            // The note copies id_proceso from the iteration and uses stage IMPORTES_ITERACION,
            // which FinanzasBLL.GetDistribucionIteracion reads back.
            cn.Execute(@"insert into nota_revision (id_proceso, id_iteracion, etapa, nota, usuario)
                select id_proceso, id_iteracion, 'IMPORTES_ITERACION', @notaRevision, @usuario from iteracion where id_iteracion = @idIteracion", new { notaRevision, usuario, idIteracion }, tx);
            tx.Commit();
            return true;
        }

        public static bool AprobacionImportesIteracion(int idIteracion, string usuario, bool enDolares)
        {
            // The currency flag picks which approved state is stored. The result is true only when
            // exactly one iteration row was updated.
            int estado = enDolares ? (int)Enums.EstadoIteracion.ImporteDólaresIteraciónAprobado : (int)Enums.EstadoIteracion.ImportePesosIteraciónAprobado;
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("update iteracion set id_estado_iteracion = @estado where id_iteracion = @idIteracion", new { estado, idIteracion }) == 1;
        }

        public static bool AprobacionAjustesEjercicio(int idProceso, string usuario) => GeneralBLL.CambiarEstadoProceso(idProceso, (int)Enums.EstadoProceso.AjustesAprobados);

        public static bool RechazarAjustesEjercicio(string notaRevision, int idProceso, string usuario) => GeneralBLL.RechazarProceso(idProceso, ConstantHelpers.ESTADO_PROCESO.RECHAZO_AJUSTES, "AJUSTES", notaRevision, usuario);
        #endregion
    }
}
