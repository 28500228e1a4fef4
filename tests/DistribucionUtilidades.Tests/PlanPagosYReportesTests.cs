/*
 * Covers the tax payment plan and two reports. The plan is uploaded as a spreadsheet, rendered as
 * an editable table and saved by a user with role 3. A user with role 2 gets the same table
 * read-only. The distribution report is scraped from HTML, posted back as JSON and rebuilt as
 * Excel. The accounting report shows per-partner gross, expenses, retentions and net, with
 * subtotals and a grand total, both as HTML and as an Excel download. Each test seeds its own data
 * after the constructor's reset.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    [Collection("App")]
    public class PlanPagosYReportesTests
    {
        private readonly AppFixture app;

        public PlanPagosYReportesTests(AppFixture app)
        {
            this.app = app;
            // No seeding happens here. Each test calls Sembrar itself after the reset.
            app.Reiniciar();
        }

        // Proceso 1 en impuestos estimados: socios MLS y RAB, ex socio HTV; iteración 1 (marzo, pesos) e iteración 2 (junio, dólares).
        private void Sembrar()
        {
            app.Sql(@"insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3);
                insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (1, 2024, 11);
                insert into socio_proceso (id_proceso, id_persona, socio_egreso) values (1, 'MLS', false), (1, 'RAB', false), (1, 'HTV', true);
                insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto, tipo_de_cambio, es_distribucion_en_pesos)
                    values (1, 1, 3, 2025, 20, 1200000, null, true), (1, 2, 6, 2025, 4, 600000, 1000, false);
                insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, importe_pesos, importe_dolares, gastos_viajes_pesos, retenciones_pesos, retenciones_dolares, importe_final)
                    values (1, 'MLS', false, 600000, 0, 10000, 0, 0, 590000), (1, 'RAB', false, 400000, 0, 5000, 0, 0, null), (1, 'HTV', true, 200000, 0, 0, 20000, 0, null),
                           (2, 'MLS', false, 300000, 300, 0, 0, 0, null), (2, 'RAB', false, 200000, 200, 0, 0, 0, null), (2, 'HTV', true, 100000, 100, 0, 10000, 10, null);");
        }

        /// <summary>
        /// Builds an in-memory workbook with one sheet, writing each array as a row starting at
        /// cell A1 (EPPlus cells are 1-based). The first array is the header row.
        /// </summary>
        private static byte[] Excel(params object[][] filas)
        {
            using var p = new ExcelPackage();
            var ws = p.Workbook.Worksheets.Add("Plan");
            for (int f = 0; f < filas.Length; f++)
                for (int c = 0; c < filas[f].Length; c++)
                    ws.Cells[f + 1, c + 1].Value = filas[f][c];
            return p.GetAsByteArray();
        }

        /// <summary>
        /// Blocks on the async calls and returns the response body bytes whatever the status code.
        /// </summary>
        private static byte[] Enviar(HttpClient c, string url, HttpContent contenido) => c.PostAsync(url, contenido).GetAwaiter().GetResult().Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

        private static byte[] Descargar(HttpClient c, string url) => c.GetByteArrayAsync(url).GetAwaiter().GetResult();

        private static JObject Subir(HttpClient c, byte[] archivo)
        {
            // The upload is sent under the multipart field name "file".
            var form = new MultipartFormDataContent { { new ByteArrayContent(archivo), "file", "plan.xlsx" } };
            return JObject.Parse(Encoding.UTF8.GetString(Enviar(c, "/Independiente/ValidarDatosExcel", form)));
        }

        private static ExcelWorksheet Hoja(byte[] xlsx) => new ExcelPackage(new MemoryStream(xlsx)).Workbook.Worksheets[0];

        /// <summary>
        /// The header names match the property names that ValidarDatosExcel returns and that are
        /// resent as Lista[i].Name. There are eleven columns: the partner id plus five instalments
        /// each of two taxes.
        /// </summary>
        private static readonly object[] Encabezado = { "IdPersona", "Ganancias_C1", "Ganancias_C2", "Ganancias_C3", "Ganancias_C4", "Ganancias_C5", "Bienes_C1", "Bienes_C2", "Bienes_C3", "Bienes_C4", "Bienes_C5" };

        [Fact]
        public void PlanDePagosSeCargaDesdeExcelYSeGuarda()
        {
            Sembrar();
            var rrhh = app.Cliente("RRH");
            Assert.Contains("Guardar", rrhh.Get("/Independiente/PlanDePagosImpuestos"));
            // The same page shows the save button to RRH (role 3) and not to AFZ (role 2).
            Assert.DoesNotContain("Guardar", app.Cliente("AFZ").Get("/Independiente/PlanDePagosImpuestos"));

            // One row for each of the three socio_proceso rows of process 1. HTV's last column is
            // 51, so that a mis-mapped last column would show up.
            var j = Subir(rrhh, Excel(Encabezado,
                new object[] { "MLS", 1500, 1500, 1500, 1500, 1500, 700, 700, 700, 700, 700 },
                new object[] { "RAB", 1000, 1000, 1000, 1000, 1000, 0, 0, 0, 0, 0 },
                new object[] { "HTV", 200, 200, 200, 200, 200, 50, 50, 50, 50, 51 }));
            Assert.True((bool)j["result"]);
            // Turns each returned object into indexed form fields. For example, the first object's
            // IdPersona becomes ("Lista[0].IdPersona","MLS"). The keys carry the index, so
            // ToDictionary below sees no duplicates.
            var lista = ((JArray)j["data"]).SelectMany((s, i) => ((JObject)s).Properties().Select(p => ($"Lista[{i}].{p.Name}", p.Value.ToString()))).ToArray();
            var tabla = Encoding.UTF8.GetString(Enviar(rrhh, "/Independiente/PagosImpuestosTable", new FormUrlEncodedContent(lista.ToDictionary(x => x.Item1, x => x.Item2))));
            // Scrapes every Data[n].Field input together with its value, so that the save posts
            // exactly what the table rendered.
            var campos = Regex.Matches(tabla, "name=\"(Data\\[\\d+\\]\\.\\w+)\" value=\"([^\"]*)\"").Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToArray();
            // The table renders twelve inputs per partner for the three partners, one more than
            // the spreadsheet's eleven columns.
            Assert.Equal(3 * 12, campos.Length);
            Assert.True((bool)rrhh.Post("/Independiente/GuardarPlanPagoImpuestos", campos)["result"]);

            // HTV's Bienes_C5 is saved as 51, which confirms that the last column lands in
            // bienes_c5.
            Assert.Equal(51L, app.Valor<long>("select bienes_c5 from socio_proceso where id_persona = 'HTV'"));
            var vista = WebUtility.HtmlDecode(app.Cliente("AFZ").Get("/Independiente/PagosImpuestosTable"));
            Assert.Contains("1,500", vista);
            // For AFZ the table shows formatted values with no inputs.
            Assert.DoesNotContain("<input", vista);
        }

        [Fact]
        public void PlanDePagosRechazaArchivoIncompletoYSocioAjeno()
        {
            Sembrar();
            var rrhh = app.Cliente("RRH");
            // A file that lists only MLS does not match the three partners of the process, so
            // validation fails.
            var j = Subir(rrhh, Excel(Encabezado, new object[] { "MLS", 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 }));
            Assert.False((bool)j["result"]);
            Assert.Contains("no coinciden con la base de datos", rrhh.Alertas());

            var r = rrhh.Post("/Independiente/GuardarPlanPagoImpuestos", ("Data[0].IdPersona", "MLS"), ("Data[0].Ganancias_C1", "9"), ("Data[1].IdPersona", "JPG"), ("Data[1].Ganancias_C1", "9"));
            Assert.False((bool)r["result"]);
            // MLS's valid row is not written either, so a save that includes an unknown partner
            // (JPG) is rejected as a whole.
            Assert.Equal(0L, app.Valor<long>("select ganancias_c1 from socio_proceso where id_persona = 'MLS'"));
        }

        [Fact]
        public void ReporteDeDistribucionesSeExportaAExcel()
        {
            Sembrar();
            var c = app.Cliente("AFZ");
            var html = WebUtility.HtmlDecode(c.Get("/Independiente/ReporteDistribuciones"));
            // Reads every row into its cell texts, taking both header and data cells, so datos[0]
            // is the header row.
            var datos = Regex.Matches(html, "<tr>(.*?)</tr>", RegexOptions.Singleline)
                .Select(tr => Regex.Matches(tr.Groups[1].Value, "<t[hd][^>]*>(.*?)</t[hd]>", RegexOptions.Singleline).Select(td => td.Groups[1].Value.Trim()).ToArray()).ToArray();
            // The seven rows are one header plus the six iteracion_socio rows.
            Assert.Equal(7, datos.Length);
            Assert.Contains(datos, f => f.SequenceEqual(new[] { "MLS", "María Laura Sosa", "Socio", "2", "junio", "Dólares", "300", "0", "0", "0" }));
            Assert.Contains(datos, f => f.SequenceEqual(new[] { "HTV", "Héctor Tomás Vidal", "Ex socio", "1", "marzo", "Pesos", "200,000", "0", "20,000", "0" }));

            // Posts the scraped rows, header included, back as JSON, and the server returns a
            // workbook built from them.
            var hoja = Hoja(Enviar(c, "/Independiente/GenerarExcelTablaReporteParaDistribucion", new StringContent(JsonConvert.SerializeObject(datos), Encoding.UTF8, "application/json")));
            Assert.Equal("Importe neto", hoja.Cells[1, 10].Text);
            Assert.Equal(7, hoja.Dimension.End.Row);
            // Finds MLS's iteration-1 row by name and by column 4, then moves 8 columns from the
            // name in column 2 to column 10, "Importe neto". 600,000 minus 10,000 in expenses is
            // 590,000.
            Assert.Equal("590,000", hoja.Cells.First(x => x.Text == "María Laura Sosa" && hoja.Cells[x.Start.Row, 4].Text == "1").Offset(0, 8).Text);
        }

        [Fact]
        public void ReporteParaInformacionContableConTotales()
        {
            Sembrar();
            var c = app.Cliente("AFZ");
            // The container loads the combo separately through its data-partial URL.
            Assert.Contains("data-partial=\"/Independiente/CargarComboReporteParaInformacionContable?identif=idIteracion\"", c.Get("/Independiente/ReporteParaInformacionContableContainer"));
            var combo = WebUtility.HtmlDecode(c.Get("/Independiente/CargarComboReporteParaInformacionContable?identif=idIteracion"));
            Assert.Contains("<option value=\"1\">Marzo 2025 - iteración 1</option>", combo);
            Assert.Contains("<option value=\"2\">Junio 2025 - iteración 2</option>", combo);
            // también con la distribución terminada (proceso en ajustes)
            app.Sql("update proceso set id_estado_proceso = 12");
            Assert.Contains("iteración 2</option>", WebUtility.HtmlDecode(app.Cliente("AFZ").Get("/Independiente/CargarComboReporteParaInformacionContable?identif=idIteracion")));
            // Collapses whitespace so the asserted HTML snippets do not depend on the template's
            // layout.
            var tabla = Regex.Replace(WebUtility.HtmlDecode(c.Get("/Independiente/TablaReporteParaInformacionContable?idIteracion=1")), "\\s+", " ");
            // RAB's net is derived from the columns even though importe_final is null: 400,000 −
            // 5,000 − 0 = 395,000.
            Assert.Contains("Ricardo Alberto Benítez</td> <td>Auditoría</td> <td class=\"num\">$ 400,000</td> <td class=\"num\">$ 5,000</td> <td class=\"num\">$ 0</td> <td class=\"num\">$ 395,000", tabla);
            // Gross is 600k + 400k + 200k = 1,200,000. Expenses are 10k + 5k = 15,000, retentions
            // are HTV's 20,000, and net is 1,200,000 − 15,000 − 20,000 = 1,165,000.
            Assert.Contains("Total</th> <th class=\"num\">$ 1,200,000</th> <th class=\"num\">$ 15,000</th> <th class=\"num\">$ 20,000</th> <th class=\"num\">$ 1,165,000", tabla);

            var hoja = Hoja(Descargar(c, "/Independiente/GenerarExcelTablaReporteParaInformacionContable?idIteracion=1"));
            // Reads rows 2 to the last row, taking columns 1, 3 and 6 (name, gross and net).
            var filas = Enumerable.Range(2, hoja.Dimension.End.Row - 1).Select(f => hoja.Cells[f, 1].Text + "|" + hoja.Cells[f, 3].Text + "|" + hoja.Cells[f, 6].Text).ToArray();
            // Partners are subtotalled before the ex-partners: 590k + 395k = 985k for partners,
            // and HTV's 200k − 20k = 180k for ex-partners.
            Assert.Equal(new[] { "María Laura Sosa|$ 600,000|$ 590,000", "Ricardo Alberto Benítez|$ 400,000|$ 395,000", "Total Socios|$ 1,000,000|$ 985,000",
                "Héctor Tomás Vidal|$ 200,000|$ 180,000", "Total ExSocios|$ 200,000|$ 180,000", "Total|$ 1,200,000|$ 1,165,000" }, filas);

            // iteración en dólares (como la guarda Finanzas): todo en pesos al tipo de cambio de la iteración
            app.Sql("update iteracion_socio set retenciones_pesos = 0, importe_final = importe_dolares - retenciones_dolares where id_iteracion = 2");
            tabla = Regex.Replace(WebUtility.HtmlDecode(c.Get("/Independiente/TablaReporteParaInformacionContable?idIteracion=2")), "\\s+", " ");
            // With retenciones_pesos set to 0, HTV's 10,000 retention comes from 10 dollars × the
            // exchange rate of 1000. The net is 90 × 1000 = 90,000.
            Assert.Contains("Héctor Tomás Vidal</td> <td>Auditoría</td> <td class=\"num\">$ 100,000</td> <td class=\"num\">$ 0</td> <td class=\"num\">$ 10,000</td> <td class=\"num\">$ 90,000", tabla);
            // Net is (300 + 200 + 90) × 1000 = 590,000, and gross is the sum of the pesos amounts,
            // 600,000.
            Assert.Contains("Total</th> <th class=\"num\">$ 600,000</th> <th class=\"num\">$ 0</th> <th class=\"num\">$ 10,000</th> <th class=\"num\">$ 590,000", tabla);
            hoja = Hoja(Descargar(c, "/Independiente/GenerarExcelTablaReporteParaInformacionContable?idIteracion=2"));
            Assert.Equal("María Laura Sosa|$ 300,000|$ 300,000", hoja.Cells[2, 1].Text + "|" + hoja.Cells[2, 3].Text + "|" + hoja.Cells[2, 6].Text);
        }
    }
}
