/*
 * Login form model that carries only the password; LogInDTO extends it.
 */
namespace DistribucionUtilidades.Models
{
    public class LogIn
    {
        public string Password { get; set; }
    }
}
