/*
 * Sets up the shared environment for the integration tests. It creates a fresh PostgreSQL database
 * loaded with the schema and seed scripts, starts a local netDumbster SMTP server on a free port,
 * and builds a WebApplicationFactory whose configuration points both connection strings and the
 * mail port at them. Cliente derives one host per user's initials with AppSettings:DEBUG_USER set
 * and caches it, so later calls and Configurar reach the same running program. Tests call
 * Reiniciar in their constructors, and Dispose tears everything down and drops the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    // One test database (schema + stubs' data, Mecanus balances in the same database) and one SMTP stand-in per run.
    public class AppFixture : IDisposable
    {
        /// <summary>
        /// Server part of every connection string; ConnectionString appends the test database, and
        /// creation and the final drop use the postgres maintenance database instead.
        /// </summary>
        private const string Servidor = "Host=127.0.0.1;Username=du;Password=du;";
        /// <summary>
        /// An eight-hex-digit random suffix keeps each run's database name distinct.
        /// </summary>
        private readonly string baseDatos = "du_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly WebApplicationFactory<Startup> factory;
        /// <summary>
        /// One derived factory per user's initials; GetOrAdd on the concurrent dictionary builds it
        /// only on first use.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebApplicationFactory<Startup>> porUsuario = new ConcurrentDictionary<string, WebApplicationFactory<Startup>>();
        public SimpleSmtpServer Smtp { get; }
        public string ConnectionString => Servidor + "Database=" + baseDatos;

        public AppFixture()
        {
            // Goes five folders up from the test output directory to the repository root, which
            // the SQL script paths below are relative to.
            string raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            // The new database cannot be the connection target yet, so it is created from the
            // postgres database.
            using (var cn = new NpgsqlConnection(Servidor + "Database=postgres"))
                cn.Execute("create database " + baseDatos);
            // The three scripts are joined and run as one batch, schema first so the seed inserts
            // find their tables.
            using (var cn = new NpgsqlConnection(ConnectionString))
                cn.Execute(string.Join("\n", new[] { "src/DistribucionUtilidades/Sql/schema.sql", "stubs/personal.sql", "stubs/mecanus.sql" }
                    .Select(f => File.ReadAllText(Path.Combine(raiz, f)))));
            // Binding port 0 lets the OS pick a free port; the listener is stopped at once so the
            // SMTP server can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Smtp = SimpleSmtpServer.Start(puerto);
            factory = new WebApplicationFactory<Startup>().WithWebHostBuilder(b =>
            {
                b.UseEnvironment("Development");
                // Both connection strings point at the same test database, and the mail port
                // points at the local SMTP server; these in-memory values are added after the
                // app's own sources and so override them.
                b.ConfigureAppConfiguration((ctx, c) => c.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["ConnectionStrings:DistribucionUtilidades"] = ConnectionString,
                    ["ConnectionStrings:Mecanus"] = ConnectionString,
                    ["EmailsSettings:PORT"] = puerto.ToString()
                }));
            });
        }

        // A signed-in browser of the user with these initials (cookies kept).
        public HttpClient Cliente(string iniciales)
        {
            // Layers DEBUG_USER on the base factory for these initials; a second Cliente call for
            // the same user opens a new client on the cached host.
            var f = porUsuario.GetOrAdd(iniciales, i => factory.WithWebHostBuilder(b =>
                b.ConfigureAppConfiguration((ctx, c) => c.AddInMemoryCollection(new Dictionary<string, string> { ["AppSettings:DEBUG_USER"] = i }))));
            var cliente = f.CreateClient();
            // This first request to "/" signs the user in, and the client keeps the resulting
            // cookies.
            cliente.GetAsync("/").GetAwaiter().GetResult();
            return cliente;
        }

        // Changes a setting of the user's running program.
        public void Configurar(string iniciales, string clave, string valor) => porUsuario[iniciales].Services.GetRequiredService<IConfiguration>()[clave] = valor;

        /// <summary>
        /// Runs statements on a short-lived connection and returns Dapper's affected-row count;
        /// several statements separated by semicolons can go in one call.
        /// </summary>
        public int Sql(string sql, object param = null)
        {
            using var cn = new NpgsqlConnection(ConnectionString);
            return cn.Execute(sql, param);
        }

        /// <summary>
        /// Returns the first column of the first row converted to T.
        /// </summary>
        public T Valor<T>(string sql, object param = null)
        {
            using var cn = new NpgsqlConnection(ConnectionString);
            return cn.ExecuteScalar<T>(sql, param);
        }

        // Empties the program's tables (the staff directory and Mecanus stay) and the mailbox.
        public void Reiniciar()
        {
            // restart identity resets the serial ids, so each test's first process, iteration and
            // account rows get id 1 again, which the tests' hard-coded ids rely on; cascade also
            // empties tables that reference these.
            Sql(@"truncate usuario_rol, proceso, nota_revision, socio_proceso, iteracion, iteracion_socio, impuesto_real,
                  info_cuenta_tordevik, info_cuenta_socio restart identity cascade");
            Smtp.ClearReceivedEmail();
        }

        public void Dispose()
        {
            // Hosts are disposed and pools cleared before the drop, so no pooled connection keeps
            // the database in use; with (force) ends any that remain.
            Smtp.Stop();
            factory.Dispose();
            foreach (var f in porUsuario.Values) f.Dispose();
            NpgsqlConnection.ClearAllPools();
            using var cn = new NpgsqlConnection(Servidor + "Database=postgres");
            cn.Execute("drop database if exists " + baseDatos + " with (force)");
        }
    }

    /// <summary>
    /// Every class marked [Collection("App")] shares this one AppFixture, and xUnit runs those
    /// classes one after another, which the shared tables and mailbox need.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// Synchronous request helpers that block on each call.
    /// </summary>
    public static class Http
    {
        // Posts form fields the way site.js does and returns the JSON answer.
        public static JObject Post(this HttpClient c, string url, params (string, string)[] campos)
        {
            // Fields are sent URL-encoded in the given order, so a repeated name is sent twice; a
            // body that is not JSON makes JObject.Parse throw.
            var r = c.PostAsync(url, new FormUrlEncodedContent(campos.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)))).GetAwaiter().GetResult();
            return JObject.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, so a failing page fails the test.
        /// </summary>
        public static string Get(this HttpClient c, string url) => c.GetStringAsync(url).GetAwaiter().GetResult();

        /// <summary>
        /// HTML-decodes the alerts fragment so accented messages can be matched as plain text.
        /// </summary>
        public static string Alertas(this HttpClient c) => WebUtility.HtmlDecode(c.Get("/Home/CargarAlertas"));
    }
}
