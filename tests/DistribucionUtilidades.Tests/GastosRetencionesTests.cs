/*
 * Covers the monthly steps of an iteration: RRHH loads travel expenses and the former partners'
 * withholdings, and finance approves or rejects the resulting distribution. Sembrar seeds process
 * 1 in state 11 with one iteration and inserts its iteracion_socio rows against iteration id 1,
 * which holds because Reiniciar restarts identities. Each test posts the forms the pages render
 * and checks the iteration's state id, the stored amounts, review notes and mails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    [Collection("App")]
    public class GastosRetencionesTests
    {
        private readonly AppFixture app;

        public GastosRetencionesTests(AppFixture app)
        {
            this.app = app;
            app.Reiniciar();
            app.Sql("insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3)");
        }

        // Proceso en 11 con MLS, RAB (socios) y HTV (ex socio); una iteración en el estado dado.
        private void Sembrar(int estado, bool enPesos = true, int nro = 1)
        {
            // Inserts a new process and iteration on every call, so each test calls it once. The
            // shares 0.5, 0.25 and 0.25 of 2,000,000 give 1,000,000, 500,000 and 500,000 in pesos,
            // and in dollars those divided by the exchange rate of 1000 give 1000 and 500.
            app.Sql(@"insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (1, 2024, 11);
                insert into socio_proceso (id_proceso, id_persona, socio_egreso) values (1, 'MLS', false), (1, 'RAB', false), (1, 'HTV', true);
                insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto, tipo_de_cambio, es_distribucion_en_pesos)
                    values (1, @nro, 3, 2025, @estado, 2000000, 1000, @enPesos);
                insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, porcentaje, importe_pesos, importe_dolares, gastos_viajes_pesos, retenciones_pesos) values
                    (1, 'MLS', false, 0.5, 1000000, @d1, 30000, 0), (1, 'RAB', false, 0.25, 500000, @d2, 0, 0), (1, 'HTV', true, 0.25, 500000, @d2, 0, 140000)",
                new { estado, enPesos, nro, d1 = enPesos ? 0 : 1000, d2 = enPesos ? 0 : 500 });
        }

        /// <summary>
        /// Builds a sheet named Gastos with an IdPersona/Importe header and one row per tuple.
        /// </summary>
        private static byte[] Excel(params (string, long)[] filas)
        {
            using var p = new ExcelPackage();
            var h = p.Workbook.Worksheets.Add("Gastos");
            h.Cells[1, 1].Value = "IdPersona";
            h.Cells[1, 2].Value = "Importe";
            for (int i = 0; i < filas.Length; i++)
            {
                h.Cells[i + 2, 1].Value = filas[i].Item1;
                h.Cells[i + 2, 2].Value = filas[i].Item2;
            }
            return p.GetAsByteArray();
        }

        /// <summary>
        /// Posts any content and returns the raw body, for answers that are HTML rather than JSON.
        /// </summary>
        private static string Enviar(HttpClient c, string url, HttpContent contenido)
        {
            return c.PostAsync(url, contenido).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uploads the workbook as the "file" field to the travel-expense validator and parses the
        /// JSON answer.
        /// </summary>
        private static JObject SubirExcel(HttpClient c, byte[] archivo)
        {
            return JObject.Parse(Enviar(c, "/RRHH/ValidarDatosExcelGastosViajes", new MultipartFormDataContent { { new ByteArrayContent(archivo), "file", "gastos.xlsx" } }));
        }

        /// <summary>
        /// State 4: the ALTA table offers only current partners, an upload missing RAB is refused,
        /// a matching upload is echoed and can fill the table, and saving moves the iteration to 6.
        /// Then, in state 14 with a GASTOS note, an EDICION save for RAB moves it to 8.
        /// </summary>
        [Fact]
        public void CargaYEdicionDeGastosDeViajes()
        {
            Sembrar(4);
            var rrhh = app.Cliente("RRH");
            Assert.Contains("Modo=ALTA", rrhh.Get("/RRHH/CargaDeGastosViajes"));
            var tabla = rrhh.Get("/RRHH/CargarTablaGastosViajes?Modo=ALTA");
            Assert.Contains("Socios[1].Importe", tabla);
            // HTV is seeded with socio_egreso true and gets no row.
            Assert.DoesNotContain("HTV", tabla);

            Assert.False((bool)SubirExcel(rrhh, Excel(("MLS", 7000)))["result"]);
            Assert.Contains("no coinciden", rrhh.Alertas());
            // The answer lists the uploaded rows under socios; element 1 is RAB's.
            var j = SubirExcel(rrhh, Excel(("MLS", 7000), ("RAB", 9000)));
            Assert.True((bool)j["success"]);
            // EXCEL mode renders the table from the posted lista rows, here RAB's 9000.
            var excel = Enviar(rrhh, "/RRHH/CargarTablaGastosViajes", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Modo"] = "EXCEL", ["lista[0].IdPersona"] = (string)j["socios"][1]["idPersona"], ["lista[0].Importe"] = (string)j["socios"][1]["importe"]
            }));
            Assert.Contains("value=\"9000\"", excel);

            Assert.True((bool)rrhh.Post("/RRHH/GuardarGastosViajes", ("Modo", "ALTA"), ("Socios[0].IdPersona", "MLS"), ("Socios[0].Importe", "7000"),
                ("Socios[1].IdPersona", "RAB"), ("Socios[1].Importe", "9000"))["success"]);
            Assert.Equal(6, app.Valor<int>("select id_estado_iteracion from iteracion"));
            // 7000 + 9000 + 0: the saved amounts replace MLS's seeded 30000, and HTV keeps 0.
            Assert.Equal(16000, app.Valor<long>("select sum(gastos_viajes_pesos) from iteracion_socio"));

            // The rejection state and note are set directly, so the page shows the note and loads
            // the stored values.
            app.Sql("update iteracion set id_estado_iteracion = 14; insert into nota_revision (id_proceso, id_iteracion, etapa, nota) values (1, 1, 'GASTOS', 'Revisar RAB')");
            Assert.Contains("Revisar RAB", rrhh.Get("/RRHH/CargaDeGastosViajes"));
            Assert.Contains("value=\"9000\"", rrhh.Get("/RRHH/CargarTablaGastosViajes?Modo=EDICION"));
            // Only RAB is posted in EDICION, and the iteration goes to 8 rather than 6.
            Assert.True((bool)rrhh.Post("/RRHH/GuardarGastosViajes", ("Modo", "EDICION"), ("Socios[0].IdPersona", "RAB"), ("Socios[0].Importe", "8000"))["success"]);
            Assert.Equal(8, app.Valor<int>("select id_estado_iteracion from iteracion"));
            Assert.Equal(8000, app.Valor<long>("select gastos_viajes_pesos from iteracion_socio where id_persona = 'RAB'"));
        }

        [Fact]
        public void CargaDeRetencionesEnPesosYEdicion()
        {
            Sembrar(6);
            var rrhh = app.Cliente("RRH");
            var vista = rrhh.Get("/RRHH/CargaDeRetenciones");
            Assert.Contains("value=\"140000\"", vista); // (500.000 - 100.000) x 0,35
            Assert.DoesNotContain("MLS", vista);
            // Only the seeded amount changes, yet the next page load proposes a different
            // withholding, so the proposal is computed on each request.
            app.Sql("update iteracion_socio set importe_pesos = 80000 where id_persona = 'HTV'");
            Assert.Contains("name=\"ExSocios[0].Retenciones\" value=\"0\"", rrhh.Get("/RRHH/CargaDeRetenciones")); // bajo el mínimo no imponible
            // The stored value is the posted 150000, not the proposed 140000.
            Assert.True((bool)rrhh.Post("/RRHH/GuardarRetenciones", ("Modo", "ALTA"), ("ExSocios[0].PersonaId", "HTV"), ("ExSocios[0].Importe", "500000"),
                ("ExSocios[0].Retenciones", "150000"))["success"]);
            Assert.Equal(10, app.Valor<int>("select id_estado_iteracion from iteracion"));
            Assert.Equal(150000, app.Valor<long>("select retenciones_pesos from iteracion_socio where id_persona = 'HTV'"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "afz@estudio.example"));

            app.Sql("update iteracion set id_estado_iteracion = 14; insert into nota_revision (id_proceso, id_iteracion, etapa, nota) values (1, 1, 'RETENCIONES', 'Mal HTV')");
            vista = rrhh.Get("/RRHH/CargaDeRetenciones");
            Assert.Contains("Mal HTV", vista);
            Assert.Contains("value=\"150000\"", vista);
            Assert.True((bool)rrhh.Post("/RRHH/GuardarRetenciones", ("Modo", "EDICION"), ("ExSocios[0].PersonaId", "HTV"), ("ExSocios[0].Retenciones", "140000"))["success"]);
            Assert.Equal(12, app.Valor<int>("select id_estado_iteracion from iteracion"));
        }

        /// <summary>
        /// A second iteration (nro 2) in dollars: the posted 175 goes to retenciones_dolares, and
        /// the peso column keeps its seeded 140000.
        /// </summary>
        [Fact]
        public void RetencionesEnDolaresSeGuardanEnDolares()
        {
            Sembrar(5, false, 2);
            var rrhh = app.Cliente("RRH");
            Assert.Contains("value=\"175\"", rrhh.Get("/RRHH/CargaDeRetenciones")); // US$ 500 x 0,35, sin mínimo después de la primera
            Assert.True((bool)rrhh.Post("/RRHH/GuardarRetenciones", ("Modo", "ALTA"), ("ExSocios[0].PersonaId", "HTV"), ("ExSocios[0].Retenciones", "175"))["success"]);
            Assert.Equal(175, app.Valor<long>("select retenciones_dolares from iteracion_socio where id_persona = 'HTV'"));
            Assert.Equal(140000, app.Valor<long>("select retenciones_pesos from iteracion_socio where id_persona = 'HTV'"));
        }

        /// <summary>
        /// State 10: finance reads the distribution, posts back the list the page carries and
        /// approves. The iteration goes to 15, HTV's final amount is set, and RRHH and accounting
        /// are mailed.
        /// </summary>
        [Fact]
        public void AprobacionDeLaDistribucion()
        {
            Sembrar(10);
            var fin = app.Cliente("AFZ");
            var vista = fin.Get("/Finanzas/ValidacionDistribucion");
            Assert.Contains("1,830,000", vista); // 2.000.000 - 30.000 - 140.000
            // The list is JSON in the data-params attribute, HTML-encoded, so it is decoded before
            // parsing.
            var lista = (JArray)JObject.Parse(WebUtility.HtmlDecode(Regex.Match(vista, "data-params=\"([^\"]*)\"").Groups[1].Value))["lista"];
            // Flattens each list item into lista[i].Property fields, the shape the binder reads.
            var campos = lista.SelectMany((f, i) => ((JObject)f).Properties().Select(p => ("lista[" + i + "]." + p.Name, (string)p.Value))).ToArray();
            Assert.True((bool)fin.Post("/Finanzas/AprobarDistribucion", campos)["hasError"]);
            Assert.Equal(15, app.Valor<int>("select id_estado_iteracion from iteracion"));
            // 360000 is HTV's 500000 less the 140000 withholding.
            Assert.Equal(360000, app.Valor<long>("select importe_final from iteracion_socio where id_persona = 'HTV'"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "rrh@estudio.example"));
            // The accounting mail is found by its subject and lists MLS's 30000 of travel
            // expenses.
            var contaduria = app.Smtp.ReceivedEmail.Single(m => m.Subject == "Gastos de Viajes");
            Assert.Equal("contaduria@estudio.example", contaduria.ToAddresses[0].Address); // EMAIL_CONTADURIA descifrado
            Assert.Contains("MLS - $ 30,000", contaduria.MessageParts[0].BodyData);
        }

        /// <summary>
        /// With nothing marked, the rejection is refused and the state stays 10. Otherwise the
        /// state depends on what is marked (travel only 9, withholdings only 13, both 14), and one
        /// note is stored for each marked part.
        /// </summary>
        [Fact]
        public void RechazoSegunLoMarcado()
        {
            Sembrar(10);
            var fin = app.Cliente("AFZ");
            Assert.Contains("rechazoRetenciones", fin.Get("/Finanzas/ModalRechazarDistribucion"));
            Assert.False((bool)fin.Post("/Finanzas/RechazarDistribucion", ("NotaRevision", "x"), ("rechazoGastos", "false"), ("rechazoRetenciones", "false"))["hasError"]);
            Assert.Equal(10, app.Valor<int>("select id_estado_iteracion from iteracion"));
            foreach (var (gastos, retenciones, estado) in new[] { ("true", "false", 9), ("false", "true", 13), ("true", "true", 14) })
            {
                app.Sql("update iteracion set id_estado_iteracion = 10");
                // Each flag is sent twice, first the chosen value and then "false", the pair a
                // checkbox and its hidden field post; the binder uses the first value.
                Assert.True((bool)fin.Post("/Finanzas/RechazarDistribucion", ("NotaRevision", "Nota " + estado),
                    ("rechazoGastos", gastos), ("rechazoGastos", "false"), ("rechazoRetenciones", retenciones), ("rechazoRetenciones", "false"))["hasError"]);
                Assert.Equal(estado, app.Valor<int>("select id_estado_iteracion from iteracion"));
            }
            // Notes in insertion order: GASTOS for state 9, RETENCIONES for 13, and both for 14,
            // each with the posted text.
            Assert.Equal("GASTOS Nota 9,RETENCIONES Nota 13,GASTOS Nota 14,RETENCIONES Nota 14",
                app.Valor<string>("select string_agg(etapa || ' ' || nota, ',' order by id_nota_revision) from nota_revision"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "rrh@estudio.example"));
        }
    }
}
