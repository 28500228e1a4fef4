/*
 * Plain data carriers for the payment side of the distribution: per-partner distribution amounts,
 * payment lines with bank keys, account details, owed payments, payment queries, receipt data,
 * report rows and accounting rows. Money is held in long, so every amount is a whole number. Month
 * is an int in most classes that carry it, while ConsultaPagoDTO holds month and payment date as
 * ready-made strings. No class validates or computes anything, so any link between gross,
 * expenses, withholdings and net amounts is kept by the code that fills them.
 */
using System;

namespace DistribucionUtilidades.Models.DTO
{
    public class DistribucionDTO
    {
        public string IdPersona { get; set; }
        public bool SocioEgreso { get; set; }
        public string Email { get; set; }
        public bool PagoEnPesos { get; set; }
        public long ImporteBruto { get; set; }
        public long GastosViajes { get; set; }
        public long Retenciones { get; set; }
        public long Descuentos { get; set; }
        /// <summary>
        /// Unlike the other amounts here, Importe is nullable, so an unset value stays null instead
        /// of reading as zero.
        /// </summary>
        public long? Importe { get; set; }
    }

    public class PagoSocioDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool PagoEnPesos { get; set; }
        public long Importe { get; set; }
        public string Cbu { get; set; }
    }

    public class InfoCuentaSocioDTO
    {
        public string NombreApellido { get; set; }
        public long Cuil { get; set; }
        /// <summary>
        /// TipoDeCuenta is a bool here, while InformacionSocioDTO holds the account type as an int
        /// id plus a text name; converting between the two is left to callers.
        /// </summary>
        public bool TipoDeCuenta { get; set; }
        public string Cbu { get; set; }
        public long Importe { get; set; }
    }

    /// <summary>
    /// Every field is non-nullable, so a value never set reads as zero, or as DateTime.MinValue for
    /// FechaPago.
    /// </summary>
    public class InfoCuentaTordevikDTO
    {
        public long NroConvenio { get; set; }
        public long Cuit { get; set; }
        public int TipoCuenta { get; set; }
        public long NroCuenta { get; set; }
        public int CodigoConcepto { get; set; }
        public DateTime FechaPago { get; set; }
    }

    /// <summary>
    /// Holds the same account fields as the class above, but nullable, without a payment date and
    /// with a Modo string; fields left unfilled stay null instead of defaulting to zero.
    /// </summary>
    public class InformacionTordevikDTO
    {
        public string Modo { get; set; }
        public long? NroConvenio { get; set; }
        public long? Cuit { get; set; }
        public int? TipoCuenta { get; set; }
        public long? NroCuenta { get; set; }
        public int? CodigoConcepto { get; set; }
    }

    /// <summary>
    /// IdInfoCuentaSocio is a non-nullable int, so an absent value reads as 0, while Cuil,
    /// IdTipoCuenta and IdBanco are nullable and the last two are paired with their display text.
    /// </summary>
    public class InformacionSocioDTO
    {
        public string Modo { get; set; }
        public int IdInfoCuentaSocio { get; set; }
        public string IdUsuario { get; set; }
        public string Nombre { get; set; }
        public string Email { get; set; }
        public long? Cuil { get; set; }
        public int? IdTipoCuenta { get; set; }
        public string TipoCuenta { get; set; }
        public int? IdBanco { get; set; }
        public string Banco { get; set; }
        public string Cbu { get; set; }
    }

    public class PagoAdeudadoDTO
    {
        public int IdImportePagoSocios { get; set; }
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public int NroIteracion { get; set; }
        public int Mes { get; set; }
        public int Anio { get; set; }
        public long Importe { get; set; }
    }

    /// <summary>
    /// Mes and FechaPago are strings here, so any date or month formatting happens before this
    /// object is filled.
    /// </summary>
    public class ConsultaPagoDTO
    {
        public int IdIteracion { get; set; }
        public string Mes { get; set; }
        public string FechaPago { get; set; }
        public bool PagoEnPesos { get; set; }
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public long Importe { get; set; }
    }

    /// <summary>
    /// Carries IdIteracion and NroIteracion as two separate ints, together with the Firmado flag
    /// and the net amount.
    /// </summary>
    public class InfoGeneralDescargaReciboDTO
    {
        public int IdImportePagoSocios { get; set; }
        public string IdPersona { get; set; }
        public int IdIteracion { get; set; }
        public int NroIteracion { get; set; }
        public int Mes { get; set; }
        public int Anio { get; set; }
        public bool PagoEnPesos { get; set; }
        public long ImporteNeto { get; set; }
        public bool Firmado { get; set; }
    }

    /// <summary>
    /// Holds the receipt amount breakdown, ImporteString for the amount as text, and the Path and
    /// NombrePdf strings; FechaPago is nullable, so a receipt can be filled before a payment date
    /// exists.
    /// </summary>
    public class InfoReciboSocioDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public int EjercicioDesde { get; set; }
        public int Mes { get; set; }
        public int Anio { get; set; }
        public DateTime? FechaPago { get; set; }
        public bool PagoEnPesos { get; set; }
        public long ImporteBruto { get; set; }
        public long GastosViajes { get; set; }
        public long Retenciones { get; set; }
        public long Descuentos { get; set; }
        public long ImporteNeto { get; set; }
        public string ImporteString { get; set; }
        public string Path { get; set; }
        public string NombrePdf { get; set; }
    }

    /// <summary>
    /// Adds a payment record id to the inherited Password, so a single posted object carries both.
    /// </summary>
    public class LogInDTO : LogIn
    {
        public int IdImportePagoSocios { get; set; }
    }

    /// <summary>
    /// Reporting row with gross, travel, withholding and net amounts; unlike DistribucionDTO, it
    /// has no Descuentos column.
    /// </summary>
    public class ReporteDistribucionDTO
    {
        public string IdPersona { get; set; }
        public string Socio { get; set; }
        public bool SocioEgreso { get; set; }
        public int NroIteracion { get; set; }
        public int Mes { get; set; }
        public bool PagoEnPesos { get; set; }
        public long ImporteBruto { get; set; }
        public long GastosViajes { get; set; }
        public long Retenciones { get; set; }
        public long ImporteNeto { get; set; }
    }

    /// <summary>
    /// Accounting row identified by the partner's display name and department, not by an id.
    /// </summary>
    public class InformacionContableDTO
    {
        public string Socio { get; set; }
        public string Departamento { get; set; }
        public bool ExSocio { get; set; }
        public long DistribucionBruta { get; set; }
        public long GastosDeViaje { get; set; }
        public long Retenciones { get; set; }
        public long DistribucionNeta { get; set; }
    }
}
