/*
 * Runs the finance side of a profit-distribution process against the database through Dapper,
 * opening one short-lived connection per call. A process row is created first. Per-person amounts
 * are then saved encrypted into socio_proceso and read back decrypted, followed by initial values,
 * monthly iterations with their iteration_socio shares, and year-end adjustments. Each save moves
 * proceso or iteracion to a new state id in the same transaction as its data. Review notes live in
 * nota_revision, keyed by process, iteration and stage name, and readers take the newest note for
 * a stage.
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
    public static class FinanzasBLL
    {
        #region Proceso e importes
        /// <summary>
        /// Shared select for every person flagged as a partner, with columns named for
        /// SocioImporteDTO; socio_egreso is true once an exit date exists. Callers append either an
        /// order by or an extra and-condition, so the text must keep ending inside the where
        /// clause.
        /// </summary>
        private const string sqlSociosPersonal = @"select iniciales as persona_id, nombre as socio, fecha_egreso is not null as socio_egreso
                from personal where flag_socio";

        /// <summary>
        /// Converts the type name to its number and inserts a new process in the ALTA state,
        /// returning the generated id. Enum.Parse throws on a name not defined in
        /// Enums.TipoProceso, before any connection is opened.
        /// </summary>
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
            // Counts how many lower-id processes already have person rows; 0 means no earlier
            // process saved amounts. For example, processes 3 and 5 having rows gives 2 for
            // idProceso 7.
            return cn.ExecuteScalar<int>("select count(distinct id_proceso) from socio_proceso where id_proceso < @idProceso", new { idProceso });
        }

        public static IList<SocioImporteDTO> GetSociosYExSociosCargaInicial()
        {
            return GetAllSociosYExSocios();
        }

        public static IList<SocioImporteDTO> GetSociosYExSociosEjercicioAnterior(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Takes the person list of the nearest lower-id process that has socio_proceso rows.
            // Order by 3, 2 sorts by exit flag and then by name, so current partners (false) come
            // first. With no earlier process the subquery is null and the list is empty.
            return cn.Query<SocioImporteDTO>(@"select s.id_persona as persona_id, p.nombre as socio, p.fecha_egreso is not null as socio_egreso
                from socio_proceso s join personal p on p.iniciales = s.id_persona
                where s.id_proceso = (select max(id_proceso) from socio_proceso where id_proceso < @idProceso) order by 3, 2", new { idProceso }).ToList();
        }

        public static CargaDeImportesVM GetCargaDeImportes(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns null when the process does not exist. ejercicio_desde is cast to text
            // because the view model keeps the year as a string, which GrabarImportes parses back.
            // nota_revision is the IMPORTES note with the highest id, or null.
            return cn.QueryFirstOrDefault<CargaDeImportesVM>(@"select p.id_proceso as id_importe_proceso, p.ejercicio_desde::text as ejercicio, p.total_socios, p.total_ex_socios,
                (select n.nota from nota_revision n where n.id_proceso = p.id_proceso and n.etapa = 'IMPORTES' order by n.id_nota_revision desc limit 1) as nota_revision
                from proceso p where p.id_proceso = @idProceso", new { idProceso });
        }

        public static List<SocioImporteDTO> GetImportesSocios(int idImporteProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Reads rows dynamically so each encrypted importe can be decrypted and parsed to
            // long; a null importe becomes 0. The left join keeps rows whose person is missing
            // from personal, with a null name.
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
            // Returns the highest ejercicio_desde among type 1 processes, leaving out the process
            // with the greatest id of any type; 0 when none qualifies. Example: type 1 processes 5
            // and 6 with years Y and Y+1 and newest process 7 give Y+1. If 6 were itself the
            // newest, the result would be Y.
            return cn.ExecuteScalar<int>("select coalesce(max(ejercicio_desde), 0) from proceso where tipo_proceso = 1 and id_proceso < (select max(id_proceso) from proceso)");
        }

        public static IList<BasicS> GetSociosYExSocios(string q)
        {
            using var cn = GeneralBLL.Conexion();
            // ILIKE makes the match case-insensitive, and wrapping q in % finds it anywhere in the
            // initials or the name; a % or _ typed in q also acts as a wildcard. Returns at most
            // 20 rows, and former partners get a suffix in the description.
            return cn.Query<BasicS>(@"select iniciales as id, iniciales || ' - ' || nombre || case when fecha_egreso is null then '' else ' (ex socio)' end as descripcion
                from personal where flag_socio and (iniciales ilike @q or nombre ilike @q) order by nombre limit 20", new { q = "%" + q + "%" }).ToList();
        }

        public static SocioImporteDTO GetDataSocioExSocio(string idPersona)
        {
            using var cn = GeneralBLL.Conexion();
            // Narrows the shared select to one person; the result is null when those initials do
            // not belong to a flagged partner.
            return cn.QueryFirstOrDefault<SocioImporteDTO>(sqlSociosPersonal + " and iniciales = @idPersona", new { idPersona });
        }

        /// <summary>
        /// The insert and update paths share one saver, so both replace the whole set of person
        /// rows for the process.
        /// </summary>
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
            // int.Parse on Ejercicio runs here, inside the transaction. A non-numeric year throws,
            // and the transaction is disposed without Commit, so nothing is kept.
            cn.Execute(@"update proceso set ejercicio_desde = @ejercicio, total_socios = @TotalSocios, total_ex_socios = @TotalExSocios, id_estado_proceso = @estado
                where id_proceso = @idProceso", new { ejercicio = int.Parse(de.Ejercicio), de.TotalSocios, de.TotalExSocios, estado = (int)Enums.EstadoProceso.PendienteDeAprobacionDeImportes, idProceso }, tx);
            // Deleting first makes the save a full replacement: a person dropped from both lists
            // loses their row, and saving twice does not duplicate rows.
            cn.Execute("delete from socio_proceso where id_proceso = @idProceso", new { idProceso }, tx);
            // Partners keep their percentage and ex-partners get a null one. Amounts are encrypted
            // from their decimal string, which GetImportesSocios reverses with long.Parse; for
            // example, 150000 is stored as the encryption of "150000".
            var filas = de.Socios.Select(s => new { s.PersonaId, egreso = false, importe = GeneralBLL.Encriptar(s.Importe.ToString()), s.Porcentaje })
                .Concat(de.ExSocios.Select(s => new { s.PersonaId, egreso = true, importe = GeneralBLL.Encriptar(s.Importe.ToString()), Porcentaje = (decimal?)null }))
                .Select(s => new { idProceso, s.PersonaId, s.egreso, s.importe, s.Porcentaje });
            // Dapper runs the insert once per element of filas, all within tx.
            cn.Execute("insert into socio_proceso (id_proceso, id_persona, socio_egreso, importe, porcentaje) values (@idProceso, @PersonaId, @egreso, @importe, @Porcentaje)", filas, tx);
            tx.Commit();
            return true;
        }
        #endregion

        #region Calculos iniciales
        /// <summary>
        /// Holds the encrypted importe column in its own property so the text value is never bound
        /// to the inherited numeric Importe. GetSociosProceso fills Importe from it after
        /// decrypting.
        /// </summary>
        private class SocioProcesoCifradoDTO : SocioImporteDTO
        {
            public string ImporteCifrado { get; set; }
        }

        // socios del proceso con el importe descifrado; en el calculo inicial, sin impuestos/retenciones y con el ajuste del último proceso Real anterior
        private static List<SocioImporteDTO> GetSociosProceso(int idProceso, bool calculoInicial)
        {
            using var cn = GeneralBLL.Conexion();
            // When calculoInicial is true, impuestos and retenciones come back as 0. In that case
            // ajuste_ejercicio_anterior is the same person's ajuste in the latest lower-id type 1
            // process, or 0 when that process or row is missing. Otherwise the stored columns are
            // returned as saved.
            List<SocioProcesoCifradoDTO> lista = cn.Query<SocioProcesoCifradoDTO>(@"select s.id_persona as persona_id, p.nombre as socio, s.socio_egreso, s.importe as importe_cifrado,
                s.porcentaje, s.bono, s.retiro, s.saldo_inicial,
                case when @calculoInicial then 0 else s.impuestos end as impuestos, case when @calculoInicial then 0 else s.retenciones end as retenciones,
                case when @calculoInicial then coalesce((select a.ajuste from socio_proceso a where a.id_persona = s.id_persona
                    and a.id_proceso = (select max(x.id_proceso) from proceso x where x.id_proceso < s.id_proceso and x.tipo_proceso = 1)), 0) else s.ajuste_ejercicio_anterior end as ajuste_ejercicio_anterior
                from socio_proceso s left join personal p on p.iniciales = s.id_persona where s.id_proceso = @idProceso order by s.socio_egreso, p.nombre", new { idProceso, calculoInicial }).ToList();
            // Decrypts every amount and seeds the editable ImpuestosM and RetencionesM copies,
            // which GuardarValoresIniciales writes back to the impuestos and retenciones columns.
            foreach (SocioProcesoCifradoDTO s in lista)
            {
                s.Importe = long.Parse(GeneralBLL.Desencriptar(s.ImporteCifrado));
                s.ImpuestosM = s.Impuestos;
                s.RetencionesM = s.Retenciones;
            }
            // Upcasts to the base DTO list, so callers work with SocioImporteDTO only.
            return lista.ToList<SocioImporteDTO>();
        }

        public static List<DatosMecanusDTO> GetDatosMecanus(int ejercicio)
        {
            // Reads from a separate connection named Mecanus. It returns at most the two named
            // accounts for the year with IMPUESTOS sorted first, so index 0 is IMPUESTOS whenever
            // that row exists.
            using var cn = GeneralBLL.Conexion("Mecanus");
            return cn.Query<DatosMecanusDTO>(@"select cuenta, saldo from saldo_cuenta where ejercicio = @ejercicio and cuenta in ('IMPUESTOS', 'RETENCIONES')
                order by case cuenta when 'IMPUESTOS' then 1 else 2 end", new { ejercicio }).ToList();
        }

        public static List<SocioImporteDTO> GetCalculosIniciales(int idProceso)
        {
            // Initial-calculation view: taxes and withholdings are zeroed and the previous
            // adjustment is carried forward.
            return GetSociosProceso(idProceso, true);
        }

        public static string GetNotaRevisionCalculosIniciales(int idProceso) => GeneralBLL.GetNotaRevision(idProceso, "CALCULOS_INICIALES");

        public static List<SocioImporteDTO> GetValoresInicialesCargados(int idProceso)
        {
            // Review view: returns the values exactly as last saved by GuardarValoresIniciales.
            return GetSociosProceso(idProceso, false);
        }

        public static bool RechazarBonosRetiros(string notaRevision, int idProceso, string usuario) => GeneralBLL.RechazarProceso(idProceso, (int)enumEstadoProceso.BONOS_RETIROS_RECHAZADOS, "BONOS_RETIROS", notaRevision, usuario);

        public static bool GuardarValoresIniciales(QValoresIniciales data, string usuario, int idEstado, int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            // Each person must match exactly one socio_proceso row. Any other count returns false
            // before Commit, so the disposed transaction also drops the updates already made for
            // earlier people.
            foreach (SocioImporteDTO s in data.Socios.Concat(data.ExSocios))
            {
                // saldo_inicial takes the modified balance when one is given and the supplied
                // original otherwise. Original 1000 with modification 1200 stores 1200 and 1200;
                // with no modification it stores 1000 and null.
                if (cn.Execute(@"update socio_proceso set impuestos = @ImpuestosM, retenciones = @RetencionesM, ajuste_ejercicio_anterior = @AjusteEjercicioAnterior,
                    saldo_inicial = coalesce(@SaldoInicialModif, @SaldoInicial), saldo_inicial_modif = @SaldoInicialModif
                    where id_proceso = @idProceso and id_persona = @PersonaId",
                    new { s.ImpuestosM, s.RetencionesM, s.AjusteEjercicioAnterior, s.SaldoInicialModif, s.SaldoInicial, idProceso, s.PersonaId }, tx) != 1)
                {
                    return false;
                }
            }
            // The new state comes from the caller, so the same save serves first entry and later
            // corrections.
            cn.Execute("update proceso set id_estado_proceso = @idEstado where id_proceso = @idProceso", new { idEstado, idProceso }, tx);
            tx.Commit();
            return true;
        }

        public static bool GuardarValoresInicialesModificados(QValoresIniciales data, string usuario, int idEstado, int idProceso)
        {
            return GuardarValoresIniciales(data, usuario, idEstado, idProceso);
        }
        #endregion

        #region Impuestos estimados e iteraciones
        public static DateCombo GetMesUltimaIteracionProceso(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns the newest iteration by id, or null when the process has none yet.
            return cn.QueryFirstOrDefault<DateCombo>("select mes, anio from iteracion where id_proceso = @idProceso order by id_iteracion desc limit 1", new { idProceso });
        }

        public static List<SocioImpuestosDTO> GetImpuestosEstimados(int idProceso) => IndependienteBLL.GetBorradorImpuestosEstimados(idProceso);

        public static List<SocioDistribucionIteracionDTO> GetIteracionProcesoActual(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns the rows of only the newest iteration of the process; the list is empty when
            // there is no iteration.
            return cn.Query<SocioDistribucionIteracionDTO>(@"select id_persona, importe_pesos from iteracion_socio
                where id_iteracion = (select max(id_iteracion) from iteracion where id_proceso = @idProceso)", new { idProceso }).ToList();
        }

        public static List<SocioDistribucionIteracionDTO> GetIteracionProcesoAnterior(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns rows from every iteration of the process except the newest, so a person can
            // appear once per earlier iteration.
            return cn.Query<SocioDistribucionIteracionDTO>(@"select s.id_persona, s.importe_pesos from iteracion_socio s join iteracion i on i.id_iteracion = s.id_iteracion
                where i.id_proceso = @idProceso and i.id_iteracion < (select max(id_iteracion) from iteracion where id_proceso = @idProceso)", new { idProceso }).ToList();
        }

        public static bool GuardarImpuestosEstimados(CargaImpuestosEstimadosVM cvm, int idProceso, string usuario)
        {
            var socios = cvm.Socios.Concat(cvm.ExSocios).ToList();
            DateCombo ultima = GetMesUltimaIteracionProceso(idProceso);
            // el año del mes elegido dentro de la ventana de meses que ofrece LlenarComboMes
            DateTime desde = ultima == null ? DateTime.Now.AddMonths(-1) : new DateTime(ultima.Anio.Value, ultima.Mes.Value, 1);
            // Walks seven months starting at desde and takes the year of the first month equal to
            // cvm.Mes. Example: a last iteration in month 11 of year Y with Mes 2 steps through
            // months 11, 12, 1, 2 and gives Y+1. A month outside the window yields null. Without a
            // previous iteration the window starts one month before now.
            int? anio = Enumerable.Range(0, 7).Select(i => desde.AddMonths(i)).Where(d => d.Month == cvm.Mes).Select(d => (int?)d.Year).FirstOrDefault();
            // Nothing is written for a month outside the window or an empty person list.
            if (anio == null || socios.Count == 0)
            {
                return false;
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            IndependienteBLL.GuardarImportesImpuestos(cn, tx, socios, idProceso);
            cn.Execute("update proceso set id_estado_proceso = @estado where id_proceso = @idProceso", new { estado = ConstantHelpers.ESTADO_PROCESO.EN_ITERACION, idProceso }, tx);
            // nro_iteracion is one more than the highest number in this process, so the first
            // iteration gets 1. The returned id links the person rows inserted below.
            int idIteracion = cn.ExecuteScalar<int>(@"insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, usuario)
                values (@idProceso, (select coalesce(max(nro_iteracion), 0) + 1 from iteracion where id_proceso = @idProceso), @mes, @anio, @estado, @usuario) returning id_iteracion",
                new { idProceso, mes = cvm.Mes, anio, estado = ConstantHelpers.ESTADO_ITERACION.ALTA, usuario }, tx);
            // Copies each person's exit flag from socio_proceso and stores their
            // DistribucionParcial as the iteration percentage. A person with no socio_proceso row
            // in this process gets no row, because the select returns nothing.
            cn.Execute(@"insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, porcentaje)
                select @idIteracion, id_persona, socio_egreso, @DistribucionParcial from socio_proceso where id_proceso = @idProceso and id_persona = @IdPersona",
                socios.Select(x => new { idIteracion, x.DistribucionParcial, idProceso, x.IdPersona }), tx);
            tx.Commit();
            return true;
        }

        public static IList<AvanceDistribucionDTO> GetAvanceDistribucion(int idProceso) => GeneralBLL.ObtenerAvanceDistribucion(idProceso);

        public static decimal GetTipoCambioActual()
        {
            using var cn = GeneralBLL.Conexion();
            // Returns the latest non-null exchange rate over all iterations of any process, or 0
            // when none was ever saved.
            return cn.ExecuteScalar<decimal>("select coalesce((select tipo_de_cambio from iteracion where tipo_de_cambio is not null order by id_iteracion desc limit 1), 0)");
        }

        public static List<SocioDistribucionIteracionDTO> GetPorcentajesSocios(int idIteracion) => GetDistribucionIteracionBySocios(idIteracion);

        public static CargaDeValorDistribucionIteracionVM GetDistribucionIteracion(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            // Returns null when the iteration does not exist. Unset fields default to exchange
            // rate 0, distribution in pesos and gross amount 0. The note is the newest
            // IMPORTES_ITERACION one, as written by SocioAdmBLL.RechazarImportesIteracion.
            return cn.QueryFirstOrDefault<CargaDeValorDistribucionIteracionVM>(@"select i.id_iteracion as id_distribucion_iteracion, coalesce(i.tipo_de_cambio, 0) as tipo_cambio,
                coalesce(i.es_distribucion_en_pesos, true) as tipo_distribucion_pesos, coalesce(i.importe_bruto, 0) as importe_distribucion_socios_pesos,
                (select n.nota from nota_revision n where n.id_iteracion = i.id_iteracion and n.etapa = 'IMPORTES_ITERACION' order by n.id_nota_revision desc limit 1) as nota_revision
                from iteracion i where i.id_iteracion = @idIteracion", new { idIteracion });
        }

        public static List<SocioDistribucionIteracionDTO> GetDistribucionIteracionBySocios(int idDistribucionIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            // id_persona is selected twice so that both IdPersona and PersonaId are filled. Rows
            // are ordered by exit flag and then name, current partners first.
            return cn.Query<SocioDistribucionIteracionDTO>(@"select s.id_persona, s.id_persona as persona_id, p.nombre as socio, s.socio_egreso, s.porcentaje, s.importe_pesos, s.importe_dolares
                from iteracion_socio s left join personal p on p.iniciales = s.id_persona where s.id_iteracion = @idDistribucionIteracion order by s.socio_egreso, p.nombre",
                new { idDistribucionIteracion }).ToList();
        }

        /// <summary>
        /// Alta and edición share one saver, so an edit recalculates every person's amounts from
        /// the stored percentages.
        /// </summary>
        public static bool GuardarDistribucionIteracionAlta(CargaDeValorDistribucionIteracionVM vm, int idProceso, int idIteracion, string usuario) => GuardarDistribucionIteracion(vm, idIteracion);

        public static bool GuardarDistribucionIteracionEdicion(CargaDeValorDistribucionIteracionVM vm, int idProceso, int idIteracion, string usuario) => GuardarDistribucionIteracion(vm, idIteracion);

        // importe bruto de la iteración repartido por el porcentaje parcial de cada socio; iteración -> 2
        private static bool GuardarDistribucionIteracion(CargaDeValorDistribucionIteracionVM vm, int idIteracion)
        {
            // Requires a positive gross amount, and a positive exchange rate only for a dollar
            // distribution. Failing either check returns false without touching the database.
            if (vm.ImporteDistribucionSociosPesos <= 0 || (!vm.TipoDistribucionPesos && vm.TipoCambio <= 0))
            {
                return false;
            }
            var p = new { bruto = vm.ImporteDistribucionSociosPesos, tc = vm.TipoCambio, pesos = vm.TipoDistribucionPesos, idIteracion, estado = (int)Enums.EstadoIteracion.ImporteIteraciónPendienteDeAprobación };
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            cn.Execute(@"update iteracion set importe_bruto = @bruto, tipo_de_cambio = @tc, es_distribucion_en_pesos = @pesos, id_estado_iteracion = @estado
                where id_iteracion = @idIteracion", p, tx);
            // Each pesos share is the gross amount times the person's percentage, rounded. Dollars
            // divide that rounded pesos figure by the rate and round again, or are 0 for a pesos
            // distribution. Example: gross 1000000, percentage 0.125 and rate 250 give 125000
            // pesos and 500 dollars.
            cn.Execute(@"update iteracion_socio set importe_pesos = round(@bruto * porcentaje),
                importe_dolares = case when @pesos then 0 else round(round(@bruto * porcentaje) / @tc) end where id_iteracion = @idIteracion", p, tx);
            tx.Commit();
            return true;
        }
        #endregion

        #region Validacion de la distribucion
        public static List<SocioDistribucionIteracionDTO> GetDistribucionFinalIteracion(int idIteracion)
        {
            using var cn = GeneralBLL.Conexion();
            // Same rows as GetDistribucionIteracionBySocios plus travel expenses, withholdings and
            // importe_final. importe_final reads as 0 until AprobacionDistribucion sets it.
            return cn.Query<SocioDistribucionIteracionDTO>(@"select s.id_persona, s.id_persona as persona_id, p.nombre as socio, s.socio_egreso, s.porcentaje,
                s.importe_pesos, s.importe_dolares, s.gastos_viajes_pesos, s.retenciones_pesos, s.retenciones_dolares, coalesce(s.importe_final, 0) as importe_final
                from iteracion_socio s left join personal p on p.iniciales = s.id_persona
                where s.id_iteracion = @idIteracion order by s.socio_egreso, p.nombre", new { idIteracion }).ToList();
        }

        public static bool RechazarGastosRetenciones(string notaRevision, int idIteracion, string usuario, bool rechazoGastos, bool rechazoRetenciones)
        {
            // With nothing rejected there is nothing to record, so the method returns false.
            if (!rechazoGastos && !rechazoRetenciones)
            {
                return false;
            }
            // Both flags pick the combined rejected state; otherwise the state of the single
            // rejected part is used.
            var idEstado = rechazoGastos && rechazoRetenciones ? Enums.EstadoIteracion.GastosYRetencionesRechazadas
                : rechazoGastos ? Enums.EstadoIteracion.GastosRechazados : Enums.EstadoIteracion.RetencionesRechazadas;
            var etapas = new List<string>();
            if (rechazoGastos)
            {
                etapas.Add("GASTOS");
            }
            if (rechazoRetenciones)
            {
                etapas.Add("RETENCIONES");
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            foreach (var etapa in etapas)
            {
                // Writes one note per rejected part, each copying id_proceso from the iteration
                // row so the note can also be found by process. An unknown iteration id inserts
                // nothing.
                cn.Execute(@"insert into nota_revision (id_proceso, id_iteracion, etapa, nota, usuario)
                    select id_proceso, id_iteracion, @etapa, @notaRevision, @usuario from iteracion where id_iteracion = @idIteracion",
                    new { etapa, notaRevision, usuario, idIteracion }, tx);
            }
            cn.Execute("update iteracion set id_estado_iteracion = @idEstado where id_iteracion = @idIteracion", new { idEstado = (int)idEstado, idIteracion }, tx);
            tx.Commit();
            return true;
        }

        public static bool AprobacionDistribucion(List<SocioDistribucionIteracionDTO> lista, int idIteracion, string usuario, bool enPesos)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            foreach (var item in lista)
            {
                // Falls back to IdPersona when PersonaId is null, so a row carrying only IdPersona
                // still updates its person.
                cn.Execute("update iteracion_socio set importe_final = @ImporteFinal where id_iteracion = @idIteracion and id_persona = @PersonaId",
                    new { item.ImporteFinal, idIteracion, PersonaId = item.PersonaId ?? item.IdPersona }, tx);
            }
            // The iteration moves to the approved state in the same transaction as the final
            // amounts, so the state changes only together with them.
            cn.Execute("update iteracion set id_estado_iteracion = @idEstado where id_iteracion = @idIteracion",
                new { idEstado = (int)Enums.EstadoIteracion.DistribuciónAprobada, idIteracion }, tx);
            tx.Commit();
            return true;
        }
        #endregion

        #region Ajustes del ejercicio
        public static List<AjusteEjercicioDTO> GetAjustesSocios(int idProceso)
        {
            using var cn = GeneralBLL.Conexion();
            // id_ajuste carries the process id, and a null ajuste reads as 0. The newest AJUSTES
            // note for the process is repeated on every row.
            return cn.Query<AjusteEjercicioDTO>(@"select s.id_proceso as id_ajuste, s.id_persona, coalesce(s.ajuste, 0) as ajuste, s.observaciones,
                (select nota from nota_revision where id_proceso = @idProceso and etapa = 'AJUSTES' order by id_nota_revision desc limit 1) as nota_revision
                from socio_proceso s where s.id_proceso = @idProceso order by s.socio_egreso, s.id_persona", new { idProceso }).ToList();
        }

        private static bool GuardarAjustesEjercicio(CargaAjustesEjercicioVM data, int idProceso)
        {
            var socios = data.AjustesSocios.Concat(data.AjustesExSocios).ToList();
            // An empty adjustment list returns false without any write.
            if (socios.Count == 0)
            {
                return false;
            }
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            // Dapper runs the update once per person; a person without a row in this process
            // matches nothing and is passed over.
            cn.Execute("update socio_proceso set ajuste = @Ajuste, observaciones = @Observaciones where id_proceso = @idProceso and id_persona = @IdPersona",
                socios.Select(s => new { s.Ajuste, s.Observaciones, idProceso, s.IdPersona }), tx);
            // This runs in the same transaction as the adjustment updates, so the state changes
            // only if all of them are committed.
            cn.Execute("update proceso set id_estado_proceso = 13 where id_proceso = @idProceso", new { idProceso }, tx);
            tx.Commit();
            return true;
        }

        public static bool InsertAjustesEjercicio(CargaAjustesEjercicioVM data, int idProceso, string usuario)
        {
            // Insert and update share the saver, which only updates socio_proceso rows that
            // already exist.
            return GuardarAjustesEjercicio(data, idProceso);
        }

        public static bool UpdateAjustesEjercicio(CargaAjustesEjercicioVM data, int idProceso, string usuario)
        {
            return GuardarAjustesEjercicio(data, idProceso);
        }

        public static bool RechazarImpuestosReales(string notaRevision, int idProceso, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            using var tx = cn.BeginTransaction();
            // Clears the closing flag and records the IMPUESTOS_REALES note together; the process
            // state itself is left unchanged.
            cn.Execute("update proceso set cierre_impuestos_reales = false where id_proceso = @idProceso", new { idProceso }, tx);
            cn.Execute("insert into nota_revision (id_proceso, etapa, nota, usuario) values (@idProceso, 'IMPUESTOS_REALES', @notaRevision, @usuario)",
                new { idProceso, notaRevision, usuario }, tx);
            tx.Commit();
            return true;
        }
        #endregion
    }
}
