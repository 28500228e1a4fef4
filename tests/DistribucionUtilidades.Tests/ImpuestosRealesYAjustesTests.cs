/*
 * Exercises the actual-tax and year-end adjustment workflow over HTTP. RRH uploads and saves
 * monthly taxes and closes their load. Finance reviews the balance left per person and either
 * posts adjustments or sends the taxes back. The administrator approves or rejects the
 * adjustments, which decides whether a new process may be created. Proceso seeds a fixed process
 * in a chosen state and Impuestos adds tax rows, so every balance asserted in the views follows
 * from those two seeds.
 */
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
    public class ImpuestosRealesYAjustesTests
    {
        private readonly AppFixture app;

        public ImpuestosRealesYAjustesTests(AppFixture app)
        {
            this.app = app;
            app.Reiniciar();
        }

        // Proceso 1 en el estado dado: socios MLS y RAB, ex socio HTV, dos iteraciones pagadas (HTV sólo en la primera).
        private void Proceso(int estado, bool cierre = false)
        {
            // Distributed pesos add up to 300000 for MLS (200000 + 100000), 250000 for RAB and
            // 50000 for HTV. The cierre flag lets a test start before or after the tax close.
            app.Sql(@"insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3);
                insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso, cierre_impuestos_reales) values (1, 2024, @estado, @cierre);
                insert into socio_proceso (id_proceso, id_persona, socio_egreso, saldo_inicial) values (1, 'MLS', false, 1000000), (1, 'RAB', false, 800000), (1, 'HTV', true, 300000);
                insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto) values (1, 1, 1, 2025, 21, 400000), (1, 2, 2, 2025, 21, 200000);
                insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, importe_pesos) values
                    (1, 'MLS', false, 200000), (1, 'RAB', false, 150000), (1, 'HTV', true, 50000), (2, 'MLS', false, 100000), (2, 'RAB', false, 100000)",
                new { estado, cierre });
        }

        private void Impuestos()
        {
            // The March row for MLS sums to 10000 + 1000 + 2000 + 500 + 300 + 200 = 14000, and
            // April adds 5000; RAB has 20000 and HTV 7000, both in March.
            app.Sql(@"insert into impuesto_real (id_proceso, mes, id_persona, ganancias, saldo_ddjj_ganancias, bienes_personales, saldo_ddjj_bienes, impuesto_cedular, saldo_impuesto_cedular) values
                (1, 3, 'MLS', 10000, 1000, 2000, 500, 300, 200), (1, 3, 'RAB', 20000, 0, 0, 0, 0, 0), (1, 3, 'HTV', 7000, 0, 0, 0, 0, 0), (1, 4, 'MLS', 5000, 0, 0, 0, 0, 0)");
        }

        private static JObject Subir(HttpClient c, string mes, params object[][] filas)
        {
            using var paquete = new ExcelPackage();
            // The month travels twice, once per row in the sheet and once as the Mes form field,
            // so the server can compare them.
            paquete.Workbook.Worksheets.Add("Hoja1").Cells[1, 1].LoadFromArrays(new[] { new object[] { "IdPersona", "Mes", "Ganancias", "SaldoImpuestoCedular" } }.Concat(filas));
            var contenido = new MultipartFormDataContent { { new ByteArrayContent(paquete.GetAsByteArray()), "file", "impuestos.xlsx" }, { new StringContent(mes), "Mes" } };
            var r = c.PostAsync("/Independiente/ValidarDatosExcelImpuestosReales", contenido).GetAwaiter().GetResult();
            return JObject.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        [Fact]
        public void CargaYCierreDeImpuestosReales()
        {
            Proceso(12);
            var c = app.Cliente("RRH");
            Assert.Contains("LlenarComboMesImpuestosRealesCarga", c.Get("/Independiente/CargaDeImpuestosReales"));
            Assert.Contains("<option value=\"12\">Diciembre<", c.Get("/Independiente/LlenarComboMesImpuestosRealesCarga?identif=Mes"));

            // A row for April under the March selection is refused.
            Assert.False((bool)Subir(c, "3", new object[] { "MLS", 4, 100, 0 })["result"]);
            Assert.Contains("El mes seleccionado del combo debe ser el mismo", c.Alertas());
            // Leaving out HTV fails because the sheet must match the people in the process.
            Assert.False((bool)Subir(c, "3", new object[] { "MLS", 3, 100, 0 }, new object[] { "RAB", 3, 200, 0 })["result"]);
            Assert.Contains("no coinciden con la base de datos", c.Alertas());
            var ok = Subir(c, "3", new object[] { "MLS", 3, 100, 10 }, new object[] { "RAB", 3, 200, 0 }, new object[] { "HTV", 3, 50, 5 });
            Assert.True((bool)ok["result"]);
            // totalITSocio is 110 + 200 = 310 for MLS and RAB, and totalIT adds HTV's 55 to reach
            // 365, so the ex-partner counts only in the second total.
            Assert.Equal(310, (long)ok["totalITSocio"]);
            Assert.Equal(365, (long)ok["totalIT"]);

            // Saving March twice, with 100 and then 200 for MLS, checks that a repeat save
            // replaces the month: three rows remain and MLS ends at 200 + 10 = 210.
            for (int vez = 1; vez <= 2; vez++)
            {
                Assert.True((bool)c.Post("/Independiente/GuardarImpuestosReales", ("Mes", "3"),
                    ("Socios[0].IdPersona", "MLS"), ("Socios[0].Ganancias", (100 * vez).ToString()), ("Socios[0].SaldoImpuestoCedular", "10"),
                    ("Socios[1].IdPersona", "RAB"), ("Socios[1].Ganancias", "200"), ("Socios[2].IdPersona", "HTV"), ("Socios[2].Ganancias", "50"))["result"]);
                Assert.Contains("Los datos fueron guardados correctamente.", c.Alertas());
            }
            Assert.Equal(3, app.Valor<int>("select count(*) from impuesto_real where mes = 3"));
            Assert.Equal(210, app.Valor<long>("select ganancias + saldo_impuesto_cedular from impuesto_real where id_persona = 'MLS'"));
            // Month 0 fails with result false and an alert.
            Assert.False((bool)c.Post("/Independiente/GuardarImpuestosReales", ("Mes", "0"))["result"]);
            Assert.Contains("Ocurrio un error al guardar los impuestos reales.", c.Alertas());

            // Closing sets cierre_impuestos_reales, mails finance under a subject naming actual
            // taxes, and locks the load page.
            Assert.True((bool)c.Post("/Independiente/CierreImpuestos")["result"]);
            Assert.True(app.Valor<bool>("select cierre_impuestos_reales from proceso"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "afz@estudio.example") && m.Subject.Contains("Impuestos reales"));
            Assert.Contains("Ya se ha producido el cierre", c.Get("/Independiente/CargaDeImpuestosReales"));
        }

        [Fact]
        public void ConsultaYAvanceDeLaDistribucion()
        {
            Proceso(11);
            Impuestos();
            app.Sql("insert into socio_proceso (id_proceso, id_persona, socio_egreso, saldo_inicial) values (1, 'CDF', false, 100000)");
            var c = app.Cliente("AFZ");
            // Views are HTML-decoded so accented names and text compare as plain characters.
            var consulta = WebUtility.HtmlDecode(c.Get("/Independiente/ConsultaDeImpuestosReales"));
            // MLS acumula marzo y abril en una fila: 14,000 + 5,000
            Assert.Contains("<td class=\"num\">19,000</td>", consulta);
            // Splitting on MLS's display name and counting pieces minus one shows the name appears
            // once, so both months share one row.
            Assert.Equal(1, consulta.Split("María Laura Sosa").Length - 1);
            // The month combo lists only the months that have rows, in order.
            Assert.Equal(new[] { "Marzo", "Abril" }, Regex.Matches(c.Get("/Independiente/LlenarComboMesImpuestosRealesConsulta?identif=IdMes"), @">(\w+)</option>").Select(m => m.Groups[1].Value));
            var abril = WebUtility.HtmlDecode(c.Get("/Independiente/ConsultaImpuestosRealesPorMes?IdMes=4"));
            Assert.Contains("María Laura Sosa", abril);
            // Only MLS has April data, so RAB's name is absent.
            Assert.DoesNotContain("Ricardo", abril);

            var avance = WebUtility.HtmlDecode(c.Get("/Independiente/CargarAvanceDistribucion"));
            // saldo inicial - distribuido - impuestos; CDF sin iteraciones ni impuestos
            Assert.All(new[] { "681,000", "530,000", "243,000", "Carolina Díaz Ferreyra" }, x => Assert.Contains(x, avance));
        }

        [Fact]
        public void CargaDeAjustesYRechazoDeImpuestosReales()
        {
            Proceso(12);
            Impuestos();
            var c = app.Cliente("AFZ");
            // Adjustments stay closed until the actual taxes are closed.
            Assert.Contains("no ha hecho el cierre", WebUtility.HtmlDecode(c.Get("/Finanzas/CargaAjustesEjercicio")));
            app.Sql("update proceso set cierre_impuestos_reales = true");
            var alta = WebUtility.HtmlDecode(c.Get("/Finanzas/CargaAjustesEjercicio"));
            Assert.Contains("value=\"ALTA\"", alta);
            // 681,000 is the remaining balance of MLS, as traced in
            // ConsultaYAvanceDeLaDistribucion.
            Assert.Contains("681,000", alta);
            Assert.Contains("name=\"AjustesExSocios[0].IdPersona\" value=\"HTV\"", alta);

            // RAB is posted with 0 and HTV with -200, and the later check shows the negative
            // adjustment is stored as posted.
            var r = c.Post("/Finanzas/GuardarAjustesEjericicio", ("Modo", "ALTA"), ("IdAjuste", "0"),
                ("AjustesSocios[0].IdPersona", "MLS"), ("AjustesSocios[0].Ajuste", "1500"), ("AjustesSocios[0].Observaciones", "Diferencia DDJJ"),
                ("AjustesSocios[1].IdPersona", "RAB"), ("AjustesSocios[1].Ajuste", "0"), ("AjustesExSocios[0].IdPersona", "HTV"), ("AjustesExSocios[0].Ajuste", "-200"));
            // hasError is true on success here; the process moves from 12 to 13 and JPG is mailed.
            Assert.True((bool)r["hasError"]);
            Assert.Equal(13, app.Valor<int>("select id_estado_proceso from proceso"));
            Assert.Equal(-200, app.Valor<long>("select ajuste from socio_proceso where id_persona = 'HTV'"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "JPG@empresa.example"));

            // State 14 with an AJUSTES note switches the page to edit mode, which reloads the
            // saved observations.
            app.Sql("update proceso set id_estado_proceso = 14; insert into nota_revision (id_proceso, etapa, nota) values (1, 'AJUSTES', 'Revisar MLS')");
            var edicion = WebUtility.HtmlDecode(c.Get("/Finanzas/CargaAjustesEjercicio"));
            Assert.Contains("value=\"EDICION\"", edicion);
            Assert.Contains("Revisar MLS", edicion);
            Assert.Contains("value=\"Diferencia DDJJ\"", edicion);

            // Sending the taxes back clears the close flag so RRH can load again, mails RRH, and
            // shows the note on RRH's load page.
            Assert.True((bool)c.Post("/Finanzas/RechazarImpuestosReales", ("NotaRevision", "Falta abril de RAB"))["hasError"]);
            Assert.False(app.Valor<bool>("select cierre_impuestos_reales from proceso"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "rrh@estudio.example"));
            Assert.Contains("Falta abril de RAB", app.Cliente("RRH").Get("/Independiente/CargaDeImpuestosReales"));
        }

        [Fact]
        public void ValidacionDeAjustesYNuevoProceso()
        {
            // The process starts in 13 with the taxes already closed.
            Proceso(13, true);
            Impuestos();
            app.Sql("update socio_proceso set ajuste = 1500, observaciones = 'Diferencia DDJJ' where id_persona = 'MLS'");
            var adm = app.Cliente("JPG");
            var fin = app.Cliente("AFZ");
            var vista = WebUtility.HtmlDecode(adm.Get("/SocioAdm/ValidacionAjustesEjercicio"));
            Assert.Contains("1,500", vista);
            Assert.Contains("Diferencia DDJJ", vista);
            // estadoR stays false while the adjustments await validation.
            Assert.False((bool)fin.Post("/Finanzas/ValidacionCrearProcesoBtn")["estadoR"]);

            // Rejection moves the process to 14, stores the note under AJUSTES and mails finance.
            Assert.True((bool)adm.Post("/SocioAdm/RechazarAjusteEjercicio", ("NotaRevision", "Revisar MLS"))["success"]);
            Assert.Equal(14, app.Valor<int>("select id_estado_proceso from proceso"));
            Assert.Equal("Revisar MLS", app.Valor<string>("select nota from nota_revision where etapa = 'AJUSTES'"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "afz@estudio.example"));

            // Back in 13, approval moves the process to 15, after which creating a new process is
            // allowed.
            app.Sql("update proceso set id_estado_proceso = 13");
            Assert.True((bool)adm.Post("/SocioAdm/AprobarAjusteEjercicio")["success"]);
            Assert.Equal(15, app.Valor<int>("select id_estado_proceso from proceso"));
            Assert.True((bool)fin.Post("/Finanzas/ValidacionCrearProcesoBtn")["estadoR"]);
        }
    }
}
