using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    [Collection("App")]
    public class ImpuestosEstimadosIteracionTests
    {
        private readonly AppFixture app;
        private static readonly string[] Personas = { "MLS", "RAB", "CDF", "HTV" };

        public ImpuestosEstimadosIteracionTests(AppFixture app)
        {
            this.app = app;
            app.Reiniciar();
            app.Sql("insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3)");
        }

        // proceso 1 en el estado dado; saldos iniciales 400000, 300000, 200000 y 100000 (HTV ex socio)
        private void Sembrar(int estadoProceso)
        {
            app.Sql("insert into proceso (tipo_proceso, ejercicio_desde, id_estado_proceso) values (1, 2024, @estadoProceso)", new { estadoProceso });
            app.Sql(@"insert into socio_proceso (id_proceso, id_persona, socio_egreso, saldo_inicial) values
                (1, 'MLS', false, 400000), (1, 'RAB', false, 300000), (1, 'CDF', false, 200000), (1, 'HTV', true, 100000)");
        }

        // la última iteración del proceso 1 con los porcentajes 0.4, 0.3, 0.2 y 0.1 (antes, si se pide, una iteración pagada)
        private void SembrarIteracion(int estado, int mes = 3, int anio = 2025, long? bruto = null, bool conAnterior = false)
        {
            Sembrar(11);
            if (conAnterior)
                app.Sql("insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto, tipo_de_cambio) values (1, 1, 1, 2025, 21, 100000, 950)");
            app.Sql("insert into iteracion (id_proceso, nro_iteracion, mes, anio, id_estado_iteracion, importe_bruto) values (1, (select count(*) + 1 from iteracion), @mes, @anio, @estado, @bruto)", new { mes, anio, estado, bruto });
            app.Sql(@"insert into iteracion_socio (id_iteracion, id_persona, socio_egreso, porcentaje, importe_pesos, importe_dolares)
                select max(id_iteracion), p, p = 'HTV', w, w * 100000, w * 100 from iteracion,
                (values ('MLS', 0.4), ('RAB', 0.3), ('CDF', 0.2), ('HTV', 0.1)) v(p, w) group by p, w");
        }

        private static JObject SubirExcel(HttpClient c, params string[] personas)
        {
            using var p = new ExcelPackage();
            var hoja = p.Workbook.Worksheets.Add("Hoja1");
            var columnas = new[] { "IdPersona", "ImporteGanancias", "ImporteSaldoDDJJGanancias", "ImporteBienesPersonales", "ImporteSaldoDDJJBienes", "ImporteImpuestoCedular", "ImporteSaldoDDJJCedular" };
            for (int col = 0; col < columnas.Length; col++)
            {
                hoja.Cells[1, col + 1].Value = columnas[col];
                for (int fila = 0; fila < personas.Length; fila++)
                    hoja.Cells[fila + 2, col + 1].Value = col == 0 ? personas[fila].ToLower() : (object)(1000 * (fila + 1) + col);
            }
            var archivo = new ByteArrayContent(p.GetAsByteArray());
            archivo.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            var form = new MultipartFormDataContent { { archivo, "file", "borrador.xlsx" } };
            return JObject.Parse(c.PostAsync("/Independiente/ValidarDatosExcelBorradorImpuestos", form).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void BorradorDeImpuestosEstimados()
        {
            Sembrar(10);
            var c = app.Cliente("AFZ");
            Assert.Contains("/Independiente/CargarDataTablaBorradorImpuestos", c.Get("/Independiente/CargarBorradorImpuestosEstimados"));
            Assert.Contains("Héctor Tomás Vidal", System.Net.WebUtility.HtmlDecode(c.Get("/Independiente/CargarDataTablaBorradorImpuestos")));

            Assert.False((bool)SubirExcel(c, "MLS", "RAB", "CDF")["result"]);
            Assert.Contains("no coinciden con la base de datos", c.Alertas());
            var leido = SubirExcel(c, Personas);
            Assert.True((bool)leido["result"]);
            var mls = leido["data"].First(x => (string)x["idPersona"] == "MLS");
            Assert.Equal(6021L, (long)mls["total"]);

            var tabla = c.PostAsync("/Independiente/CargarDataTablaBorradorImpuestos", new FormUrlEncodedContent(new[] {
                new System.Collections.Generic.KeyValuePair<string, string>("data[0].IdPersona", "MLS"),
                new System.Collections.Generic.KeyValuePair<string, string>("data[0].ImporteGanancias", "1234"),
                new System.Collections.Generic.KeyValuePair<string, string>("data[1].IdPersona", "HTV"),
                new System.Collections.Generic.KeyValuePair<string, string>("data[1].SocioEgreso", "true") })).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("value=\"1234\"", tabla);
            Assert.Contains("ExSocios[0].IdPersona", tabla);
            Assert.Contains("value=\"77\"", c.Get("/Independiente/ModalEdicionImpuestosSocio?IdPersona=RAB&Socio=R&ImporteSaldoDDJJBienes=77"));

            Assert.True((bool)c.Post("/Independiente/GuardarBorradorImpuestos",
                ("Socios[0].IdPersona", "MLS"), ("Socios[0].ImporteGanancias", "5000"), ("Socios[0].ImporteSaldoDDJJCedular", "700"),
                ("ExSocios[0].IdPersona", "HTV"), ("ExSocios[0].ImporteBienesPersonales", "300"))["result"]);
            Assert.Equal(5700L, app.Valor<long>("select importe_ganancias + importe_saldo_ddjj_cedular from socio_proceso where id_persona = 'MLS'"));
            Assert.Equal(300L, app.Valor<long>("select importe_bienes_personales from socio_proceso where id_persona = 'HTV'"));
            Assert.Contains("value=\"5000\"", c.Get("/Independiente/CargarDataTablaBorradorImpuestos"));
        }

        private static (string, string)[] Impuestos(int mes) => new[] { ("Mes", mes.ToString()) }
            .Concat(Personas.SelectMany((p, i) => new[] {
                ((i < 3 ? "Socios[" + i : "ExSocios[0") + "].IdPersona", p),
                ((i < 3 ? "Socios[" + i : "ExSocios[0") + "].ImporteGanancias", "1000"),
                ((i < 3 ? "Socios[" + i : "ExSocios[0") + "].DistribucionParcial", (0.4m - 0.1m * i).ToString(System.Globalization.CultureInfo.InvariantCulture)) }))
            .ToArray();

        [Fact]
        public void CargaDeImpuestosEstimadosGeneraLaIteracion()
        {
            Sembrar(10);
            app.Sql("update socio_proceso set importe_ganancias = 100000 where id_persona = 'MLS'");
            var c = app.Cliente("AFZ");
            var vista = c.Get("/Finanzas/CargaImpuestosEstimados");
            Assert.Contains("Socios[1].DistribucionParcial\" value=\"0.3333", vista);
            Assert.Contains("name=\"Mes\"", c.Get("/Finanzas/LlenarComboMes?identif=Mes"));

            Assert.False((bool)c.Post("/Finanzas/GuardarImpuestosEstimados", Impuestos(0))["hasError"]);
            Assert.Contains("Ocurrió un error en el guardado de los impuestos.", c.Alertas());
            Assert.True((bool)c.Post("/Finanzas/GuardarImpuestosEstimados", Impuestos(DateTime.Now.Month))["hasError"]);
            Assert.Equal(11, app.Valor<int>("select id_estado_proceso from proceso"));
            Assert.Equal($"1 1 {DateTime.Now.Month} {DateTime.Now.Year}", app.Valor<string>("select nro_iteracion || ' ' || id_estado_iteracion || ' ' || mes || ' ' || anio from iteracion"));
            Assert.Equal(0.2m, app.Valor<decimal>("select porcentaje from iteracion_socio where id_persona = 'CDF'"));
            Assert.Equal(4, app.Valor<int>("select count(*) from iteracion_socio where id_iteracion = 1"));
            Assert.Equal(1000L, app.Valor<long>("select importe_ganancias from socio_proceso where id_persona = 'MLS'"));
        }

        [Fact]
        public void NuevaIteracionTrasElPagoYFinDeLaDistribucion()
        {
            SembrarIteracion(15, 11, 2024, 100000);
            var c = app.Cliente("AFZ");
            Assert.Contains("no se encuentra en el estado", c.Get("/Finanzas/CargaImpuestosEstimados"));
            app.Sql("update iteracion set id_estado_iteracion = 21");
            Assert.Contains("40,000", c.Get("/Finanzas/CargaImpuestosEstimados"));
            // febrero, en la ventana que empieza en noviembre de 2024, es de 2025
            Assert.True((bool)c.Post("/Finanzas/GuardarImpuestosEstimados", Impuestos(2))["hasError"]);
            Assert.Equal("2 1 2 2025", app.Valor<string>("select nro_iteracion || ' ' || id_estado_iteracion || ' ' || mes || ' ' || anio from iteracion where id_iteracion = 2"));

            app.Sql("update iteracion set importe_bruto = 500000");
            Assert.Contains("Ya se distribuyó la totalidad", System.Net.WebUtility.HtmlDecode(c.Get("/Finanzas/CargaImpuestosEstimados")));
        }

        [Fact]
        public void ValorDeDistribucionDeLaIteracion()
        {
            SembrarIteracion(1, conAnterior: true);
            var c = app.Cliente("AFZ");
            var alta = c.Get("/Finanzas/CargaDeValorDistribucionIteracion");
            Assert.Contains("name=\"Modo\" value=\"ALTA\"", alta);
            Assert.Contains("name=\"TipoCambio\" value=\"950.0000\"", alta);
            Assert.Contains("name=\"Restante\" value=\"900000\"", alta);
            Assert.Contains("data-porcentaje=\"0.4000000000\"", alta);

            (string, string)[] Valor(string modo, string importe, string pesos, string restante) => new[] {
                ("Modo", modo), ("Restante", restante), ("ImporteDistribucionSociosPesos", importe), ("TipoDistribucionPesos", pesos), ("TipoCambio", "1000") };
            Assert.False((bool)c.Post("/Finanzas/GuardarDistribucionIteracion", Valor("ALTA", "900001", "false", "900000"))["hasError"]);
            Assert.Contains("El monto ingresado no debe superar al monto restante", c.Alertas());
            Assert.True((bool)c.Post("/Finanzas/GuardarDistribucionIteracion", Valor("ALTA", "100001", "false", "900000"))["hasError"]);
            Assert.Equal(2, app.Valor<int>("select id_estado_iteracion from iteracion where id_iteracion = 2"));
            Assert.Equal("40000 40", app.Valor<string>("select importe_pesos || ' ' || importe_dolares from iteracion_socio where id_persona = 'MLS' and id_iteracion = 2"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "JPG@empresa.example"));

            app.Sql("update iteracion set id_estado_iteracion = 3 where id_iteracion = 2");
            app.Sql("insert into nota_revision (id_proceso, id_iteracion, etapa, nota) values (1, 2, 'IMPORTES_ITERACION', 'Revisar el monto')");
            var edicion = c.Get("/Finanzas/CargaDeValorDistribucionIteracion");
            Assert.Contains("Revisar el monto", edicion);
            Assert.Contains("name=\"Restante\" value=\"900000\"", edicion);
            Assert.True((bool)c.Post("/Finanzas/GuardarDistribucionIteracion", Valor("EDICION", "200000", "true", "900000"))["hasError"]);
            Assert.Equal("80000 0 2", app.Valor<string>("select s.importe_pesos || ' ' || s.importe_dolares || ' ' || i.id_estado_iteracion from iteracion_socio s join iteracion i using (id_iteracion) where id_persona = 'MLS' and id_iteracion = 2"));
        }

        [Fact]
        public void ValidacionDeImportesDeLaIteracion()
        {
            SembrarIteracion(2);
            var adm = app.Cliente("JPG");
            var vista = adm.Get("/SocioAdm/ValidacionImportesIteracion");
            Assert.Contains("90,000", vista);
            Assert.Contains("AprobarImportesIteracion?enDolares=True", vista);
            Assert.Contains("NotaRevision", adm.Get("/SocioAdm/ModalRechazarImportesIteracion"));

            Assert.False((bool)adm.Post("/SocioAdm/RechazarImportesIteracion", ("NotaRevision", " "))["success"]);
            Assert.True((bool)adm.Post("/SocioAdm/RechazarImportesIteracion", ("NotaRevision", "Monto alto"))["success"]);
            Assert.Equal(3, app.Valor<int>("select id_estado_iteracion from iteracion"));
            Assert.Equal("1 1 Monto alto JPG", app.Valor<string>("select id_proceso || ' ' || id_iteracion || ' ' || nota || ' ' || usuario from nota_revision where etapa = 'IMPORTES_ITERACION'"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "afz@estudio.example"));

            app.Sql("update iteracion set id_estado_iteracion = 2");
            Assert.True((bool)adm.Post("/SocioAdm/AprobarImportesIteracion?enDolares=True")["success"]);
            Assert.Equal(5, app.Valor<int>("select id_estado_iteracion from iteracion"));
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "rrh@estudio.example"));
            app.Sql("update iteracion set id_estado_iteracion = 2");
            Assert.True((bool)adm.Post("/SocioAdm/AprobarImportesIteracion?enDolares=False")["success"]);
            Assert.Equal(4, app.Valor<int>("select id_estado_iteracion from iteracion"));
        }
    }
}
