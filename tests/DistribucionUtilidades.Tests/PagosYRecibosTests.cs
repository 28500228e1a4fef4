/*
 * Runs the payment and receipt screens end to end against one seeded dataset. Every test starts
 * from a reset database plus the same four iterations. They then drive the app through an HTTP
 * client logged in as a given user and check the rendered HTML, the JSON flags and the rows left
 * in the database. Payment ids are read back from `iteracion_socio` and sent as indexed form
 * fields. The tests cover the pending-payment lists, the bank text file, registering payments, the
 * per-year payment query, receipt PDFs and zips, and receipt signing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    /// <summary>
    /// Tests in the "App" collection share one AppFixture and xUnit runs them one after another, so
    /// resetting in the constructor keeps data from leaking between tests.
    /// </summary>
    [Collection("App")]
    public class PagosYRecibosTests
    {
        private readonly AppFixture app;

        public PagosYRecibosTests(AppFixture app)
        {
            this.app = app;
            // The reset must come before seeding, because the inserts rely on the process getting
            // id 1 and the iterations getting ids 1 to 4.
            app.Reiniciar();
            Sembrar();
        }

        // Iteraciones: 1 pesos pagada (MLS cobró), 2 dólares pagada (MLS y HTV cobraron), 3 pesos pagada sin cobros, 4 pesos sin terminar.
        private void Sembrar()
        {
            app.Sql(@"insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2);
                insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (1, 2024, 11);
                insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto, tipo_de_cambio, es_distribucion_en_pesos, fecha_pago) values
                    (1, 1, 3, 2025, 21, 3000000, null, true, '2025-03-10'), (1, 2, 5, 2025, 20, 2000000, 1000, false, '2025-05-12'),
                    (1, 3, 7, 2025, 20, 1000000, null, true, null), (1, 4, 9, 2025, 15, 1000000, null, true, null);
                insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, importe_pesos, importe_dolares, gastos_viajes_pesos, retenciones_dolares, importe_final, pagado, fecha_pago) values
                    (1, 'MLS', false, 1200000, 0, 50000, 0, 1150000, true, '2025-03-10'),
                    (2, 'MLS', false, 800000, 800, 0, 0, 800, true, '2025-05-12'), (2, 'HTV', true, 500000, 500, 0, 50, 450, true, '2025-05-12'),
                    (2, 'RAB', false, 700000, 700, 0, 0, 700, false, null), (4, 'MLS', false, 1000000, 0, 0, 0, 1000000, false, null);
                insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, importe_final) values
                    (1, 'RAB', false, 100000), (1, 'CDF', false, 110000), (1, 'JPG', false, 120000), (1, 'HTV', true, 130000), (1, 'EMR', true, 140000),
                    (3, 'MLS', false, 200000), (3, 'RAB', false, 210000), (3, 'CDF', false, 220000);
                insert into info_cuenta_socio (id_usuario, cuil, id_tipo_cuenta, id_banco, cbu)
                    select iniciales, cuil, 1, 1, '12345678' from personal where iniciales in ('MLS', 'RAB', 'CDF', 'JPG', 'HTV');
                insert into info_cuenta_tordevik (nro_convenio, cuit, tipo_cuenta, nro_cuenta, codigo_concepto) values (1234, 30712345678, 2, 555666777, 7);");
        }

        /// <summary>
        /// Splits the ids on commas and indexes them in order. For example, "5,7" becomes
        /// ("Socios[0].IdImportePagoSocios","5") and ("Socios[1].IdImportePagoSocios","7").
        /// </summary>
        private static (string, string)[] Socios(string ids) =>
            ids.Split(',').Select((id, i) => ($"Socios[{i}].IdImportePagoSocios", id)).ToArray();

        /// <summary>
        /// Orders the ids so that the indexes Socios assigns are stable. A filter that matches no
        /// row makes string_agg return null, so every caller's filter must match at least one row.
        /// </summary>
        private string Ids(string where) => app.Valor<string>("select string_agg(id_importe_pago_socios::text, ',' order by id_importe_pago_socios) from iteracion_socio where " + where);

        [Fact]
        public async Task PagosAdeudadosTxtYRegistro()
        {
            var c = app.Cliente("AFZ");
            Assert.Contains("/Independiente/DistribucionPesos", c.Get("/Independiente/CargarPagosAdeudados"));
            var pesos = WebUtility.HtmlDecode(c.Get("/Independiente/DistribucionPesos"));
            // Counts rows by occurrences of the row marker. There are 8 unpaid rows across the
            // pesos iterations 1 and 3: five in iteration 1 and three in iteration 3. Iteration
            // 4's MLS row is left out.
            Assert.Equal(8, pesos.Split("<tr data-item").Length - 1);
            // 210,000 is RAB's importe_final in iteration 3.
            Assert.Contains("$ 210,000", pesos);
            var dolares = WebUtility.HtmlDecode(c.Get("/Independiente/DistribucionDolares"));
            Assert.Contains("RAB - Ricardo Alberto Benítez", dolares);
            // In the dollar iteration 2 only RAB is unpaid, so one row appears.
            Assert.Equal(1, dolares.Split("<tr data-item").Length - 1);

            // Tomorrow's date passes the rule that the payment date must not be before today.
            string manana = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            string todos = Ids("not pagado and id_iteracion in (1, 3)");
            // EMR has no info_cuenta_socio row, so leaving EMR out gives the seven ids that have
            // bank data.
            string conCuenta = Ids("not pagado and id_iteracion in (1, 3) and id_persona <> 'EMR'");
            Assert.False((bool)c.Post("/Independiente/GenerarTxtPagosAdeudados", Socios(todos).Append(("TipoBanco", "1")).Append(("FechaPago", manana)).ToArray())["result"]);
            Assert.Contains("Falta información de cuenta/s", c.Alertas());
            Assert.False((bool)c.Post("/Independiente/GenerarTxtPagosAdeudados", Socios(conCuenta).Append(("TipoBanco", "1")).Append(("FechaPago", "2020-01-01")).ToArray())["result"]);
            Assert.Contains("La fecha ingresada debe ser mayor o igual al día de hoy.", c.Alertas());

            var r = c.Post("/Independiente/GenerarTxtPagosAdeudados", Socios(conCuenta).Append(("TipoBanco", "1")).Append(("FechaPago", manana)).ToArray());
            Assert.True((bool)r["result"]);
            string txt = Encoding.UTF8.GetString(await c.GetByteArrayAsync("/Independiente/ExportarFileCompleto?token=" + r["value"]));
            var filas = txt.Split("\r\n");
            // Splitting on CRLF gives nine lines: the first and last are checked below, and the
            // seven between them match the count of ids sent.
            Assert.Equal(9, filas.Length);
            Assert.StartsWith("*H2001234307123456", filas[0]);
            Assert.Equal("*F0012340000007", filas[8].TrimEnd());
            Assert.DoesNotContain('\0', txt);
            // Generating the file stamps the chosen date on the seven rows but does not mark them
            // paid. That is why eight rows minus the two registered below leaves six.
            Assert.Equal(7, app.Valor<int>("select count(*) from iteracion_socio where fecha_pago = current_date + 1"));

            string dos = Ids("id_iteracion = 3 and id_persona in ('MLS', 'RAB')");
            Assert.True((bool)c.Post("/Independiente/RegistrarPagosAdeudados", Socios(dos).Append(("PagoEnPesos", "true")).ToArray())["result"]);
            Assert.Equal(2, app.Valor<int>("select count(*) from iteracion_socio where id_iteracion = 3 and pagado"));
            Assert.Equal(6, c.Get("/Independiente/DistribucionPesos").Split("<tr data-item").Length - 1);
            // The unpaid ids of dollar iteration 2, sent with PagoEnPesos=true, are rejected.
            Assert.False((bool)c.Post("/Independiente/RegistrarPagosAdeudados", Socios(Ids("id_iteracion = 2 and not pagado")).Append(("PagoEnPesos", "true")).ToArray())["result"]);
        }

        [Fact]
        public void ConsultaDePagosPorEjercicio()
        {
            var c = app.Cliente("AFZ");
            Assert.Contains("LlenarComboEjercicio", c.Get("/Independiente/ConsultaDePagos"));
            // Process 1 is seeded with tipo_proceso 1 and ejercicio_desde 2024, which the combo
            // renders with the "(Real)" label.
            Assert.Contains("<option value=\"1\">2024 - 2025 (Real)</option>", c.Get("/Independiente/LlenarComboEjercicio?identif=idProceso"));
            var detalle = WebUtility.HtmlDecode(c.Get("/Independiente/ConsultaDePagosDetalle?idProcesoParam=1"));
            // Only iterations 1 and 2 have a fecha_pago on the iteration. Iteration 3 has none, so
            // it gets no entry and no zip link.
            Assert.Contains("Marzo 10/03/2025 - $", detalle);
            Assert.Contains("Mayo 12/05/2025 - USD", detalle);
            Assert.Contains("GenerarZipDeRecibos?idIteracion=2", detalle);
            Assert.DoesNotContain("GenerarZipDeRecibos?idIteracion=3", detalle);
            Assert.Equal(2, detalle.Split("<td>").Length - 1);
            // HTV's importe_final in iteration 2 is 450, which is 500 minus the 50 dollar
            // retention.
            Assert.Contains("U$D 450", detalle);
        }

        [Fact]
        public async Task RecibosPdfZipYFirma()
        {
            var c = app.Cliente("MLS");
            int id = app.Valor<int>("select id_importe_pago_socios from iteracion_socio where id_iteracion = 1 and id_persona = 'MLS'");
            var lista = c.Get("/Independiente/CargaDescargaRecibos");
            // The list is seen from MLS's session. Iteration 4, where MLS's row is unpaid, has no
            // receipt link.
            Assert.Contains("GenerarRecibo?id=MLS&iteracion=1&modo=True", lista);
            Assert.Contains("ModalFirmarRecibo?idImportePagoSocios=" + id, lista);
            Assert.DoesNotContain("iteracion=4", lista);

            var pdf = await c.GetByteArrayAsync("/Independiente/GenerarRecibo?id=MLS&iteracion=1&modo=True");
            // Checks only the PDF signature bytes, not the content.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            // Asking from MLS's session for HTV's receipt with modo=False returns an empty body.
            Assert.Empty(await c.GetByteArrayAsync("/Independiente/GenerarRecibo?id=HTV&iteracion=2&modo=False"));

            var zip = await c.GetByteArrayAsync("/Independiente/GenerarZipDeRecibos?idIteracion=2");
            using (var archivo = new ZipArchive(new MemoryStream(zip)))
            {
                // Only MLS and HTV are marked paid in iteration 2, so RAB gets no receipt. Names
                // are sorted because the entry order of the zip is not asserted.
                Assert.Equal(new[] { "Recibo_HTV.pdf", "Recibo_MLS.pdf" }, archivo.Entries.Select(x => x.Name).OrderBy(x => x));
            }

            Assert.Contains("LogInDTO.Password", c.Get("/Independiente/ModalFirmarRecibo?idImportePagoSocios=" + id));
            var r = c.Post("/Independiente/FirmarRecibo", ("LogInDTO.IdImportePagoSocios", id.ToString()), ("LogInDTO.Password", "x"));
            Assert.True((bool)r["value"]);
            // The query parameter @id is bound from the anonymous object.
            Assert.True(app.Valor<bool>("select firmado and fecha_firma is not null from iteracion_socio where id_importe_pago_socios = @id", new { id }));
            Assert.Contains("Firmado", c.Get("/Independiente/CargaDescargaRecibos"));

            // el recibo de otro socio no se firma
            string ajeno = Ids("id_iteracion = 2 and id_persona = 'HTV'");
            // Uses a raw PostAsync because the response body is empty rather than JSON.
            var resp = await c.PostAsync("/Independiente/FirmarRecibo", new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("LogInDTO.IdImportePagoSocios", ajeno) }));
            Assert.Equal("", await resp.Content.ReadAsStringAsync());
            // The count stays at 1, which shows that only MLS's own receipt was signed.
            Assert.Equal(1, app.Valor<int>("select count(*) from iteracion_socio where firmado"));
        }
    }
}
