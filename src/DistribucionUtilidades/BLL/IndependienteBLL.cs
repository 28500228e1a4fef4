/*
 * Data access for the partner-facing and finance screens. It covers estimated and real tax drafts,
 * bank-account data, pending payments, receipts, tax payment plans and accounting reports. Every
 * method opens its own connection through GeneralBLL.Conexion. Multi-row saves run inside one
 * transaction, so a throw rolls the whole batch back. Several queries share SQL prefixes held in
 * constants and append their own where and order by clauses, so those prefixes must end where a
 * clause can follow. Rows are usually ordered by socio_egreso then name: false sorts before true
 * in PostgreSQL, so rows with socio_egreso false come first.
 */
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
        public static List<SocioImpuestosDTO> GetBorradorImpuestosEstimados(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // total adds the six tax columns in SQL. If any of them is null for a socio, total is
            // null for that row.
            return cn.Query<SocioImpuestosDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso, s.saldo_inicial, s.importe_ganancias,
                s.importe_saldo_ddjj_ganancias, s.importe_bienes_personales, s.importe_saldo_ddjj_bienes, s.importe_impuesto_cedular, s.importe_saldo_ddjj_cedular,
                s.importe_ganancias + s.importe_saldo_ddjj_ganancias + s.importe_bienes_personales + s.importe_saldo_ddjj_bienes + s.importe_impuesto_cedular + s.importe_saldo_ddjj_cedular as total
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static bool GuardarBorradorImpuestosEstimados(List<SocioImpuestosDTO> socios, int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // The shared update helper runs inside this transaction. A throw on any socio disposes
            // it uncommitted, so no socio's amounts are saved. Otherwise the result is always
            // true.
            using var tx = cn.BeginTransaction();
            GuardarImportesImpuestos(cn, tx, socios, idProceso);
            tx.Commit();
            return true;
        }

        // importe_* de cada socio del proceso (borrador de impuestos estimados)
        internal static void GuardarImportesImpuestos(Npgsql.NpgsqlConnection cn, Npgsql.NpgsqlTransaction tx, List<SocioImpuestosDTO> socios, int idProceso)
        {
            // Dapper runs the update once per element of the projected sequence, all in the
            // caller's transaction. A socio with no socio_proceso row for the process matches
            // nothing and is skipped without error. An empty list issues no statement.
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
        /// <summary>
        /// The left joins keep account rows whose user, account type or bank has no matching row;
        /// those names come back null. Callers append their own where or order by.
        /// </summary>
        private const string SqlInfoSocio = @"select c.id_info_cuenta_socio, c.id_usuario, p.nombre, c.email, c.cuil, c.id_tipo_cuenta, t.descripcion as tipo_cuenta,
                c.id_banco, b.descripcion as banco, c.cbu
                from info_cuenta_socio c left join personal p on p.iniciales = c.id_usuario
                left join tipo_cuenta t on t.id = c.id_tipo_cuenta left join banco b on b.id = c.id_banco";

        public static InformacionTordevikDTO GetInformacionCuentaTordevik()
        {
            using var cn = GeneralBLL.Conexion();
            // Reads the first row by ascending id, or null when the table is empty.
            return cn.QueryFirstOrDefault<InformacionTordevikDTO>(@"select nro_convenio, cuit, tipo_cuenta, nro_cuenta, codigo_concepto
                from info_cuenta_tordevik order by id_info_cuenta_tordevik limit 1");
        }

        public static bool InsertInfoCuentaTordevik(InformacionTordevikDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute(@"insert into info_cuenta_tordevik (nro_convenio, cuit, tipo_cuenta, nro_cuenta, codigo_concepto, usuario)
                values (@NroConvenio, @Cuit, @TipoCuenta, @NroCuenta, @CodigoConcepto, @usuario)",
                new { data.NroConvenio, data.Cuit, data.TipoCuenta, data.NroCuenta, data.CodigoConcepto, usuario }) == 1;
        }

        public static int UpdateInfoCuentaTordevik(InformacionTordevikDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // The statement has no filter, so every row of info_cuenta_tordevik receives these
            // values. The returned count is 0 when the table is empty.
            return cn.Execute(@"update info_cuenta_tordevik set nro_convenio = @NroConvenio, cuit = @Cuit, tipo_cuenta = @TipoCuenta,
                nro_cuenta = @NroCuenta, codigo_concepto = @CodigoConcepto, usuario = @usuario, fecha = now()",
                new { data.NroConvenio, data.Cuit, data.TipoCuenta, data.NroCuenta, data.CodigoConcepto, usuario });
        }

        public static IList<Basic> GetTipoCuenta()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<Basic>("select id, descripcion from tipo_cuenta order by id").ToList();
        }

        public static IList<Basic> GetBancos()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<Basic>("select id, descripcion from banco order by id").ToList();
        }

        public static IList<InformacionSocioDTO> GetInformacionSociosCuentas()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<InformacionSocioDTO>(SqlInfoSocio + " order by p.nombre").ToList();
        }

        public static InformacionSocioDTO GetInfoSocioById(int idInfoCuentaSocio)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<InformacionSocioDTO>(SqlInfoSocio + " where c.id_info_cuenta_socio = @idInfoCuentaSocio", new { idInfoCuentaSocio });
        }

        public static IList<BasicS> GetSociosLike(string q)
        {
            using var cn = GeneralBLL.Conexion();
            // q is wrapped in % for a case-insensitive substring match, so % or _ inside q also
            // act as wildcards. A null q becomes '%%' and matches every partner. Only flag_socio
            // rows are searched, capped at 20.
            return cn.Query<BasicS>(@"select iniciales as id, iniciales || ' - ' || nombre as descripcion from personal
                where flag_socio and (iniciales ilike @q or nombre ilike @q) order by nombre limit 20", new { q = "%" + q + "%" }).ToList();
        }

        public static int CheckEsExSocio(string idUsuario)
        {
            using var cn = GeneralBLL.Conexion();
            // Counts partners who have a fecha_egreso. idUsuario is upper-cased to match the
            // stored initials, so 'abc' and 'ABC' give the same count.
            return cn.ExecuteScalar<int>("select count(*) from personal where iniciales = upper(@idUsuario) and flag_socio and fecha_egreso is not null", new { idUsuario });
        }

        public static int CheckSocio(string idUsuario)
        {
            using var cn = GeneralBLL.Conexion();
            // The count of account rows for the user, compared in upper case;
            // InsertInfoCuentaSocio stores id_usuario in upper case as well.
            return cn.ExecuteScalar<int>("select count(*) from info_cuenta_socio where id_usuario = upper(@idUsuario)", new { idUsuario });
        }

        public static bool InsertInfoCuentaSocio(InformacionSocioDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // id_usuario is stored upper-cased, which keeps CheckSocio's upper() lookup
            // consistent. The result is true when exactly one row was inserted.
            return cn.Execute(@"insert into info_cuenta_socio (id_usuario, email, cuil, id_tipo_cuenta, id_banco, cbu, usuario)
                values (upper(@IdUsuario), @Email, @Cuil, @IdTipoCuenta, @IdBanco, @Cbu, @usuario)",
                new { data.IdUsuario, data.Email, data.Cuil, data.IdTipoCuenta, data.IdBanco, data.Cbu, usuario }) == 1;
        }

        public static bool UpdateInfoCuentaSocio(InformacionSocioDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // Rows are keyed by IdInfoCuentaSocio and id_usuario is not changed. fecha is reset to
            // now() on each update.
            return cn.Execute(@"update info_cuenta_socio set email = @Email, cuil = @Cuil, id_tipo_cuenta = @IdTipoCuenta, id_banco = @IdBanco,
                cbu = @Cbu, usuario = @usuario, fecha = now() where id_info_cuenta_socio = @IdInfoCuentaSocio",
                new { data.Email, data.Cuil, data.IdTipoCuenta, data.IdBanco, data.Cbu, usuario, data.IdInfoCuentaSocio }) == 1;
        }

        public static int EliminarInfoSocio(int idInfoCuentaSocio, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns how many rows were deleted: 0 for an unknown id, otherwise 1 for an id that
            // identifies a single row.
            return cn.Execute("delete from info_cuenta_socio where id_info_cuenta_socio = @idInfoCuentaSocio", new { idInfoCuentaSocio });
        }
        #endregion

        #region Pagos adeudados y consulta de pagos
        /// <summary>
        /// SQL array literal indexed by month. PostgreSQL arrays start at 1, so mes 1 gives 'Enero'
        /// and 12 gives 'Diciembre'; any index outside 1..12 yields null.
        /// </summary>
        private const string NombresMeses = "(array['Enero','Febrero','Marzo','Abril','Mayo','Junio','Julio','Agosto','Septiembre','Octubre','Noviembre','Diciembre'])";

        public static List<PagoAdeudadoDTO> GetPagosAdeudados(bool enPesos)
        {
            using var cn = GeneralBLL.Conexion();
            // Lists unpaid socio rows of iterations whose state id is at least 20 and whose
            // currency flag equals enPesos. A null importe_final reads as 0, and socio is null
            // when the person has no personal row.
            return cn.Query<PagoAdeudadoDTO>(@"select s.id_importe_pago_socios, s.id_persona, p.nombre as socio, i.nro_iteracion, i.mes, i.anio, coalesce(s.importe_final, 0) as importe
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion left join personal p on p.iniciales = s.id_persona
                where not s.pagado and i.id_estado_iteracion >= 20 and i.es_distribucion_en_pesos = @enPesos
                order by i.id_iteracion, s.socio_egreso, p.nombre", new { enPesos }).ToList();
        }

        public static bool UpdatePagosAdeudados(List<PagoAdeudadoDTO> socios, bool enPesos, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // Marks only rows still unpaid in iterations of the requested currency. An existing
            // fecha_pago is kept, otherwise today's date is used.
            int n = cn.Execute(@"update iteracion_socio s set pagado = true, fecha_pago = coalesce(s.fecha_pago, current_date)
                from iteracion i where i.id_iteracion = s.id_iteracion and i.es_distribucion_en_pesos = @enPesos
                and not s.pagado and s.id_importe_pago_socios = any(@ids)", new { enPesos, ids = socios.Select(x => x.IdImportePagoSocios).ToArray() });
            // True only when every id was updated. For example, 3 ids of which 1 was already paid
            // give n = 2, so the result is false; an empty list gives n = 0 and false.
            return n > 0 && n == socios.Count;
        }

        public static List<InfoCuentaSocioDTO> CheckInfoCuentasSocios(List<PagoAdeudadoDTO> socios)
        {
            using var cn = GeneralBLL.Conexion();
            // The inner join on info_cuenta_socio drops pay rows whose partner has no account row,
            // so the result can hold fewer rows than ids passed in. The name is cut to 16
            // characters. cuil falls back from the account to personal and then to 0.
            // tipo_de_cuenta is true only when id_tipo_cuenta equals 1, and false for any other
            // value or null.
            return cn.Query<InfoCuentaSocioDTO>(@"select left(p.nombre, 16) as nombre_apellido, coalesce(c.cuil, p.cuil, 0) as cuil, coalesce(c.id_tipo_cuenta = 1, false) as tipo_de_cuenta,
                c.cbu, coalesce(s.importe_final, 0) as importe
                from iteracion_socio s join info_cuenta_socio c on c.id_usuario = s.id_persona left join personal p on p.iniciales = s.id_persona
                where s.id_importe_pago_socios = any(@ids) order by s.id_importe_pago_socios", new { ids = socios.Select(x => x.IdImportePagoSocios).ToArray() }).ToList();
        }

        public static InfoCuentaTordevikDTO GetInfoCuentaTordevik(int tipoBanco)
        {
            using var cn = GeneralBLL.Conexion();
            // Takes the row with the highest id.
            return cn.QueryFirstOrDefault<InfoCuentaTordevikDTO>("select nro_convenio, cuit, tipo_cuenta, nro_cuenta, codigo_concepto from info_cuenta_tordevik order by id_info_cuenta_tordevik desc limit 1");
        }

        public static void GuardarFechaPago(DateTime fechaPago, List<PagoAdeudadoDTO> socios)
        {
            using var cn = GeneralBLL.Conexion();
            // Only the date part is stored. The update applies to every listed row, paid or not,
            // and overwrites any earlier fecha_pago.
            cn.Execute("update iteracion_socio set fecha_pago = @fechaPago where id_importe_pago_socios = any(@ids)", new { fechaPago = fechaPago.Date, ids = socios.Select(x => x.IdImportePagoSocios).ToArray() });
        }

        public static List<ConsultaPagoDTO> GetPagosSociosByProceso(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // The month name comes from the array literal. The payment date prefers the
            // iteration's fecha_pago over the socio's and is formatted DD/MM/YYYY. Only paid rows
            // are returned.
            return cn.Query<ConsultaPagoDTO>(@"select i.id_iteracion, " + NombresMeses + @"[i.mes] as mes, to_char(coalesce(i.fecha_pago, s.fecha_pago), 'DD/MM/YYYY') as fecha_pago,
                i.es_distribucion_en_pesos as pago_en_pesos, s.id_persona, p.nombre as socio, coalesce(s.importe_final, 0) as importe
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion left join personal p on p.iniciales = s.id_persona
                where i.id_proceso = @idProceso and s.pagado order by i.id_iteracion, s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }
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
            // es-AR month names are lower case, so ToTitleCase turns 3 into 'Marzo'. GetMonthName
            // throws for values outside 1 to 13.
            return cultura.TextInfo.ToTitleCase(cultura.DateTimeFormat.GetMonthName(mes));
        }

        public static List<ConsultaImpuestosRealesDTO> GetAcumuladoSociosExSociosByIdProceso(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Ordering by partner and then mes keeps each partner's months contiguous, so callers
            // can accumulate per partner in one pass.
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
            // Offers only the months that already have rows for the process, whereas the loading
            // list below always offers all twelve.
            return cn.Query<int>("select distinct mes from impuesto_real where id_proceso = @idProceso order by mes", new { idProceso })
                .Select(m => new Basic { Id = m, Descripcion = NombreMes(m) }).ToList();
        }

        public static IList<Basic> GetMesesImpuestosRealesCarga(int idProceso)
        {
            return Enumerable.Range(1, 12).Select(m => new Basic { Id = m, Descripcion = NombreMes(m) }).ToList();
        }

        public static string GetNotaRevisionImpuestos(int idProceso) => GeneralBLL.GetNotaRevision(idProceso, "IMPUESTOS_REALES");

        public static List<ImpuestosRealesSocioDTO> GetIdSociosYExSociosImpuestosReales(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<ImpuestosRealesSocioDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso from socio_proceso s
                left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static bool GuardarImpuestosReales(CargaImpuestosRealesVM cvm, int idProceso, string usuario)
        {
            // An invalid month or an empty socio list returns false before any connection is
            // opened.
            if (cvm.Mes < 1 || cvm.Mes > 12 || cvm.Socios.Count == 0)
            {
                return false;
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            // The month is replaced rather than merged. Its existing rows are deleted and the new
            // ones inserted in the same transaction, so saving a month twice leaves one set of
            // rows, and a throw during insert keeps the old ones.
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
            // True when exactly one process row was flagged; an unknown idProceso gives false.
            return cn.Execute("update proceso set cierre_impuestos_reales = true where id_proceso = @idProceso", new { idProceso }) == 1;
        }

        public static List<AvanceDistribucion> GetImpuestosRealesByIdProceso(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // The left join keeps partners with no tax rows, as a single row of zeros. Partners
            // with several months get one row each, grouped by partner and sorted by mes.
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
            // Returns one row per partner and iteracion_socio of the process, and saldo_inicial is
            // repeated on each of them. A partner with no distribution rows still appears once
            // with importe_distribucion 0.
            return cn.Query<AvanceDistribucion>(@"select s.id_persona, p.nombre as socio, s.socio_egreso, s.saldo_inicial, coalesce(i.importe_pesos, 0) as importe_distribucion
                from socio_proceso s left join personal p on p.iniciales = s.id_persona
                left join iteracion_socio i on i.id_persona = s.id_persona and i.id_iteracion in (select id_iteracion from iteracion where id_proceso = @idProceso)
                where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre, s.id_persona, i.id_iteracion", new { idProceso }).ToList();
        }
        #endregion

        #region Recibos
        private const string SelectRecibo = @"select s.id_persona, p.nombre as socio, pr.ejercicio_desde, i.mes, i.anio, coalesce(s.fecha_pago, i.fecha_pago) as fecha_pago,
                i.es_distribucion_en_pesos as pago_en_pesos, case when @enPesos then s.importe_pesos else s.importe_dolares end as importe_bruto,
                case when @enPesos then s.gastos_viajes_pesos else 0 end as gastos_viajes,
                case when @enPesos then s.retenciones_pesos else s.retenciones_dolares end as retenciones, coalesce(s.importe_final, 0) as importe_neto,
                'Recibo_' || s.id_persona || '.pdf' as nombre_pdf
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion join proceso pr on pr.id_proceso = i.id_proceso
                left join personal p on p.iniciales = s.id_persona
                where s.pagado and s.id_iteracion = @idIteracion";

        public static IList<InfoGeneralDescargaReciboDTO> GetDistribucionesPagadas(string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            // usuario is compared with id_persona, so this lists the paid distributions of that
            // person, newest iteration first, with their signed flag.
            return cn.Query<InfoGeneralDescargaReciboDTO>(@"select s.id_importe_pago_socios, s.id_persona, s.id_iteracion, i.nro_iteracion, i.mes, i.anio,
                i.es_distribucion_en_pesos as pago_en_pesos, coalesce(s.importe_final, 0) as importe_neto, s.firmado
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion
                where s.id_persona = @usuario and s.pagado order by i.id_iteracion desc", new { usuario }).ToList();
        }

        public static InfoReciboSocioDTO GetInfoReciboSocio(string idPersona, int idIteracion, bool enPesos)
        {
            using var cn = GeneralBLL.Conexion();
            // The currency comes from the caller's enPesos, not from the iteration's own flag.
            return cn.QueryFirstOrDefault<InfoReciboSocioDTO>(SelectRecibo + " and s.id_persona = @idPersona", new { idPersona, idIteracion, enPesos });
        }

        public static IList<InfoReciboSocioDTO> GetInfoByIteracion(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            // A null flag counts as pesos through coalesce. When no iteration matches, Dapper
            // returns default(bool), false, so the dollar columns are selected.
            bool enPesos = cn.ExecuteScalar<bool>("select coalesce(es_distribucion_en_pesos, true) from iteracion where id_iteracion = @idIteracion", new { idIteracion });
            return cn.Query<InfoReciboSocioDTO>(SelectRecibo + " order by s.socio_egreso, p.nombre", new { idIteracion, enPesos }).ToList();
        }

        public static bool FirmarRecibo(string usuario, int idImportePagoSocios)
        {
            using var cn = GeneralBLL.Conexion();
            // Only the person's own paid row can be signed, and true means exactly one row
            // matched. Signing again sets fecha_firma to now() once more.
            return cn.Execute(@"update iteracion_socio set firmado = true, fecha_firma = now()
                where id_importe_pago_socios = @idImportePagoSocios and id_persona = @usuario and pagado", new { usuario, idImportePagoSocios }) == 1;
        }
        #endregion

        #region Plan de pagos y reportes
        public static List<PlanPagosImpuestosDTO> GetPagosImpuestos(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Each partner has five instalment columns for ganancias and five for bienes.
            return cn.Query<PlanPagosImpuestosDTO>(@"select s.id_persona, p.nombre as socio, s.socio_egreso,
                s.ganancias_c1, s.ganancias_c2, s.ganancias_c3, s.ganancias_c4, s.ganancias_c5, s.bienes_c1, s.bienes_c2, s.bienes_c3, s.bienes_c4, s.bienes_c5
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso }).ToList();
        }

        public static bool GuardarPlanPagoImpuestos(List<PlanPagosImpuestosDTO> data, int idProceso, string usuario)
        {
            // A null or empty list returns false without touching the database.
            if (data == null || data.Count == 0)
            {
                return false;
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            int filas = 0;
            foreach (var item in data)
            {
                // DynamicParameters(item) exposes the DTO's properties as parameters, so names
                // such as Ganancias_C1 and IdPersona in the SQL must exist on
                // PlanPagosImpuestosDTO. idProceso is added on top.
                var parametros = new DynamicParameters(item);
                parametros.Add("idProceso", idProceso);
                filas += cn.Execute(@"update socio_proceso set ganancias_c1 = @Ganancias_C1, ganancias_c2 = @Ganancias_C2, ganancias_c3 = @Ganancias_C3,
                    ganancias_c4 = @Ganancias_C4, ganancias_c5 = @Ganancias_C5, bienes_c1 = @Bienes_C1, bienes_c2 = @Bienes_C2, bienes_c3 = @Bienes_C3,
                    bienes_c4 = @Bienes_C4, bienes_c5 = @Bienes_C5 where id_proceso = @idProceso and id_persona = @IdPersona", parametros, tx);
            }
            // Every item must match exactly one row. For example, 4 items with one person missing
            // from the process give filas = 3. The method then returns before Commit, so disposing
            // the transaction rolls back the other three updates too.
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
            // A null currency flag counts as pesos. gastos_viajes always reads the pesos column,
            // whatever the currency.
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
            // Lists every iteration of the process that contains idIteracion. For mes 3, a year
            // and nro_iteracion 2, the label is 'Marzo', the year, then ' - iteración 2'. A null
            // mes or id throws on .Value.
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
            // Only a flag that is strictly false converts to pesos; null takes the pesos branch.
            // For example, retenciones_dolares 150 at tipo_de_cambio 10.5 gives 1575. With
            // importe_final null, net is (1000 - 150) × 10.5 = 8925, rounded to bigint. In the
            // pesos branch a null importe_final falls back to gross minus gastos minus
            // retenciones.
            return cn.Query<InformacionContableDTO>(@"select p.nombre as socio, p.departamento, s.socio_egreso as ex_socio, s.importe_pesos as distribucion_bruta,
                s.gastos_viajes_pesos as gastos_de_viaje, case when i.es_distribucion_en_pesos is false then round(s.retenciones_dolares * i.tipo_de_cambio)::bigint else s.retenciones_pesos end as retenciones,
                case when i.es_distribucion_en_pesos is false then round(coalesce(s.importe_final, s.importe_dolares - s.retenciones_dolares) * i.tipo_de_cambio)::bigint
                     else coalesce(s.importe_final, s.importe_pesos - s.gastos_viajes_pesos - s.retenciones_pesos) end as distribucion_neta
                from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion left join personal p on p.iniciales = s.id_persona where s.id_iteracion = @idIteracion order by s.socio_egreso, p.nombre", new { idIteracion }).ToList();
        }
        #endregion
    }
}
