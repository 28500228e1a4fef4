/*
 * User record holding initials, name, contact data, a partner flag and a nullable role number.
 */
namespace DistribucionUtilidades.Models.EN
{
    public class Usuario
    {
        public string Iniciales { get; set; }
        public string Nombre { get; set; }
        public string Email { get; set; }
        public string Telefono { get; set; }
        public bool FlagSocio { get; set; }
        public int? Rol { get; set; }
    }
}
