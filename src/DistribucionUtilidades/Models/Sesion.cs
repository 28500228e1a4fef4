/*
 * Per-user session state: user id, admin, partner and role flags, the current process, its list of
 * iterations and the selected iteration; Iteraciones starts as an empty list.
 */
using System.Collections.Generic;
using DistribucionUtilidades.Models.DTO;

namespace DistribucionUtilidades.Models
{
    public class Sesion
    {
        public string UserID { get; set; }
        public bool EsAdmin { get; set; }
        public int? Rol { get; set; }
        public string Interno { get; set; }
        public bool EsSocio { get; set; }
        public int Success { get; set; }
        public ProcesoDTO Proceso { get; set; }
        public List<IteracionDTO> Iteraciones { get; set; } = new List<IteracionDTO>();
        public IteracionDTO Iteracion { get; set; }
    }
}
