/*
 * Covers the payment part of an iteration through HTTP: the company and partner account data, the
 * payment date and the mails it triggers, account validation, the payment receipt, the bank
 * transfer files and recording payments. Sembrar seeds one Real process in state 11 with three
 * partners and their accounts, then adds an iteration in the requested state and returns its id,
 * so a test can add more iterations to the same process. Each test posts to the RRHH or finance
 * pages and checks the iteration's state id, stored columns, mails and generated files.
 */
using System;
using System.Linq;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    [Collection("App")]
    public class CuentasYPagosTests
    {
        private readonly AppFixture app;

        public CuentasYPagosTests(AppFixture app)
        {
            this.app = app;
            app.Reiniciar();
            // Roles go in after Reiniciar has emptied usuario_rol: AFZ gets role 2 and RRH role 3.
            app.Sql("insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3)");
        }

        // Proceso 11 (saldo inicial 1.000.000), iteración del mes: MLS (gastos), RAB, ex socio HTV (retenciones); cuentas.
        private int Sembrar(int estado, long importeBruto = 600000, string cbuRab = "2222")
        {
            // The process, partners and accounts are inserted only on the first call in a test, so
            // a second call only adds another iteration to process 1.
            if (app.Valor<int>("select count(*) from proceso") == 0)
            {
                // Opening balances 500000 + 300000 + 200000 make 1,000,000. MLS and RAB have no
                // email in their account rows; HTV, the former partner, has one.
                app.Sql(@"insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (1, 2025, 11);
                    insert into socio_proceso (id_proceso, id_persona, socio_egreso, saldo_inicial) values (1, 'MLS', false, 500000), (1, 'RAB', false, 300000), (1, 'HTV', true, 200000);
                    insert into info_cuenta_tordevik (nro_convenio, cuit, tipo_cuenta, nro_cuenta, codigo_concepto) values (123, 30712345678, 2, 4455, 7);
                    insert into info_cuenta_socio (id_usuario, email, id_tipo_cuenta, cbu) values ('MLS', null, 1, '1111'), ('RAB', null, 2, @cbuRab), ('HTV', 'h@x.example', 1, '3')", new { cbuRab });
            }
            // The iteration is dated to the running month and year, and its generated id is
            // returned; the payment date stored here is what the paid rows later receive.
            int id = app.Valor<int>(@"insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto, es_distribucion_en_pesos, fecha_pago)
                values (1, 1, extract(month from now()), extract(year from now()), @estado, @importeBruto, true, '2026-12-20') returning id_iteracion", new { estado, importeBruto });
            // importe_final equals importe_pesos less travel and withholding in each row: 300000 −
            // 20000 = 280000 for MLS, 180000 for RAB, and 120000 − 15000 = 105000 for HTV.
            app.Sql(@"insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, importe_pesos, gastos_viajes_pesos, retenciones_pesos, importe_final) values
                (@id, 'MLS', false, 300000, 20000, 0, 280000), (@id, 'RAB', false, 180000, 0, 0, 180000), (@id, 'HTV', true, 120000, 0, 15000, 105000)", new { id });
            return id;
        }

        /// <summary>
        /// Reads the state of one iteration by id, since a test may hold two.
        /// </summary>
        private int Estado(int id) => app.Valor<int>("select id_estado_iteracion from iteracion where id_iteracion = @id", new { id });

        /// <summary>
        /// The company account is created and then edited in place, leaving one row with agreement
        /// number 124. The partner accounts check a mandatory email for HTV and refuse a second MLS
        /// record, then one record is edited and deleted.
        /// </summary>
        [Fact]
        public void InformacionDeCuentas()
        {
            var fin = app.Cliente("AFZ");
            // Posts the company account form with fixed values; only the mode and the agreement
            // number vary.
            bool Tordevik(string modo, string convenio) => (bool)fin.Post("/Independiente/GuardarInfoCuentaTordevik", ("Modo", modo), ("NroConvenio", convenio),
                ("Cuit", "30712345678"), ("TipoCuenta", "2"), ("NroCuenta", "4455"), ("CodigoConcepto", "7"))["result"];
            Assert.Contains("LlenarGrillaInfoCuentaTordevik", fin.Get("/Independiente/CargaInformacionCuentas"));
            Assert.True(Tordevik("ALTA", "123"));
            // After the first save the modal opens in EDICION mode.
            Assert.Contains("value=\"EDICION\"", fin.Get("/Independiente/ModalInfoCuentaTordevik"));
            Assert.True(Tordevik("EDICION", "124"));
            Assert.Contains("\"NroConvenio\":124", fin.Get("/Independiente/LlenarGrillaInfoCuentaTordevik"));
            Assert.Equal(1, app.Valor<int>("select count(*) from info_cuenta_tordevik"));

            var rh = app.Cliente("RRH");
            // Every partner post adds IdTipoCuenta=1 and IdBanco=1 after the given fields.
            bool Socio(params (string, string)[] c) => (bool)rh.Post("/Independiente/GuardarDatosCuentaSocio", c.Append(("IdTipoCuenta", "1")).Append(("IdBanco", "1")).ToArray())["result"];
            Assert.Contains("LlenarGrillaInfoSociosCuentas", rh.Get("/Independiente/CargaInformacionCuentas"));
            // The search text "vid" lists HTV.
            Assert.Contains("HTV", rh.Get("/Independiente/LlenarComboSocios?q=vid"));
            Assert.True(Socio(("Modo", "ALTA"), ("IdUsuario", "MLS"), ("Cbu", "1111")));
            // Without Email the HTV record is refused with the mandatory-email alert; the next
            // post, which has an email, goes through.
            Assert.False(Socio(("Modo", "ALTA"), ("IdUsuario", "HTV")));
            Assert.Contains("Email debe ser ingresado obligatoriamente", rh.Alertas());
            Assert.True(Socio(("Modo", "ALTA"), ("IdUsuario", "HTV"), ("Email", "h@x.example")));
            // A second ALTA for MLS is refused because MLS already has a record.
            Assert.False(Socio(("Modo", "ALTA"), ("IdUsuario", "MLS")));
            Assert.Contains("ya ha sido cargado", rh.Alertas());
            // Reads back the HTV record's generated id to edit and then delete it.
            string id = app.Valor<int>("select id_info_cuenta_socio from info_cuenta_socio where id_usuario = 'HTV'").ToString();
            Assert.Contains("value=\"EDICION\"", rh.Get("/Independiente/ModalInfoSocio?IdSocio=" + id));
            Assert.True(Socio(("Modo", "EDICION"), ("IdInfoCuentaSocio", id), ("IdUsuario", "HTV"), ("Email", "h@x.example"), ("Cbu", "3333")));
            // The grid shows the bank label for IdBanco 1 next to the edited CBU.
            Assert.Contains("\"Banco\":\"Francés (886)\",\"Cbu\":\"3333\"", rh.Get("/Independiente/LlenarGrillaInfoSociosCuentas"));
            Assert.True((bool)rh.Post("/Independiente/DeleteInfoSocio", ("IdInfoCuentaSocio", id))["result"]);
            // After the delete only the MLS record is left.
            Assert.Equal("MLS", app.Valor<string>("select string_agg(id_usuario, ',') from info_cuenta_socio"));
        }

        /// <summary>
        /// State 15: yesterday's date is refused and today's is stored, the iteration moves to 16,
        /// and each partner gets a mail with the date and only the rows that apply. The same step
        /// is then repeated in dollars and with payment mails switched off.
        /// </summary>
        [Fact]
        public void FechaDePagoConMailsALosSocios()
        {
            int id = Sembrar(15);
            var rh = app.Cliente("RRH");
            bool Fecha(DateTime f) => (bool)rh.Post("/RRHH/GuardarFechaPago", ("fecha", f.ToString("yyyy-MM-dd")))["success"];
            // Picks the one mail whose single recipient starts with the prefix; Single throws on
            // zero or several matches, which is why the mailbox is cleared before each new round.
            string Mail(string a) => app.Smtp.ReceivedEmail.Single(m => m.ToAddresses.Single().Address.StartsWith(a)).MessageParts[0].BodyData;
            Assert.Contains("name=\"fecha\"", rh.Get("/RRHH/CargaFechaPago"));
            Assert.False(Fecha(DateTime.Today.AddDays(-1)));
            Assert.Contains("no debe ser menor al mes", rh.Alertas());
            var fecha = DateTime.Today;
            Assert.True(Fecha(fecha));
            Assert.Equal(16, Estado(id));
            Assert.Equal(fecha, app.Valor<DateTime>("select fecha_pago from iteracion"));
            // Three mails, one per iteracion_socio row.
            Assert.Equal(3, app.Smtp.ReceivedEmailCount);
            Assert.Contains(fecha.ToString("dd/MM/yyyy"), Mail("MLS@e"));
            // MLS has 20000 of travel expenses and gets that row; RAB has none and gets no such
            // row, while HTV's mail has the withholding row.
            Assert.Contains("Gastos de viajes</td><td align=\"right\">$ 20,000", Mail("MLS@e"));
            Assert.DoesNotContain("class=\"gastosViajes\"", Mail("RAB@e"));
            Assert.Contains("class=\"retenciones\"", Mail("h@x.example"));

            // en dólares
            app.Sql(@"update iteracion set id_estado_iteracion = 15, es_distribucion_en_pesos = false;
                update iteracion_socio set importe_dolares = importe_pesos / 1000, retenciones_dolares = retenciones_pesos / 1000");
            // The iteration was put back in state 15 and switched to dollars, with amounts and
            // withholdings divided by 1000, so HTV's withholding becomes 15000 / 1000 = 15, the
            // figure the mail shows.
            app.Smtp.ClearReceivedEmail();
            Assert.True(Fecha(fecha));
            Assert.Contains("U$D 15<", Mail("h@x.example"));

            // sin mails de pagos la fecha se guarda igual
            app.Sql("update iteracion set id_estado_iteracion = 15");
            app.Smtp.ClearReceivedEmail();
            // The setting is changed in RRH's running host, which later tests reuse through the
            // fixture's cache, so it is restored in finally even when the assertion fails.
            app.Configurar("RRH", "AppSettings:SENDMAIL_PAGOS", "false");
            try
            {
                Assert.True(Fecha(fecha.AddDays(1)));
            }
            finally
            {
                app.Configurar("RRH", "AppSettings:SENDMAIL_PAGOS", "true");
            }
            // With SENDMAIL_PAGOS false the date still moves the iteration to 16, but no mail is
            // sent.
            Assert.Equal(16, Estado(id));
            Assert.Equal(0, app.Smtp.ReceivedEmailCount);
        }

        /// <summary>
        /// RRHH confirms the accounts of the iteration in state 16, and it moves to 17.
        /// </summary>
        [Fact]
        public void ValidacionDeCuentas()
        {
            int id = Sembrar(16);
            var rh = app.Cliente("RRH");
            Assert.Contains("CuentasValidadas", rh.Get("/RRHH/ValidacionCuentas"));
            Assert.True((bool)rh.Post("/RRHH/CuentasValidadas", ("idIteracion", id.ToString()))["success"]);
            Assert.Equal(17, Estado(id));
        }

        /// <summary>
        /// From state 17, saving a receipt number gives state 18 and stores the number; after a
        /// reset to 17, omitting with a reason gives 19 and stores the reason.
        /// </summary>
        [Fact]
        public void ConstanciaDePagoConNumeroYConOmision()
        {
            int id = Sembrar(17);
            var rh = app.Cliente("RRH");
            // Mode, iteration id and one field are posted; the field is either the receipt number
            // or the omission reason.
            bool Guardar(string modo, string campo, string valor) => (bool)rh.Post("/RRHH/GuardarConstanciaDePago", ("Modo", modo), ("IdIteracion", id.ToString()), (campo, valor))["success"];
            Assert.Contains("MotivoOmision", rh.Get("/RRHH/CargaNroConstanciaPago"));
            Assert.True(Guardar("Guardar", "NroConstanciaPago", "778899"));
            Assert.Equal(18, Estado(id));
            Assert.Equal(778899, app.Valor<long>("select nro_constancia_pago from iteracion"));
            app.Sql("update iteracion set id_estado_iteracion = 17");
            Assert.True(Guardar("Omitir", "MotivoOmision", "Sin constancia"));
            Assert.Equal(19, Estado(id));
            Assert.Equal("Sin constancia", app.Valor<string>("select motivo_omision from iteracion"));
        }

        /// <summary>
        /// In state 18 the page warns while RAB lacks a CBU for a peso payment. The transfer file
        /// is then built for bank types 1 and 2 and checked line by line. Recording payments moves
        /// the iteration to 21, and a second iteration that completes the year's balance moves the
        /// process from 11 to 12.
        /// </summary>
        [Fact]
        public void DocumentosDePagoYRegistroDePagos()
        {
            // cbuRab null seeds RAB's account with no CBU.
            int id = Sembrar(18, cbuRab: null);
            var rh = app.Cliente("RRH");
            Assert.Contains("no poseen la información bancaria completa", System.Net.WebUtility.HtmlDecode(rh.Get("/RRHH/CargaGeneracionDocsPagos")));
            app.Sql("update iteracion set es_distribucion_en_pesos = false"); // en dólares no hay archivo del banco: no pide CBU
            Assert.Contains("value=\"RAB\"", rh.Get("/RRHH/CargaGeneracionDocsPagos"));
            // Back in pesos and with a CBU for RAB, RAB can be chosen again.
            app.Sql("update iteracion set es_distribucion_en_pesos = true; update info_cuenta_socio set cbu = '2222' where id_usuario = 'RAB'");
            Assert.Contains("value=\"RAB\"", rh.Get("/RRHH/CargaGeneracionDocsPagos"));
            // más de 1 KB de archivo (seis socios): sin bytes nulos al final
            app.Sql(@"insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, importe_final) select @id, x, false, 1000 from unnest(@p) x;
                insert into info_cuenta_socio (id_usuario, cbu) select x, '4' from unnest(@p) x", new { id, p = new[] { "CDF", "JPG", "EMR" } });
            // Six partners are posted as Socios[0] to Socios[5]; the three added ones each have
            // importe_final 1000 and CBU '4'.
            var socios = new[] { "MLS", "RAB", "HTV", "CDF", "JPG", "EMR" }.Select((x, i) => ("Socios[" + i + "]", x));

            foreach (var banco in new[] { "1", "2" })
            {
                // GenerarTxt answers with a token id that ExportarFileCompleto then uses to
                // download the file.
                var j = rh.Post("/RRHH/GenerarTxt", socios.Append(("TipoBanco", banco)).Append(("IdIteracion", id.ToString())).ToArray());
                Assert.True((bool)j["success"]);
                string txt = rh.Get("/RRHH/ExportarFileCompleto?token=" + j["id"]);
                // Lines end in CRLF: element 0 is the header, elements 1 to 6 hold one partner
                // each, and element 7 is the closing line.
                var lineas = txt.Split("\r\n");
                // The 56800000 in the expected header matches the six importe_final values, 280000
                // + 180000 + 105000 + 3 × 1000 = 568000, followed by two zero digits.
                Assert.StartsWith("*H200012330712345678C1000000004455" + new string('0', 26) + "00000056800000" + "20261220", lineas[0]);
                Assert.StartsWith("*F0001230000006 ", lineas[7]);
                Assert.DoesNotContain('\0', txt);
                // For bank type 1 MLS's CBU 1111 follows "A1" after a short zero padding; for type
                // 2 it follows 34 zeros.
                Assert.Contains(banco == "1" ? "A1000000001111" : "A1" + new string('0', 34) + "1111", lineas.Single(l => l.StartsWith("María Laura Sosa")));
            }

            // Paying MLS and HTV moves the iteration to 21 and marks those two rows paid with the
            // iteration's payment date; RAB stays unpaid and the process stays in 11.
            Assert.True((bool)rh.Post("/RRHH/RegistrarPago", ("Socios[0]", "MLS"), ("Socios[1]", "HTV"), ("IdIteracion", id.ToString()))["success"]);
            Assert.Equal(21, Estado(id));
            Assert.Equal("HTV,MLS", app.Valor<string>("select string_agg(id_persona, ',' order by id_persona) from iteracion_socio where pagado and fecha_pago = '2026-12-20'"));
            Assert.Equal(11, app.Valor<int>("select id_estado_proceso from proceso"));

            // la segunda iteración completa el saldo del ejercicio: proceso → 12 y mail a Finanzas
            int id2 = Sembrar(19, importeBruto: 400000);
            // The second iteration's importe_bruto of 400000 plus the first one's 600000 equals
            // the 1,000,000 of opening balances; paying it moves the process to 12 and mails
            // finance.
            Assert.True((bool)rh.Post("/RRHH/RegistrarPago", ("Socios[0]", "RAB"), ("IdIteracion", id2.ToString()))["success"]);
            Assert.Equal(21, Estado(id2));
            Assert.Equal(12, app.Valor<int>("select id_estado_proceso from proceso"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "afz@estudio.example"));
        }
    }
}
