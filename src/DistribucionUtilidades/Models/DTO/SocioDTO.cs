/*
 * Per-partner rows for each stage of the distribution: base amounts, editable amounts with
 * percentages, tax estimates, iteration splits in pesos and dollars, travel expenses, adjustments,
 * progress, actual taxes and tax payment plans. Most rows identify the partner by a string id, the
 * display name Socio and a SocioEgreso or ExSocio flag. Amounts are whole numbers in long, and
 * only the percentages, DistribucionParcial and Saldo are decimal.
 */
using System.Collections.Generic;

namespace DistribucionUtilidades.Models.DTO
{
    /// <summary>
    /// Names the partner id PersonaId, not the IdPersona used by most other rows, so mapping code
    /// has to match this name.
    /// </summary>
    public class SocioImporteBaseDTO
    {
        public string PersonaId { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public long Importe { get; set; }
        public long Retiro { get; set; }
        public long Bono { get; set; }
        public long Impuestos { get; set; }
        public long Retenciones { get; set; }
        public long AjusteEjercicioAnterior { get; set; }
        public long SaldoInicial { get; set; }
    }

    /// <summary>
    /// Extends the base amounts with a nullable percentage, second Impuestos and Retenciones values
    /// suffixed M, and SaldoInicialModif, which stays null when no modified opening balance is
    /// given.
    /// </summary>
    public class SocioImporteDTO : SocioImporteBaseDTO
    {
        public decimal? Porcentaje { get; set; }
        public long ImpuestosM { get; set; }
        public long RetencionesM { get; set; }
        public long? SaldoInicialModif { get; set; }
    }

    public class SocioInfoDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool ExSocio { get; set; }
    }

    public class UsuarioDTO
    {
        public int IdUsuario { get; set; }
        public string Iniciales { get; set; }
        public string Nombre { get; set; }
        public string Rol { get; set; }
    }

    /// <summary>
    /// Saldo is decimal rather than long like the other amounts, so it can hold fractional values.
    /// </summary>
    public class DatosMecanusDTO
    {
        public string Cuenta { get; set; }
        public decimal Saldo { get; set; }
    }

    public class AvanceDistribucionDTO
    {
        public long TotalSociosIteraciones { get; set; }
        public long TotalSociosEjercicio { get; set; }
    }

    /// <summary>
    /// Tax columns per partner, each estimate paired with its DDJJ balance, plus stored Total,
    /// DistribucionTotal and SaldoParcial values; DistribucionParcial is the only decimal among
    /// them.
    /// </summary>
    public class SocioImpuestosDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public long SaldoInicial { get; set; }
        public long ImporteGanancias { get; set; }
        public long ImporteSaldoDDJJGanancias { get; set; }
        public long ImporteBienesPersonales { get; set; }
        public long ImporteSaldoDDJJBienes { get; set; }
        public long ImporteImpuestoCedular { get; set; }
        public long ImporteSaldoDDJJCedular { get; set; }
        public long Total { get; set; }
        public long DistribucionTotal { get; set; }
        public long SaldoParcial { get; set; }
        public decimal DistribucionParcial { get; set; }
    }

    /// <summary>
    /// Carries both IdPersona and PersonaId as independent properties, so setting one does not set
    /// the other; Porcentaje is non-nullable here, unlike in SocioImporteDTO.
    /// </summary>
    public class SocioDistribucionIteracionDTO
    {
        public string IdPersona { get; set; }
        public string PersonaId { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public decimal Porcentaje { get; set; }
        public long ImportePesos { get; set; }
        public long ImporteDolares { get; set; }
        public long GastosViajesPesos { get; set; }
        public long RetencionesPesos { get; set; }
        public long RetencionesDolares { get; set; }
        public long ImporteFinal { get; set; }
    }

    public class SocioGastoViajeDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public long Importe { get; set; }
    }

    /// <summary>
    /// Flat adjustment record with its own IdAjuste and review note; AjusteEjercicio below instead
    /// extends the full progress row.
    /// </summary>
    public class AjusteEjercicioDTO
    {
        public int IdAjuste { get; set; }
        public string NotaRevision { get; set; }
        public string IdPersona { get; set; }
        public long Ajuste { get; set; }
        public string Observaciones { get; set; }
    }

    /// <summary>
    /// Progress row per partner: accumulated taxes with their DDJJ balances, the opening balance
    /// and the distributed amount.
    /// </summary>
    public class AvanceDistribucion
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public long Ganancias { get; set; }
        public long BienesPersonales { get; set; }
        public long SaldoDDJJGanancias { get; set; }
        public long SaldoDDJJBienes { get; set; }
        public long SaldoDDJJCedular { get; set; }
        public long ImpuestoCedular { get; set; }
        public long SaldoInicial { get; set; }
        public long ImporteDistribucion { get; set; }
    }

    /// <summary>
    /// Inherits every AvanceDistribucion column and adds the adjustment amount and a note, so one
    /// object shows the adjustment next to the partner's totals.
    /// </summary>
    public class AjusteEjercicio : AvanceDistribucion
    {
        public long Ajuste { get; set; }
        public string Observaciones { get; set; }
    }

    public class ConsultaImpuestosRealesDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public long Ganancias { get; set; }
        public long BienesPersonales { get; set; }
        public long SaldoDDJJGanancias { get; set; }
        public long SaldoDDJJBienes { get; set; }
        public long SaldoDDJJCedular { get; set; }
        public long ImpuestoCedular { get; set; }
        public long ImporteTotal { get; set; }
    }

    /// <summary>
    /// Monthly actual-tax row: Mes gives the month, and ImporteTotal is a stored value, not
    /// computed from the other columns.
    /// </summary>
    public class ImpuestosRealesSocioDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public int Mes { get; set; }
        public long Ganancias { get; set; }
        public long SaldoDDJJGanancias { get; set; }
        public long BienesPersonales { get; set; }
        public long SaldoDDJJBienes { get; set; }
        public long ImpuestoCedular { get; set; }
        public long SaldoImpuestoCedular { get; set; }
        public long ImporteTotal { get; set; }
    }

    /// <summary>
    /// Five numbered columns per tax, suffixed _C1 to _C5, for both Ganancias and Bienes.
    /// </summary>
    public class PlanPagosImpuestosDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public long Ganancias_C1 { get; set; }
        public long Ganancias_C2 { get; set; }
        public long Ganancias_C3 { get; set; }
        public long Ganancias_C4 { get; set; }
        public long Ganancias_C5 { get; set; }
        public long Bienes_C1 { get; set; }
        public long Bienes_C2 { get; set; }
        public long Bienes_C3 { get; set; }
        public long Bienes_C4 { get; set; }
        public long Bienes_C5 { get; set; }
    }
}
