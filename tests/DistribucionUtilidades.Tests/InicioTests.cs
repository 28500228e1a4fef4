/*
 * Checks the home page and user administration. Each role sees its own menu, unknown initials are
 * turned away, and the administrator grants and removes roles. The test pages send mail both
 * through the fixture's SMTP capture and through a server on port 25.
 */
using System.Linq;
using System.Net;
using netDumbster.smtp;
using Xunit;

namespace DistribucionUtilidades.Tests
{
    [Collection("App")]
    public class InicioTests
    {
        private readonly AppFixture app;

        public InicioTests(AppFixture app)
        {
            this.app = app;
            app.Reiniciar();
        }

        [Fact]
        public void CadaRolVeSuMenu()
        {
            app.Sql("insert into usuario_rol (iniciales, id_rol) values ('AFZ', 2), ('RRH', 3)");
            // JPG gets the administrator menu without a usuario_rol row, as the empty table at the
            // end of GestionDeRoles also shows.
            Assert.Contains("/SocioAdm/GestionUsuarios", app.Cliente("JPG").Get("/"));
            Assert.Contains("/Finanzas/CargaDeImportes", app.Cliente("AFZ").Get("/"));
            Assert.Contains("/RRHH/CargaBonosYRetiros", app.Cliente("RRH").Get("/"));
            // A partner's page must not carry finance links.
            var socio = WebUtility.HtmlDecode(app.Cliente("MLS").Get("/"));
            Assert.Contains("/Independiente/CargaDescargaRecibos", socio);
            Assert.DoesNotContain("/Finanzas/CargaDeImportes", socio);
        }

        [Fact]
        public void UsuarioFueraDelPadronNoIngresa()
        {
            var c = app.Cliente("ZZZ");
            // Without a user, the page lacks the data-load markup and an alert explains why.
            Assert.DoesNotContain("data-load", c.Get("/"));
            Assert.Contains("Usted no tiene usuario para ingresar al sistema.", c.Alertas());
        }

        [Fact]
        public void GestionDeRoles()
        {
            var adm = app.Cliente("JPG");
            // A partial, accented search term finds GLP.
            Assert.Contains("GLP", adm.Get("/SocioAdm/LlenarComboPersonas?q=lóp"));
            Assert.Contains("Finanzas", adm.Get("/SocioAdm/LlenarComboRoles?identif=IdRol"));
            Assert.True((bool)adm.Post("/SocioAdm/AltaRolUsuario", ("IdUsuario", "GLP"), ("IdRol", "2"))["success"]);
            // A user holds at most one role, so a second grant is refused.
            Assert.False((bool)adm.Post("/SocioAdm/AltaRolUsuario", ("IdUsuario", "GLP"), ("IdRol", "3"))["success"]);
            Assert.Contains("El usuario ya tiene un rol asignado.", adm.Alertas());
            Assert.Contains("/Finanzas/CargaDeImportes", app.Cliente("GLP").Get("/"));
            var grilla = adm.Get("/SocioAdm/LlenarJSONGrillaUsuarios");
            Assert.Contains("Gustavo López", grilla);
            int id = app.Valor<int>("select id_usuario from usuario_rol where iniciales = 'GLP'");
            // Deletion is by the numeric id_usuario read from the table, and it leaves usuario_rol
            // empty.
            Assert.True((bool)adm.Post("/SocioAdm/DeleteRegistro", ("IdUsuario", id.ToString()))["success"]);
            Assert.Equal(0, app.Valor<int>("select count(*) from usuario_rol"));
        }

        [Fact]
        public void PaginasDePruebaDeMail()
        {
            var c = app.Cliente("RRH");
            c.Get("/Test/Mail");
            Assert.Equal("Envío de email correcto.", c.Get("/RRHH/TestEmailSocio"));
            // Both test pages together leave two messages in the fixture's capture.
            Assert.Equal(2, app.Smtp.ReceivedEmailCount);
            Assert.Contains(app.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.ToString().Contains("destinatario@correo.example")));
            Assert.False(string.IsNullOrEmpty(c.Get("/Test/ContentPath")));
            // SendEmail goes to port 25, so a separate capture server listens there for this call
            // and is disposed when the test ends.
            using var smtp25 = SimpleSmtpServer.Start(25);
            Assert.Equal("Envío de email correcto.", c.Get("/RRHH/SendEmail"));
            Assert.Equal(1, smtp25.ReceivedEmailCount);
        }
    }
}
