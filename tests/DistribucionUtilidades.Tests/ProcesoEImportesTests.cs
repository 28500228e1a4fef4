/*
 * Exercises the creation and amount-approval workflow of a process. Finanzas creates a process,
 * loads partner amounts by hand or from a spreadsheet, and saves them, which moves the process to
 * state 2 and sends mail. An administering partner then approves the amounts, which gives state 4,
 * or rejects them with a note, which gives state 3. After a rejection Finanzas edits and saves
 * again. The Proceso helper inserts a process in any state, with amounts encrypted the way the app
 * stores them. Mail checks the messages captured by the fixture's SMTP server.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using DistribucionUtilidades.BLL;
using OfficeOpenXml;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    [Collection("App")]
    public class ProcesoEImportesTests
    {
        private readonly AppFixture app;

        public ProcesoEImportesTests(AppFixture app)
        {
            this.app = app;
            app.Reiniciar();
            // Each test starts from a reset database, with AFZ and RRH given roles 2 and 3.
            app.Sql("insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3)");
        }

        /// <summary>
        /// Totals are summed separately for partners and ex-partners. For example, ("MLS",10,false)
        /// and ("HTV",5,true) give total_socios 10 and total_ex_socios 5, and with no partners both
        /// totals are 0. Each amount is stored encrypted through GeneralBLL.
        /// </summary>
        private int Proceso(int estado, int? ejercicio, params (string Id, long Importe, bool Egreso)[] socios)
        {
            int id = app.Valor<int>("insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso, total_socios, total_ex_socios) values (1, @ejercicio, @estado, @ts, @te) returning id_proceso",
                new { ejercicio, estado, ts = socios.Where(s => !s.Egreso).Sum(s => s.Importe), te = socios.Where(s => s.Egreso).Sum(s => s.Importe) });
            foreach (var s in socios)
                app.Sql("insert into socio_proceso (id_proceso, id_persona, socio_egreso, importe) values (@proc, @Id, @Egreso, @imp)", new { proc = id, s.Id, s.Egreso, imp = GeneralBLL.Encriptar(s.Importe.ToString()) });
            return id;
        }

        /// <summary>
        /// Matches the recipient case-insensitively and looks for the text only in the first
        /// message part.
        /// </summary>
        private bool Mail(string a, string texto) => app.Smtp.ReceivedEmail.Any(m => m.ToAddresses.Any(x => x.Address.Equals(a, StringComparison.OrdinalIgnoreCase)) && m.MessageParts[0].BodyData.Contains(texto));

        [Fact]
        public void CrearProcesoSegunElEstado()
        {
            var fz = app.Cliente("AFZ");
            Assert.Contains("/Finanzas/ValidacionCrearProcesoBtn", fz.Get("/Finanzas/DefinicionTipoProceso"));
            var b = fz.Post("/Finanzas/ValidacionCrearProcesoBtn");
            // With no process yet, both flags are true.
            Assert.True((bool)b["estadoR"] && (bool)b["estadoP"]);
            // For these Finanzas endpoints the tests treat hasError true as the success value, and
            // the success alert confirms it.
            Assert.True((bool)fz.Post("/Finanzas/CrearProceso", ("TipoProceso", "Provisorio"))["hasError"]);
            Assert.Contains("El proceso de tipo Provisorio se creó correctamente.", fz.Alertas());
            b = fz.Post("/Finanzas/ValidacionCrearProcesoBtn");
            Assert.False((bool)b["estadoR"] || (bool)b["estadoP"]);
            app.Sql("update proceso set id_estado_proceso = 15");
            b = fz.Post("/Finanzas/ValidacionCrearProcesoBtn");
            Assert.True((bool)b["estadoR"] && !(bool)b["estadoP"]);
            Assert.True((bool)fz.Post("/Finanzas/CrearProceso", ("TipoProceso", "Real"))["hasError"]);
            // The Provisorio was stored as tipo 0 and moved to 15. The new Real is stored as tipo
            // 1 in state 1.
            Assert.Equal("0,15;1,1", app.Valor<string>("select string_agg(tipo_proceso || ',' || id_estado_proceso, ';' order by id_proceso) from proceso"));
            app.Sql("update proceso set tipo_proceso = 0, id_estado_proceso = 11 where id_proceso = 2");
            b = fz.Post("/Finanzas/ValidacionCrearProcesoBtn");
            // Turning the second process into tipo 0 in state 11 makes the check return hasError
            // true, with estadoR false.
            Assert.True((bool)b["hasError"] && !(bool)b["estadoR"]);
        }

        [Fact]
        public void CargaInicialYGuardadoDeImportes()
        {
            var fz = app.Cliente("AFZ");
            fz.Post("/Finanzas/CrearProceso", ("TipoProceso", "Real"));
            var vista = WebUtility.HtmlDecode(fz.Get("/Finanzas/CargaDeImportes"));
            foreach (var n in new[] { "Juan Pablo Gómez", "Carolina Díaz Ferreyra", "Héctor Tomás Vidal", "Elena Mabel Ruiz" })
                Assert.Contains(n, vista);
            Assert.DoesNotContain("Ana Fernández", vista);
            int anio = DateTime.Today.Year;
            // If the current year is Y, the combo offers the range (Y−2) - (Y−1).
            Assert.Contains((anio - 2) + " - " + (anio - 1), fz.Get("/Finanzas/LlenarComboEjercicio?identif=Ejercicio"));
            var campos = new[] { ("Modo", "ALTA"), ("Ejercicio", "2024"), ("Socios[0].PersonaId", "JPG"), ("Socios[0].Importe", "600"),
                ("Socios[1].PersonaId", "MLS"), ("Socios[1].Importe", "400"), ("ExSocios[0].PersonaId", "HTV"), ("ExSocios[0].Importe", "50"),
                ("TotalSocios", "1000"), ("TotalExSocios", "60") };
            // Partners add up to 600 + 400 = 1000 and match the total, but the ex-partner's 50
            // does not match TotalExSocios 60, so the save is refused.
            Assert.False((bool)fz.Post("/Finanzas/GuardarImportes", campos)["hasError"]);
            Assert.Contains("La sumatoria de los importes no coincide", fz.Alertas());
            // Index 9 is the TotalExSocios pair, so this fixes only the mismatched total.
            campos[9] = ("TotalExSocios", "50");
            Assert.True((bool)fz.Post("/Finanzas/GuardarImportes", campos)["hasError"]);
            Assert.Equal("2024,1000,50,2", app.Valor<string>("select concat_ws(',', ejercicio_desde, total_socios, total_ex_socios, id_estado_proceso) from proceso"));
            // Each percentage is the partner's share of TotalSocios: 600/1000 = 0.6 and 400/1000 =
            // 0.4. The ex-partner HTV gets no percentage, so coalesce renders it empty.
            Assert.Equal("HTV,t,;JPG,f,0.6000000000;MLS,f,0.4000000000", app.Valor<string>("select string_agg(concat_ws(',', id_persona, socio_egreso, coalesce(porcentaje::text, '')), ';' order by id_persona) from socio_proceso"));
            // The amount is stored encrypted, and decrypting it gives back "600".
            Assert.Equal("600", GeneralBLL.Desencriptar(app.Valor<string>("select importe from socio_proceso where id_persona = 'JPG'")));
            // Saving the amounts mails JPG that they await approval.
            Assert.True(Mail("JPG@empresa.example", "Pendiente de Aprobación de Importes"));
        }

        [Fact]
        public void AltaConEjercicioAnterior()
        {
            var fz = app.Cliente("AFZ");
            Proceso(15, 2024, ("MLS", 10, false), ("HTV", 5, true));
            app.Sql("insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (0, 2025, 11)"); // el Real sigue al Provisorio del mismo ejercicio
            Proceso(1, null);
            // The new process starts from the partners of the earlier process (MLS and HTV), not
            // from everyone; RAB is left out.
            var vista = WebUtility.HtmlDecode(fz.Get("/Finanzas/CargaDeImportes"));
            Assert.Contains("María Laura Sosa", vista);
            Assert.Contains("Héctor Tomás Vidal", vista);
            Assert.DoesNotContain("Ricardo Alberto Benítez", vista);
            var combo = fz.Get("/Finanzas/LlenarComboEjercicio?identif=Ejercicio");
            // The offered year follows the latest ejercicio, 2025, and drops 2024.
            Assert.Contains("2025 - 2026", combo);
            Assert.DoesNotContain("2024 - 2025", combo);
        }

        [Fact]
        public void ExcelYAgregarSocio()
        {
            var fz = app.Cliente("AFZ");
            Proceso(1, null);
            using var p = new ExcelPackage();
            var h = p.Workbook.Worksheets.Add("Importes");
            h.Cells["A1:B4"].Value = new object[,] { { "PersonaId", "Importe" }, { "RAB", 700 }, { "EMR", 30 }, { "ZZZ", 1 } };
            var form = new MultipartFormDataContent { { new ByteArrayContent(p.GetAsByteArray()), "file", "importes.xlsx" } };
            var j = Newtonsoft.Json.Linq.JObject.Parse(fz.PostAsync("/Finanzas/ValidarDatosExcel", form).Result.Content.ReadAsStringAsync().Result);
            // The unknown id ZZZ is dropped, and EMR comes back flagged as an ex-partner.
            Assert.Equal("RAB,False,700;EMR,True,30", string.Join(";", j["lista"].Select(x => x["personaId"] + "," + x["socioEgreso"] + "," + x["importe"])));
            var r = fz.PostAsync("/Finanzas/CargaImportesDesdeExcel", new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> {
                ["Lista[0].PersonaId"] = "RAB", ["Lista[0].Socio"] = "Ricardo Alberto Benítez", ["Lista[0].Importe"] = "700",
                ["Lista[1].PersonaId"] = "EMR", ["Lista[1].SocioEgreso"] = "true", ["Lista[1].Importe"] = "30" })).Result.Content.ReadAsStringAsync().Result;
            // EMR's SocioEgreso=true puts its 30 in the ex-partner sum, apart from RAB's 700.
            Assert.Matches("data-suma=\"Socios\">700<[\\s\\S]*data-suma=\"ExSocios\">30<", r);
            // Posting with no file returns hasError false plus an alert.
            Assert.False((bool)fz.Post("/Finanzas/ValidarDatosExcel")["hasError"]);
            Assert.Contains("Debe cargar un archivo.", fz.Alertas());

            Assert.Contains("HTV", fz.Get("/Finanzas/LlenarComboSociosYExSocios?q=vidal"));
            var a = fz.Post("/Finanzas/AgregarSocio", ("IdPersona", "HTV"));
            // HTV is returned flagged as an ex-partner.
            Assert.True((bool)a["dataAgregado"]["SocioEgreso"]);
            // Adding AFZ is refused.
            Assert.False((bool)fz.Post("/Finanzas/AgregarSocio", ("IdPersona", "AFZ"))["hasError"]);
        }

        [Fact]
        public void AprobarImportes()
        {
            app.Cliente("AFZ");
            // A process in state 2, with amounts waiting for approval.
            Proceso(2, 2024, ("MLS", 1500, false), ("EMR", 20, true));
            var adm = app.Cliente("JPG");
            var vista = adm.Get("/SocioAdm/CargaValidacionImportes");
            // The amount 1500 is rendered with a thousands separator.
            Assert.Contains("1,500", vista);
            Assert.Contains("20", vista);
            Assert.True((bool)adm.Post("/SocioAdm/AprobarImportes")["success"]);
            Assert.Equal(4, app.Valor<int>("select id_estado_proceso from proceso"));
            Assert.True(Mail("afz@estudio.example", "Importes Aprobados"));
            // A second approval of the same process returns success false.
            Assert.False((bool)adm.Post("/SocioAdm/AprobarImportes")["success"]);
        }

        [Fact]
        public void RechazarYCorregirImportes()
        {
            var fz = app.Cliente("AFZ");
            Proceso(2, 2024, ("MLS", 100, false), ("RAB", 300, false));
            var adm = app.Cliente("JPG");
            Assert.Contains("NotaRevision", adm.Get("/SocioAdm/NotaRevisionModal"));
            Assert.True((bool)adm.Post("/SocioAdm/RechazarImportes", ("NotaRevision", "Falta CDF"))["success"]);
            // Rejecting sets the process to state 3 and stores the note under stage IMPORTES.
            Assert.Equal("3|IMPORTES|Falta CDF", app.Valor<string>("select p.id_estado_proceso || '|' || n.etapa || '|' || n.nota from proceso p join nota_revision n using (id_proceso)"));
            Assert.True(Mail("afz@estudio.example", "Importes rechazados"));

            var vista = WebUtility.HtmlDecode(fz.Get("/Finanzas/CargaDeImportes"));
            Assert.Contains("[2024 - 2025]", vista);
            Assert.Contains("Falta CDF", vista);
            // RAB's amount of 300 is prefilled for correction.
            Assert.Contains("value=\"300\"", vista);
            // Edit mode replaces the partner list: RAB is dropped and CDF is added, and 100 + 100
            // matches TotalSocios 200.
            Assert.True((bool)fz.Post("/Finanzas/GuardarImportes", ("Modo", "EDICION"), ("Ejercicio", "2024"), ("Socios[0].PersonaId", "MLS"), ("Socios[0].Importe", "100"),
                ("Socios[1].PersonaId", "CDF"), ("Socios[1].Importe", "100"), ("TotalSocios", "200"), ("TotalExSocios", "0"))["hasError"]);
            // Only CDF and MLS remain, and the process is back in state 2.
            Assert.Equal("CDF,MLS|2", app.Valor<string>("select string_agg(id_persona, ',' order by id_persona) || '|' || max(id_estado_proceso) from socio_proceso join proceso using (id_proceso)"));
        }
    }
}
