/*
 * Shared PostgreSQL helpers through Dapper: opening connections, AES encryption of strings keyed
 * from configuration, user and role lookups, and reads and state changes at the process level.
 * Each query method opens its own connection with Conexion and disposes it at the end, so no
 * connection is shared between calls. The static constructor turns on Dapper's underscore name
 * matching when GeneralBLL is first used. The other BLL classes open their connections through
 * GeneralBLL.Conexion, so the setting is already active when their queries map results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using DistribucionUtilidades.Models;
using DistribucionUtilidades.Models.DTO;
using DistribucionUtilidades.Models.EN;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace DistribucionUtilidades.BLL
{
    public static class GeneralBLL
    {
        /// <summary>
        /// Runs once, on first access to any GeneralBLL member. The setting is global to Dapper, so
        /// from then on every query maps columns such as id_estado_proceso onto properties such as
        /// IdEstadoProceso.
        /// </summary>
        static GeneralBLL()
        {
            DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        public static NpgsqlConnection Conexion(string nombre = "DistribucionUtilidades")
        {
            // The connection string is looked up by name and the connection is opened before it is
            // returned. The caller owns it and must dispose it; every method here does so with
            // using.
            var cn = new NpgsqlConnection(Startup.StaticConfig.GetConnectionString(nombre));
            cn.Open();
            return cn;
        }

        #region Cifrado
        private static Aes CrearCifrador()
        {
            // SHA-256 of the configured key text always gives 32 bytes, so a key text of any
            // length becomes an AES-256 key. The IV is the first 16 bytes of that same hash, so
            // encryption and decryption only agree while the setting stays unchanged.
            byte[] clave = SHA256.HashData(Encoding.UTF8.GetBytes(Startup.StaticConfig.GetValue<string>("AppSettings:CLAVE_CIFRADO")));
            Aes aes = Aes.Create();
            aes.Key = clave;
            aes.IV = clave.Take(16).ToArray();
            return aes;
        }

        public static string Encriptar(string texto)
        {
            using Aes aes = CrearCifrador();
            byte[] datos = Encoding.UTF8.GetBytes(texto);
            // The result is Base64 of the ciphertext under the default CBC mode with PKCS7
            // padding. For example, 5 UTF-8 bytes pad to one 16-byte block, which is 24 Base64
            // characters.
            return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(datos, 0, datos.Length));
        }

        public static string Desencriptar(string texto)
        {
            using Aes aes = CrearCifrador();
            // Input that is not Base64 throws FormatException here. Ciphertext made under another
            // key normally fails the padding check and throws CryptographicException.
            byte[] datos = Convert.FromBase64String(texto);
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(datos, 0, datos.Length));
        }
        #endregion

        #region Usuarios
        public static Usuario ObtenerUsuarioPorIniciales(string iniciales)
        {
            using var cn = Conexion();
            return cn.QueryFirstOrDefault<Usuario>("select iniciales, nombre, email, telefono, flag_socio from personal where iniciales = @iniciales", new { iniciales });
        }

        public static int? GetRolUser(string iniciales)
        {
            using var cn = Conexion();
            return cn.QueryFirstOrDefault<int?>("select id_rol from usuario_rol where iniciales = @iniciales", new { iniciales });
        }

        private static string GetEmailsRol(int idRol)
        {
            using var cn = Conexion();
            // All emails of users holding the role are joined with ';' into one string. A null
            // email becomes an empty entry between separators.
            return string.Join(";", cn.Query<string>("select p.email from usuario_rol u join personal p on p.iniciales = u.iniciales where u.id_rol = @idRol", new { idRol }));
        }

        public static string GetEmailsFinanzas() => GetEmailsRol(2);

        public static string GetEmailsRRHH() => GetEmailsRol(3);
        #endregion

        #region Proceso
        public static ProcesoDTO GetUltimoProcesoActivo()
        {
            using var cn = Conexion();
            return cn.QueryFirstOrDefault<ProcesoDTO>("select id_proceso, tipo_proceso, ejercicio_desde, id_estado_proceso, cierre_impuestos_reales from proceso order by id_proceso desc limit 1");
        }

        public static List<IteracionDTO> GetIdIteraciones(int idProceso)
        {
            using var cn = Conexion();
            return cn.Query<IteracionDTO>(@"select id_iteracion, id_estado_iteracion, nro_iteracion, mes, anio, importe_bruto, tipo_de_cambio, es_distribucion_en_pesos
                from iteracion where id_proceso = @idProceso order by id_iteracion", new { idProceso }).ToList();
        }

        public static IList<AvanceDistribucionDTO> ObtenerAvanceDistribucion(int idProceso)
        {
            using var cn = Conexion();
            // Returns one row per iteration of the process. Each row repeats the same process-wide
            // total: saldo_inicial minus the six tax amounts, summed over socio_proceso. A socio
            // row with any null amount yields null and drops out of that sum.
            return cn.Query<AvanceDistribucionDTO>(@"select coalesce(i.importe_bruto, 0) as total_socios_iteraciones,
                (select coalesce(sum(saldo_inicial - importe_ganancias - importe_saldo_ddjj_ganancias - importe_bienes_personales
                    - importe_saldo_ddjj_bienes - importe_impuesto_cedular - importe_saldo_ddjj_cedular), 0) from socio_proceso where id_proceso = @idProceso) as total_socios_ejercicio
                from iteracion i where i.id_proceso = @idProceso order by i.id_iteracion", new { idProceso }).ToList();
        }

        public static bool CambiarEstadoProceso(int idProceso, int idEstado)
        {
            using var cn = Conexion();
            return cn.Execute("update proceso set id_estado_proceso = @idEstado where id_proceso = @idProceso", new { idEstado, idProceso }) == 1;
        }

        // Rechazo: la nota de revisión de la etapa y el nuevo estado del proceso, en una transacción.
        public static bool RechazarProceso(int idProceso, int idEstado, string etapa, string nota, string usuario)
        {
            using var cn = Conexion();
            // Both statements share the transaction. If either throws, the uncommitted transaction
            // is disposed and rolls back, so no note is left without its state change.
            using var tx = cn.BeginTransaction();
            cn.Execute("insert into nota_revision (id_proceso, etapa, nota, usuario) values (@idProceso, @etapa, @nota, @usuario)", new { idProceso, etapa, nota, usuario }, tx);
            cn.Execute("update proceso set id_estado_proceso = @idEstado where id_proceso = @idProceso", new { idEstado, idProceso }, tx);
            tx.Commit();
            return true;
        }

        public static string GetNotaRevision(int idProceso, string etapa)
        {
            using var cn = Conexion();
            // The newest note for the stage wins because ids are ordered descending; the result is
            // null when the stage has no note.
            return cn.QueryFirstOrDefault<string>("select nota from nota_revision where id_proceso = @idProceso and etapa = @etapa order by id_nota_revision desc limit 1", new { idProceso, etapa });
        }

        public static List<SocioInfoDTO> GetIdSociosYExSocios(int idProceso)
        {
            using var cn = Conexion();
            return cn.Query<SocioInfoDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso as ex_socio
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static IList<Basic> GetEjercicios()
        {
            using var cn = Conexion();
            // With tipo_proceso 1 and ejercicio_desde N the label is 'N - N+1 (Real)'; any other
            // tipo ends in ' (Provisorio)'. Processes without ejercicio_desde are left out.
            return cn.Query<Basic>(@"select id_proceso as id, ejercicio_desde || ' - ' || (ejercicio_desde + 1) || case tipo_proceso when 1 then ' (Real)' else ' (Provisorio)' end as descripcion
                from proceso where ejercicio_desde is not null order by id_proceso desc").ToList();
        }
        #endregion
    }
}
