/*
 * Drives the estimated-tax and iteration screens end to end, using HTTP clients logged in as given
 * initials. It seeds the database with raw SQL and asserts on rendered HTML, JSON flags, table
 * rows and captured mail. Sembrar puts process 1 in place with four people. SembrarIteracion
 * builds on it with the latest iteration and its per-person shares. The tests then walk the
 * workflow forward: draft upload and save, an estimated-tax load that opens an iteration, the
 * distribution amount, and the administrator's approval or rejection, with Iteracion, Estado and
 * Mail reading back what each step leaves.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    /// <summary>
    /// Sharing the App collection means these tests use one fixture, database and mail server, and
    /// xUnit does not run tests of the same collection in parallel, so the per-test reset cannot
    /// clash with another class.
    /// </summary>
    [Collection("App")]
    public class ImpuestosEstimadosIteracionTests
    {
        private readonly AppFixture app;
        private static readonly string[] Personas = { "MLS", "RAB", "CDF", "HTV" };

        /// <summary>
        /// xUnit builds a new instance for every test, so the reset and the two role rows, AFZ with
        /// role 2 and RRH with role 3, are in place before each one.
        /// </summary>
        public ImpuestosEstimadosIteracionTests(AppFixture app)
        {
            this.app = app;
            app.Reiniciar();
            app.Sql("insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3)");
        }

        // proceso 1 en el estado dado; saldos iniciales 400000, 300000, 200000 y 100000 (HTV ex socio)
        private void Sembrar(int estado)
        {
            app.Sql("insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (1, 2024, @estado)", new { estado });
            app.Sql(@"insert into socio_proceso (id_proceso, id_persona, socio_egreso, saldo_inicial) values
                (1, 'MLS', false, 400000), (1, 'RAB', false, 300000), (1, 'CDF', false, 200000), (1, 'HTV', true, 100000)");
        }

        // última iteración (11/2024) con los porcentajes 0.4, 0.3, 0.2 y 0.1; antes, si se pide, una pagada de 100000 a 950
        private void SembrarIteracion(int estado, bool conAnterior = false)
        {
            // The process is always put in state 11 here; the estado argument applies only to the
            // new iteration.
            Sembrar(11);
            if (conAnterior)
                app.Sql("insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto, tipo_de_cambio) values (1, 1, 10, 2024, 21, 100000, 950)");
            // The number is one more than the iterations already stored, so it is 1 on its own and
            // 2 after the October one.
            app.Sql("insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion) values (1, (select count(*) + 1 from iteracion), 11, 2024, @estado)", new { estado });
            // max(id_iteracion) targets the iteration just inserted. The cross join repeats each
            // person once per iteration row, and group by p, w collapses those back to one row per
            // person. MLS, for example, gets 0.4, 40000 pesos and 40 dollars.
            app.Sql(@"insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, porcentaje, importe_pesos, importe_dolares)
                select max(id_iteracion), p, p = 'HTV', w, w * 100000, w * 100 from iteracion,
                (values ('MLS', 0.4), ('RAB', 0.3), ('CDF', 0.2), ('HTV', 0.1)) v(p, w) group by p, w");
        }

        // IdPersona y los seis importes (1000 × fila + columna)
        private static JObject SubirExcel(HttpClient c, params string[] personas)
        {
            // The header row comes from the Excel model's property names by reflection. Each data
            // row holds the initials in lower case and six amounts, so the first person (f = 0)
            // gets 1001 to 1006 and the second 2001 to 2006.
            using var p = new ExcelPackage();
            p.Workbook.Worksheets.Add("Hoja1").Cells["A1"].LoadFromArrays(new[] { typeof(Models.Q.QBorradorImpuestosEstimadosExcel).GetProperties().Select(x => (object)x.Name).ToArray() }
                .Concat(personas.Select((x, f) => new object[] { x.ToLower() }.Concat(Enumerable.Range(1, 6).Select(col => (object)(1000 * (f + 1) + col))).ToArray())));
            var form = new MultipartFormDataContent { { new ByteArrayContent(p.GetAsByteArray()), "file", "borrador.xlsx" } };
            // Blocks on the response and parses its JSON, whose result flag and data array the
            // tests read.
            return JObject.Parse(c.PostAsync("/Independiente/ValidarDatosExcelBorradorImpuestos", form).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void BorradorDeImpuestosEstimados()
        {
            Sembrar(10);
            var c = app.Cliente("AFZ");
            // The draft page embeds the URL of the table it loads.
            Assert.Contains("/Independiente/CargarDataTablaBorradorImpuestos", c.Get("/Independiente/CargarBorradorImpuestosEstimados"));
            Assert.Contains("HTV", c.Get("/Independiente/CargarDataTablaBorradorImpuestos"));

            // Leaving out HTV fails the check: the sheet must list the same people as
            // socio_proceso, ex-partners included.
            Assert.False((bool)SubirExcel(c, "MLS", "RAB", "CDF")["result"]);
            Assert.Contains("no coinciden con la base de datos", c.Alertas());
            var leido = SubirExcel(c, Personas);
            // MLS was the first row, so its total is 1001 + 1002 + 1003 + 1004 + 1005 + 1006 =
            // 6021; the lookup also shows the lower-case initials come back as MLS.
            Assert.Equal(6021L, (long)leido["data"].First(x => (string)x["idPersona"] == "MLS")["total"]);
            // The table is rendered from rows bound from the query string. HTV, flagged
            // SocioEgreso, lands under the ExSocios prefix, while 1234 echoes into the MLS input.
            var tabla = c.Get("/Independiente/CargarDataTablaBorradorImpuestos?data[0].IdPersona=MLS&data[0].ImporteGanancias=1234&data[1].IdPersona=HTV&data[1].SocioEgreso=true");
            Assert.Contains("value=\"1234\"", tabla);
            Assert.Contains("ExSocios[0].IdPersona", tabla);
            Assert.Contains("value=\"77\"", c.Get("/Independiente/ModalEdicionImpuestosSocio?IdPersona=RAB&ImporteSaldoDDJJBienes=77"));

            // Only MLS and HTV are posted, and the check below sums the three tax columns over
            // socio_proceso, expecting 5000 + 700 + 300 = 6000.
            Assert.True((bool)c.Post("/Independiente/GuardarBorradorImpuestos", ("Socios[0].IdPersona", "MLS"), ("Socios[0].ImporteGanancias", "5000"),
                ("Socios[0].ImporteSaldoDDJJCedular", "700"), ("ExSocios[0].IdPersona", "HTV"), ("ExSocios[0].ImporteBienesPersonales", "300"))["result"]);
            Assert.Equal(6000L, app.Valor<long>("select sum(importe_ganancias + importe_saldo_ddjj_cedular + importe_bienes_personales) from socio_proceso"));
        }

        // estado del proceso, nro, estado, mes y año de la última iteración
        private string Iteracion() => app.Valor<string>(@"select p.id_estado_proceso || ' ' || nro_iteracion || ' ' || id_estado_iteracion || ' ' || mes || ' ' || anio
            from iteracion join proceso p using (id_proceso) order by id_iteracion desc limit 1");

        private int Estado() => app.Valor<int>("select id_estado_iteracion from iteracion order by id_iteracion desc limit 1");

        /// <summary>
        /// True when any captured message lists the address among its recipients; the comparison is
        /// exact and case-sensitive, as string == is.
        /// </summary>
        private bool Mail(string a) => app.Smtp.ReceivedEmail.Any(m => m.ToAddresses.Any(x => x.Address == a));

        /// <summary>
        /// Builds the form for GuardarImpuestosEstimados. The first three people go to Socios[0..2]
        /// and HTV to ExSocios[0], each with ganancias 1000 and a share of "0." + (4 - i), giving
        /// 0.4, 0.3, 0.2 and 0.1. The Mes field is added last.
        /// </summary>
        private static (string, string)[] Impuestos(int mes) => Personas.SelectMany((p, i) => new[] { ("IdPersona", p), ("ImporteGanancias", "1000"),
            ("DistribucionParcial", "0." + (4 - i)) }.Select(x => ((i < 3 ? $"Socios[{i}]." : "ExSocios[0].") + x.Item1, x.Item2))).Append(("Mes", mes.ToString())).ToArray();

        [Fact]
        public void CargaDeImpuestosEstimadosGeneraLaIteracion()
        {
            Sembrar(10);
            // Giving MLS an earlier value lets the last assertion prove the save overwrites
            // importe_ganancias, 100000 becoming 1000 rather than 101000.
            app.Sql("update socio_proceso set importe_ganancias = 100000 where id_persona = 'MLS'");
            var c = app.Cliente("AFZ");
            var vista = c.Get("/Finanzas/CargaImpuestosEstimados");
            Assert.Contains("Socios[1].DistribucionParcial\" value=\"0.3333", vista);
            Assert.Contains("name=\"Mes\"", c.Get("/Finanzas/LlenarComboMes?identif=Mes"));

            // Month 0 is refused; this endpoint answers hasError false on that failure and true on
            // the success that follows.
            Assert.False((bool)c.Post("/Finanzas/GuardarImpuestosEstimados", Impuestos(0))["hasError"]);
            Assert.Contains("error en el guardado de los impuestos", c.Alertas());
            Assert.True((bool)c.Post("/Finanzas/GuardarImpuestosEstimados", Impuestos(DateTime.Now.Month))["hasError"]);
            // A successful load moves the process from 10 to 11 and opens iteration 1 in state 1
            // for the posted month and the current year.
            Assert.Equal($"11 1 1 {DateTime.Now.Month} {DateTime.Now.Year}", Iteracion());
            // Shares are stored as posted and read back as float8, so 0.4 prints without trailing
            // zeros.
            Assert.Equal("CDF 0.2,HTV 0.1,MLS 0.4,RAB 0.3", app.Valor<string>("select string_agg(id_persona || ' ' || porcentaje::float8, ',' order by id_persona) from iteracion_socio"));
            Assert.Equal(1000L, app.Valor<long>("select importe_ganancias from socio_proceso where id_persona = 'MLS'"));
        }

        [Fact]
        public void NuevaIteracionTrasElPagoYFinDeLaDistribucion()
        {
            // The load page refuses an iteration in state 15. After the update to 21, it shows the
            // 40,000 pesos MLS got in that iteration.
            SembrarIteracion(15);
            var c = app.Cliente("AFZ");
            Assert.Contains("no se encuentra en el estado", c.Get("/Finanzas/CargaImpuestosEstimados"));
            app.Sql("update iteracion set id_estado_iteracion = 21");
            Assert.Contains("40,000", c.Get("/Finanzas/CargaImpuestosEstimados"));
            // febrero, en la ventana que empieza en noviembre de 2024, es de 2025
            Assert.True((bool)c.Post("/Finanzas/GuardarImpuestosEstimados", Impuestos(2))["hasError"]);
            // The new iteration is number 2 in state 1, and the process stays in 11.
            Assert.Equal("11 2 1 2 2025", Iteracion());

            // This sets both iterations to 500000, which together match the 1000000 of starting
            // balances (400000 + 300000 + 200000 + 100000); the page then reports the whole
            // balance as used.
            app.Sql("update iteracion set importe_bruto = 500000");
            Assert.Contains("totalidad del saldo", c.Get("/Finanzas/CargaImpuestosEstimados"));
        }

        [Fact]
        public void ValorDeDistribucionDeLaIteracion()
        {
            // Iteration 1 paid 100000 at 950, so the form for iteration 2 proposes that rate and a
            // remainder of 1000000 - 100000 = 900000.
            SembrarIteracion(1, conAnterior: true);
            var c = app.Cliente("AFZ");
            var alta = c.Get("/Finanzas/CargaDeValorDistribucionIteracion");
            Assert.Contains("name=\"TipoCambio\" value=\"950.0000\"", alta);
            Assert.Contains("name=\"Restante\" value=\"900000\"", alta);
            Assert.Contains("data-porcentaje=\"0.4000000000\"", alta);

            // Joins the latest iteration's state with MLS's pesos and dollars in iteration 2, for
            // example "2 40000 40".
            string Mls() => Estado() + app.Valor<string>("select ' ' || importe_pesos || ' ' || importe_dolares from iteracion_socio where id_persona = 'MLS' and id_iteracion = 2");
            (string, string)[] Valor(string modo, string importe, string pesos) => new[] {
                ("Modo", modo), ("Restante", "900000"), ("ImporteDistribucionSociosPesos", importe), ("TipoDistribucionPesos", pesos), ("TipoCambio", "1000") };
            // One peso over the 900000 remainder is refused with an alert.
            Assert.False((bool)c.Post("/Finanzas/GuardarDistribucionIteracion", Valor("ALTA", "900001", "false"))["hasError"]);
            Assert.Contains("no debe superar al monto restante", c.Alertas());
            // A valid amount moves iteration 2 to state 2 and sends mail to JPG.
            Assert.True((bool)c.Post("/Finanzas/GuardarDistribucionIteracion", Valor("ALTA", "100001", "false"))["hasError"]);
            Assert.Equal("2 40000 40", Mls());
            Assert.True(Mail("JPG@empresa.example"));

            // State 3 plus a note for stage IMPORTES_ITERACION puts the page in edit mode showing
            // that note.
            app.Sql("update iteracion set id_estado_iteracion = 3 where id_iteracion = 2; insert into nota_revision (id_proceso, id_iteracion, etapa, nota) values (1, 2, 'IMPORTES_ITERACION', 'Revisar el monto')");
            var edicion = c.Get("/Finanzas/CargaDeValorDistribucionIteracion");
            Assert.Contains("Revisar el monto", edicion);
            Assert.Contains("name=\"Restante\" value=\"900000\"", edicion);
            // In edit mode with TipoDistribucionPesos true, MLS gets 0.4 × 200000 = 80000 pesos
            // and 0 dollars, and the iteration returns to state 2.
            Assert.True((bool)c.Post("/Finanzas/GuardarDistribucionIteracion", Valor("EDICION", "200000", "true"))["hasError"]);
            Assert.Equal("2 80000 0", Mls());
        }

        [Fact]
        public void ValidacionDeImportesDeLaIteracion()
        {
            SembrarIteracion(2);
            var adm = app.Cliente("JPG");
            var vista = adm.Get("/SocioAdm/ValidacionImportesIteracion");
            // 90,000 matches the pesos of the three people not flagged as leaving: 40000 + 30000 +
            // 20000.
            Assert.Contains("90,000", vista);
            Assert.Contains("AprobarImportesIteracion?enDolares=True", vista);
            Assert.Contains("NotaRevision", adm.Get("/SocioAdm/ModalRechazarImportesIteracion"));

            // A note of only whitespace is rejected.
            Assert.False((bool)adm.Post("/SocioAdm/RechazarImportesIteracion", ("NotaRevision", " "))["success"]);
            // Rejection moves the iteration to state 3, records the note under IMPORTES_ITERACION
            // with the reviewer's initials, and mails AFZ.
            Assert.True((bool)adm.Post("/SocioAdm/RechazarImportesIteracion", ("NotaRevision", "Monto alto"))["success"]);
            Assert.Equal(3, Estado());
            Assert.Equal("1 1 Monto alto JPG", app.Valor<string>("select id_proceso || ' ' || id_iteracion || ' ' || nota || ' ' || usuario from nota_revision where etapa = 'IMPORTES_ITERACION'"));
            Assert.True(Mail("afz@estudio.example"));

            // Each approval starts again from state 2. In dollars it leads to state 5 and mails
            // RRH; in pesos it leads to state 4.
            app.Sql("update iteracion set id_estado_iteracion = 2");
            Assert.True((bool)adm.Post("/SocioAdm/AprobarImportesIteracion?enDolares=True")["success"]);
            Assert.Equal(5, Estado());
            Assert.True(Mail("rrh@estudio.example"));
            app.Sql("update iteracion set id_estado_iteracion = 2");
            Assert.True((bool)adm.Post("/SocioAdm/AprobarImportesIteracion?enDolares=False")["success"]);
            Assert.Equal(4, Estado());
        }
    }
}
