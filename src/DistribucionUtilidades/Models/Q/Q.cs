/*
 * Small form and query models for user role management, spreadsheet imports of amounts, travel
 * expenses and estimated taxes, tax edits, and initial values split into partners and former
 * partners.
 */
using System.Collections.Generic;
using DistribucionUtilidades.Models.DTO;

namespace DistribucionUtilidades.Models.Q
{
    public class QGestionUsuarios
    {
        public string IdUsuario { get; set; }
        public int IdRol { get; set; }
    }

    public class QImporteExcelSocios
    {
        public string PersonaId { get; set; }
        public long Importe { get; set; }
    }

    public class QGastosViajesExcel
    {
        public string IdPersona { get; set; }
        public long Importe { get; set; }
    }

    public class QBorradorImpuestosEstimadosExcel
    {
        public string IdPersona { get; set; }
        public long ImporteGanancias { get; set; }
        public long ImporteSaldoDDJJGanancias { get; set; }
        public long ImporteBienesPersonales { get; set; }
        public long ImporteSaldoDDJJBienes { get; set; }
        public long ImporteImpuestoCedular { get; set; }
        public long ImporteSaldoDDJJCedular { get; set; }
    }

    /// <summary>
    /// Reuses the six tax columns of the spreadsheet row and adds the display name and the
    /// SocioEgreso flag.
    /// </summary>
    public class QEdicionImpuestosBorrador : QBorradorImpuestosEstimadosExcel
    {
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
    }

    /// <summary>
    /// EsSocio is a string here, not a bool like the SocioEgreso flag in other rows.
    /// </summary>
    public class QEdicionImpuestosRetenciones
    {
        public string IdSocio { get; set; }
        public string EsSocio { get; set; }
        public long Impuestos { get; set; }
        public long Retenciones { get; set; }
    }

    /// <summary>
    /// Both lists start empty, so code can add rows without a null check.
    /// </summary>
    public class QValoresIniciales
    {
        public List<SocioImporteDTO> Socios { get; set; } = new List<SocioImporteDTO>();
        public List<SocioImporteDTO> ExSocios { get; set; } = new List<SocioImporteDTO>();
    }
}
