/*
 * Drives the start of a yearly distribution process through HTTP as the RRHH, finance and
 * administrator-partner users. The steps covered are sending data to the auditors, loading bonuses
 * and withdrawals, and computing and validating the initial figures. Each test seeds process 2 in
 * a chosen state with Sembrar, acts through AppFixture.Cliente, and then checks the process state
 * id, socio_proceso columns and the mails caught by the SMTP server. Reading process id 2 holds
 * because Reiniciar restarts identities and Sembrar always inserts the earlier process first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using DistribucionUtilidades.BLL;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    // Envío a auditores, bonos y retiros, cálculos iniciales y su validación
    [Collection("App")]
    public class CalculosInicialesTests
    {
        private readonly AppFixture app;

        public CalculosInicialesTests(AppFixture app)
        {
            this.app = app;
            // xUnit builds a new instance for each test, so each test starts from empty process
            // tables and an empty mailbox.
            app.Reiniciar();
        }

        // JPG (60 %), MLS (40 %, ajuste anterior 30.000) y el ex socio HTV
        private void Sembrar(int estado, int ejercicio = 2024, int tipo = 1)
        {
            // Role 2 goes to AFZ and role 3 to RRH; the tests use AFZ for the finance pages and
            // RRH for the RRHH pages.
            app.Sql("insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3)");
            // Opens AFZ's host and signs in before any process rows exist.
            app.Cliente("AFZ");
            // Process 1 is a Real process one year earlier in state 15 that holds MLS's earlier
            // adjustment of 30000; process 2 is the one under test, with the given type, year and
            // state.
            app.Sql(@"insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (1, @ejercicio - 1, 15), (@tipo, @ejercicio, @estado);
                insert into socio_proceso (id_proceso, id_persona, socio_egreso, importe, ajuste) values (1, 'MLS', false, 'x', 30000)", new { tipo, ejercicio, estado });
            // Each tuple is the id, whether the partner left, the amount, the share, the bonus and
            // the withdrawal; HTV is the one who left and has no share.
            foreach (var (id, egreso, importe, porcentaje, bono, retiro) in new[] { ("JPG", false, 6000000, 0.6m, 100000, 0), ("MLS", false, 4000000, 0.4m, 0, 50000), ("HTV", true, 500000, (decimal?)null, 0, 0) })
            {
                // importe holds the amount encrypted with GeneralBLL.Encriptar, while
                // saldo_inicial holds the same amount in plain form.
                app.Sql(@"insert into socio_proceso (id_proceso, id_persona, socio_egreso, importe, porcentaje, bono, retiro, saldo_inicial)
                    values (2, @id, @egreso, @cifrado, @porcentaje, @bono, @retiro, @importe)", new { id, egreso, cifrado = GeneralBLL.Encriptar(importe.ToString()), porcentaje, bono, retiro, importe });
            }
        }

        private int Estado() => app.Valor<int>("select id_estado_proceso from proceso where id_proceso = 2");

        /// <summary>
        /// concat_ws joins the chosen columns with spaces and skips NULLs, so "bono, retiro" for
        /// MLS after the bonus save gives "0 70000".
        /// </summary>
        private string Fila(string id, string columnas) =>
            app.Valor<string>("select concat_ws(' ', " + columnas + ") from socio_proceso where id_proceso = 2 and id_persona = @id", new { id });

        /// <summary>
        /// Matches any recipient, so a mail with several recipients counts for each of them.
        /// </summary>
        private IEnumerable<SmtpMessage> Mails(string destino) => app.Smtp.ReceivedEmail.Where(m => m.ToAddresses.Any(a => a.Address == destino));

        /// <summary>
        /// Looks only at the body of the first message part.
        /// </summary>
        private bool MailA(string destino, string texto) => Mails(destino).Any(m => m.MessageParts[0].BodyData.Contains(texto));

        private static JObject Subir(HttpClient c, params string[] filas)
        {
            using var p = new ExcelPackage();
            // Splits each row on commas and stores values that parse as long as numbers, so the
            // sheet has numeric cells rather than text; the first row is the header.
            p.Workbook.Worksheets.Add("Hoja1").Cells[1, 1].LoadFromArrays(filas.Select(f => f.Split(',').Select(v => long.TryParse(v, out long n) ? (object)n : v).ToArray()));
            var form = new MultipartFormDataContent { { new ByteArrayContent(p.GetAsByteArray()), "file", "datos.xlsx" } };
            // Posts the workbook as the "file" form field and parses the JSON answer.
            return JObject.Parse(c.PostAsync("/RRHH/ValidarDatosExcel", form).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Pairs each row's three values with the field names, indexed as the MVC binder expects;
        /// Bonos("ALTA", "JPG,1,0") gives Socios[0].PersonaId=JPG, Socios[0].Bono=1,
        /// Socios[0].Retiro=0 and Modo=ALTA.
        /// </summary>
        private static (string, string)[] Bonos(string modo, params string[] filas) =>
            filas.SelectMany((f, i) => f.Split(',').Zip(new[] { "PersonaId", "Bono", "Retiro" }, (v, c) => ($"Socios[{i}].{c}", v))).Append(("Modo", modo)).ToArray();

        // los campos ocultos que postea el formulario de cálculos iniciales
        private static (string, string)[] Campos(string html, params (string, string)[] extra) =>
            Regex.Matches(html, "type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\"").Select(m => (m.Groups[1].Value, m.Groups[2].Value)).Concat(extra).ToArray();

        /// <summary>
        /// From state 4, sending with a password moves the process to 5, notifies RRHH and mails
        /// the auditors a password-protected workbook; a second send is accepted too, leaves the
        /// state at 5 and adds a second auditor mail.
        /// </summary>
        [Fact]
        public void EnvioAuditoresConArchivoProtegido()
        {
            Sembrar(4);
            var rrhh = app.Cliente("RRH");
            Assert.Contains("PasswordExcel", rrhh.Get("/RRHH/EnvioAuditores"));
            Assert.True((bool)rrhh.Post("/RRHH/EnvioInfoAuditores", ("PasswordExcel", "clave123"))["result"]);
            Assert.Equal(5, Estado());
            Assert.True(MailA("rrh@estudio.example", "Info Auditoria Enviada"));
            var mail = Mails("auditoria@auditores.example").Single();
            // The attachment's base64 text starts after the blank line that ends the part headers
            // following name=adjunto.xlsx (+4 skips the two CRLFs) and ends at the next boundary
            // marker.
            int inicio = mail.Data.IndexOf("\r\n\r\n", mail.Data.IndexOf("name=adjunto.xlsx")) + 4;
            using var excel = new ExcelPackage(new MemoryStream(Convert.FromBase64String(mail.Data.Substring(inicio, mail.Data.IndexOf("--", inicio) - inicio))), "clave123");
            var hoja = excel.Workbook.Worksheets[0].Cells;
            // Rows 2 to 4 hold one partner each, with the id in column 1 and the seeded amount in
            // column 4.
            Assert.Equal(new[] { "JPG 6000000", "MLS 4000000", "HTV 500000" }, Enumerable.Range(2, 3).Select(f => hoja[f, 1].Text + " " + hoja[f, 4].Text));
            Assert.True((bool)rrhh.Post("/RRHH/EnvioInfoAuditores", ("PasswordExcel", "otra"))["result"]);
            Assert.Equal(5, Estado());
            Assert.Equal(2, Mails("auditoria@auditores.example").Count());
        }

        /// <summary>
        /// State 7 with an open BONOS_RETIROS note. The note is shown, an upload whose rows do not
        /// match the partners is refused with an alert, and a full upload is totalled. Saving in
        /// EDICION mode then moves the process to 6 and mails finance.
        /// </summary>
        [Fact]
        public void CargaDeBonosYRetirosEnEdicion()
        {
            Sembrar(7);
            app.Sql("insert into nota_revision (id_proceso, etapa, nota) values (2, 'BONOS_RETIROS', 'Falta el bono de JPG')");
            var rrhh = app.Cliente("RRH");
            Assert.Contains("Falta el bono de JPG", rrhh.Get("/RRHH/CargaBonosYRetiros"));
            Assert.Null(Subir(rrhh, "PersonaId,Bono,Retiro", "JPG,1,2")["socios"]);
            Assert.Contains("Los datos del archivo adjunto no coinciden", rrhh.Alertas());
            var j = Subir(rrhh, "PersonaId,Bono,Retiro", "JPG,150000,0", "MLS,0,70000", "HTV,5000,0");
            // 150000 + 0 + 5000: the total adds every row's bonus, HTV's included.
            Assert.Equal(155000, (long)j["totalbonos"]);
            Assert.True((bool)rrhh.Post("/RRHH/GuardarImporteBonosYRetiros", Bonos("EDICION", "JPG,150000,0", "MLS,0,70000", "HTV,5000,0"))["success"]);
            Assert.Equal(6, Estado());
            Assert.Equal("0 70000", Fila("MLS", "bono, retiro"));
            Assert.True(MailA("afz@estudio.example", "Bonos-Retiros Cargados"));
        }

        /// <summary>
        /// In a provisional process (tipo 0) state 4 already shows the bonus upload form; a list
        /// that names CDF, who has no row in the process, is refused.
        /// </summary>
        [Fact]
        public void BonosYRetirosEnProcesoProvisorioSinAuditores()
        {
            Sembrar(4, tipo: 0);
            var rrhh = app.Cliente("RRH");
            Assert.Contains("frmExcelBonos", rrhh.Get("/RRHH/CargaBonosYRetiros"));
            Assert.False((bool)rrhh.Post("/RRHH/GuardarImporteBonosYRetiros", Bonos("ALTA", "JPG,1,0", "CDF,1,0"))["success"]);
            Assert.Equal(4, Estado());
            // JPG keeps the seeded bonus of 100000, so the refused save wrote nothing.
            Assert.Equal("100000", Fila("JPG", "bono"));
        }

        /// <summary>
        /// State 6: finance opens the initial calculations, changes the former partner's modified
        /// opening balance to 450000 and saves. The process goes to 8 and the administrator partner
        /// JPG is mailed.
        /// </summary>
        [Fact]
        public void CalculosInicialesModificadosVanAlSocioAdministrador()
        {
            Sembrar(6);
            // el ajuste viene del último proceso Real aunque en medio haya un Provisorio sin socios
            app.Sql(@"insert into proceso (id_proceso, tipo_proceso, ejercicio_desde, id_estado_proceso) values (0, 1, 2022, 15);
                update socio_proceso set id_proceso = 0 where id_proceso = 1; update proceso set tipo_proceso = 0 where id_proceso = 1");
            var fin = app.Cliente("AFZ");
            // Campos reads the hidden fields the page renders and appends the override at the end,
            // so the post carries the rendered field list plus the new
            // ExSocios[0].SaldoInicialModif.
            var campos = Campos(fin.Get("/Finanzas/ValidacionCalculosIniciales"), ("ExSocios[0].SaldoInicialModif", "450000"));
            Assert.Contains(("Socios[0].ImpuestosM", "900000"), campos);
            Assert.Contains(("Socios[1].SaldoInicial", "3080000"), campos);
            Assert.Contains("Retenciones", fin.Get("/Finanzas/ModalEdicionImpuestosRetenciones?IdSocio=JPG&EsSocio=true&Impuestos=900000&Retenciones=360000"));
            // Here a true hasError goes with a saved form, as the state change to 8 right after
            // shows.
            Assert.True((bool)fin.Post("/Finanzas/GuardarValoresIniciales", campos)["hasError"]);
            Assert.Equal(8, Estado());
            Assert.Equal("900000 360000", Fila("JPG", "impuestos, retenciones"));
            Assert.Equal("3080000 30000", Fila("MLS", "saldo_inicial, ajuste_ejercicio_anterior"));
            // Both the former partner's opening balance and its modified copy end at the posted
            // 450000.
            Assert.Equal("450000 450000", Fila("HTV", "saldo_inicial, saldo_inicial_modif"));
            Assert.True(MailA("JPG@empresa.example", "Cálculos Iniciales Modificados"));
        }

        /// <summary>
        /// From state 6 an unchanged form is saved straight to 10. From state 9 an unchanged form
        /// is refused with the "debe modificar" alert and the state stays, while a changed ExSocios
        /// value moves it to 8.
        /// </summary>
        [Fact]
        public void GuardarValoresInicialesSegunEstado()
        {
            Sembrar(6);
            var fin = app.Cliente("AFZ");
            Assert.True((bool)fin.Post("/Finanzas/GuardarValoresIniciales", Campos(fin.Get("/Finanzas/ValidacionCalculosIniciales")))["hasError"]);
            Assert.Equal(10, Estado());
            // State 9 is set directly in the table to reach the branch that demands a change.
            app.Sql("update proceso set id_estado_proceso = 9 where id_proceso = 2");
            var html = fin.Get("/Finanzas/ValidacionCalculosIniciales");
            Assert.Contains(("Socios[0].SaldoInicial", "4640000"), Campos(html));
            Assert.False((bool)fin.Post("/Finanzas/GuardarValoresIniciales", Campos(html))["hasError"]);
            Assert.Contains("debe modificar", fin.Alertas());
            Assert.Equal(9, Estado());
            Assert.True((bool)fin.Post("/Finanzas/GuardarValoresIniciales", Campos(html, ("ExSocios[0].SaldoInicialModif", "1")))["hasError"]);
            Assert.Equal(8, Estado());
        }

        /// <summary>
        /// With ejercicio 2023 the page reports that taxes and withholdings could not be fetched.
        /// Rejecting the bonuses with a note returns the process to 7, mails RRHH and shows the
        /// note on RRHH's bonus page.
        /// </summary>
        [Fact]
        public void RechazoDeBonosYFaltaDeSaldosEnMecanus()
        {
            Sembrar(6, ejercicio: 2023);
            var fin = app.Cliente("AFZ");
            Assert.Contains("No se pudieron obtener los impuestos y retenciones desde Mecanus", WebUtility.HtmlDecode(fin.Get("/Finanzas/ValidacionCalculosIniciales")));
            Assert.True((bool)fin.Post("/Finanzas/RechazarBonosRetiros", ("NotaRevision", "Bono de JPG duplicado"))["hasError"]);
            Assert.Equal(7, Estado());
            Assert.True(MailA("rrh@estudio.example", "Bonos-Retiros Rechazados"));
            Assert.Contains("Bono de JPG duplicado", app.Cliente("RRH").Get("/RRHH/CargaBonosYRetiros"));
        }

        /// <summary>
        /// State 8: the administrator partner JPG sees the figures and rejects with a note, which
        /// gives state 9, shows the note to finance and mails finance. After the state is put back
        /// to 8, JPG approves, which gives state 10 and sends another mail to finance.
        /// </summary>
        [Fact]
        public void ValidacionDelSocioAdministrador()
        {
            Sembrar(8);
            app.Sql("update socio_proceso set impuestos = 900000, retenciones = 360000, saldo_inicial = 4000000, saldo_inicial_modif = 4000000 where id_persona = 'JPG' and id_proceso = 2");
            var adm = app.Cliente("JPG");
            var html = adm.Get("/SocioAdm/ValidacionADMCalculosIniciales");
            Assert.Contains("4,000,000", html);
            // 10,500,000 is the sum of the three seeded amounts: 6,000,000 + 4,000,000 + 500,000.
            Assert.Contains("10,500,000", html);
            Assert.Contains("NotaRevision", adm.Get("/SocioAdm/ModalRechazarCalculosIniciales"));
            Assert.True((bool)adm.Post("/SocioAdm/RechazarCalculosIniciales", ("NotaRevision", "Saldo de JPG"))["success"]);
            Assert.Equal(9, Estado());
            Assert.Contains("Saldo de JPG", app.Cliente("AFZ").Get("/Finanzas/ValidacionCalculosIniciales"));
            Assert.True(MailA("afz@estudio.example", "Cálculos Iniciales Rechazados"));
            // The rejection left state 9; the state is set back to 8 so approval can be tried.
            app.Sql("update proceso set id_estado_proceso = 8 where id_proceso = 2");
            Assert.True((bool)adm.Post("/SocioAdm/AprobarCalculosIniciales")["success"]);
            Assert.Equal(10, Estado());
            Assert.True(MailA("afz@estudio.example", "Cálculos Iniciales Validados"));
        }
    }
}
