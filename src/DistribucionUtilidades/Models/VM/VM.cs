/*
 * View models for the distribution screens. Many pair a Socios list with an ExSocios list, and
 * every list property starts as an empty list so a view can loop over it without a null check.
 * Totals sit in separate long or decimal properties that the caller sets, since no class here
 * computes them. Several carry Modo and NotaRevision strings next to the data, and IteracionVM
 * gives month, amount, iteration number, mode and note to the per-iteration screens that derive
 * from it.
 */
using System;
using System.Collections.Generic;
using DistribucionUtilidades.Models.DTO;

namespace DistribucionUtilidades.Models.VM
{
    /// <summary>
    /// Amount entry screen: IdImporteProceso identifies the record, Ejercicio is text, and
    /// TotalSocios and TotalExSocios are set by the caller, not summed from the lists.
    /// </summary>
    public class CargaDeImportesVM
    {
        public string Modo { get; set; }
        public int IdImporteProceso { get; set; }
        public string Ejercicio { get; set; }
        public string NotaRevision { get; set; }
        public long TotalSocios { get; set; }
        public long TotalExSocios { get; set; }
        public List<SocioImporteDTO> Socios { get; set; } = new List<SocioImporteDTO>();
        public List<SocioImporteDTO> ExSocios { get; set; } = new List<SocioImporteDTO>();
    }

    /// <summary>
    /// Same rows and totals as CargaDeImportesVM, but without a mode, id, period or review note.
    /// </summary>
    public class ValidacionImportesVM
    {
        public long TotalSocios { get; set; }
        public long TotalExSocios { get; set; }
        public List<SocioImporteDTO> Socios { get; set; } = new List<SocioImporteDTO>();
        public List<SocioImporteDTO> ExSocios { get; set; } = new List<SocioImporteDTO>();
    }

    /// <summary>
    /// Holds the rows plus Modo and NotaRevision, but no totals.
    /// </summary>
    public class ValidacionCalculosInicialesVM
    {
        public string Modo { get; set; }
        public string NotaRevision { get; set; }
        public List<SocioImporteDTO> Socios { get; set; } = new List<SocioImporteDTO>();
        public List<SocioImporteDTO> ExSocios { get; set; } = new List<SocioImporteDTO>();
    }

    /// <summary>
    /// Uses the base SocioImporteBaseDTO rows, without percentages or M columns, and holds for each
    /// amount column a Socios total, an ExSocios total and a SumaTotal; all are plain settable
    /// values, and nothing here computes or checks them.
    /// </summary>
    public class ValidacionADMCalculosInicialesVM
    {
        public List<SocioImporteBaseDTO> Socios { get; set; } = new List<SocioImporteBaseDTO>();
        public List<SocioImporteBaseDTO> ExSocios { get; set; } = new List<SocioImporteBaseDTO>();
        public long TotalSocios { get; set; }
        public long TotalExSocios { get; set; }
        public long TotalRetirosSocios { get; set; }
        public long TotalRetirosExSocios { get; set; }
        public long TotalBonosSocios { get; set; }
        public long TotalBonosExSocios { get; set; }
        public long TotalImpuestosSocios { get; set; }
        public long TotalImpuestosExSocios { get; set; }
        public long TotalRetencionesSocios { get; set; }
        public long TotalRetencionesExSocios { get; set; }
        public long TotalAjustesEJAnteriorSocios { get; set; }
        public long TotalAjustesEJAnteriorExSocios { get; set; }
        public long TotalSaldoInicialSocios { get; set; }
        public long TotalSaldoInicialExSocios { get; set; }
        public long SumaTotalSocios { get; set; }
        public long SumaTotalRetiros { get; set; }
        public long SumaTotalBonos { get; set; }
        public long SumaTotalImpuestos { get; set; }
        public long SumaTotalRetenciones { get; set; }
        public long SumaTotalAjustesEJAnterior { get; set; }
        public long SumaTotalSaldoInicial { get; set; }
    }

    /// <summary>
    /// Carries only Modo and NotaRevision, with no rows.
    /// </summary>
    public class CargaBonosYRetirosVM
    {
        public string Modo { get; set; }
        public string NotaRevision { get; set; }
    }

    /// <summary>
    /// Mes gives the month that the SocioImpuestosDTO rows belong to.
    /// </summary>
    public class CargaImpuestosEstimadosVM
    {
        public int Mes { get; set; }
        public List<SocioImpuestosDTO> Socios { get; set; } = new List<SocioImpuestosDTO>();
        public List<SocioImpuestosDTO> ExSocios { get; set; } = new List<SocioImpuestosDTO>();
    }

    public class ImpuestosEstimadosSociosVM
    {
        public List<SocioImpuestosDTO> Socios { get; set; } = new List<SocioImpuestosDTO>();
        public List<SocioImpuestosDTO> ExSocios { get; set; } = new List<SocioImpuestosDTO>();
    }

    /// <summary>
    /// Iteration value entry: TipoCambio is decimal, TipoDistribucionPesos is the currency flag,
    /// and Restante and ImporteDistribucionSociosPesos are whole-number amounts supplied by the
    /// caller.
    /// </summary>
    public class CargaDeValorDistribucionIteracionVM
    {
        public string Modo { get; set; }
        public int IdDistribucionIteracion { get; set; }
        public decimal TipoCambio { get; set; }
        public bool TipoDistribucionPesos { get; set; }
        public long Restante { get; set; }
        public long ImporteDistribucionSociosPesos { get; set; }
        public string NotaRevision { get; set; }
        public List<SocioDistribucionIteracionDTO> Socios { get; set; } = new List<SocioDistribucionIteracionDTO>();
        public List<SocioDistribucionIteracionDTO> ExSocios { get; set; } = new List<SocioDistribucionIteracionDTO>();
    }

    /// <summary>
    /// Holds pesos, dollars and percentage totals for Socios, ExSocios and the general sum;
    /// enDolares starts in lowercase, like enPesos in other models.
    /// </summary>
    public class ValidacionImportesIteracionVM
    {
        public bool enDolares { get; set; }
        public List<SocioDistribucionIteracionDTO> Socios { get; set; } = new List<SocioDistribucionIteracionDTO>();
        public List<SocioDistribucionIteracionDTO> ExSocios { get; set; } = new List<SocioDistribucionIteracionDTO>();
        public long TotalSociosPesos { get; set; }
        public long TotalSociosDolares { get; set; }
        public decimal TotalSociosPorcentaje { get; set; }
        public long TotalExSociosPesos { get; set; }
        public long TotalExSociosDolares { get; set; }
        public decimal TotalExSociosPorcentaje { get; set; }
        public long TotalGeneralPesos { get; set; }
        public long TotalGeneralDolares { get; set; }
        public decimal TotalGeneralPorcentaje { get; set; }
    }

    /// <summary>
    /// Keeps ListaOriginal next to the Socios and ExSocios split and, for each group and for the
    /// general sum, a percentage plus final, partial, expenses and withholding totals.
    /// </summary>
    public class ValidacionDistribucionIteracionVM
    {
        public bool enPesos { get; set; }
        public List<SocioDistribucionIteracionDTO> ListaOriginal { get; set; } = new List<SocioDistribucionIteracionDTO>();
        public List<SocioDistribucionIteracionDTO> Socios { get; set; } = new List<SocioDistribucionIteracionDTO>();
        public List<SocioDistribucionIteracionDTO> ExSocios { get; set; } = new List<SocioDistribucionIteracionDTO>();
        public decimal TotalSociosPorcentaje { get; set; }
        public decimal TotalExSociosPorcentaje { get; set; }
        public decimal TotalGeneralPorcentaje { get; set; }
        public long TotalSociosFinal { get; set; }
        public long TotalExSociosFinal { get; set; }
        public long TotalGeneralFinal { get; set; }
        public long TotalSociosParcial { get; set; }
        public long TotalSociosGastos { get; set; }
        public long TotalSociosRetenciones { get; set; }
        public long TotalExSociosParcial { get; set; }
        public long TotalExSociosGastos { get; set; }
        public long TotalExSociosRetenciones { get; set; }
        public long TotalGeneralParcial { get; set; }
        public long TotalGeneralGastos { get; set; }
        public long TotalGeneralRetenciones { get; set; }
    }

    /// <summary>
    /// Uses AjusteEjercicio rows, so each entry shows the adjustment beside the partner's progress
    /// columns; the lists are named AjustesSocios and AjustesExSocios, not Socios and ExSocios, and
    /// views must match those names.
    /// </summary>
    public class CargaAjustesEjercicioVM
    {
        public string Modo { get; set; }
        public int IdAjuste { get; set; }
        public string NotaRevision { get; set; }
        public List<AjusteEjercicio> AjustesSocios { get; set; } = new List<AjusteEjercicio>();
        public List<AjusteEjercicio> AjustesExSocios { get; set; } = new List<AjusteEjercicio>();
    }

    /// <summary>
    /// Only the two adjustment lists, with no mode or note.
    /// </summary>
    public class ValidacionAjusteEjercicioVM
    {
        public List<AjusteEjercicio> AjustesSocios { get; set; } = new List<AjusteEjercicio>();
        public List<AjusteEjercicio> AjustesExSocios { get; set; } = new List<AjusteEjercicio>();
    }

    /// <summary>
    /// Base for the per-iteration screens; MesIteracion is text and MontoDistribucion is a
    /// whole-number amount.
    /// </summary>
    public class IteracionVM
    {
        public string MesIteracion { get; set; }
        public long MontoDistribucion { get; set; }
        public int NroIteracion { get; set; }
        public string Modo { get; set; }
        public string NotaRevision { get; set; }
    }

    /// <summary>
    /// Lists travel expenses for Socios only, with no ExSocios list.
    /// </summary>
    public class CargaDeGastosVM : IteracionVM
    {
        public List<SocioGastoViajeDTO> Socios { get; set; } = new List<SocioGastoViajeDTO>();
    }

    /// <summary>
    /// Holds only an ExSocios list, with the enPesos flag and two ExSocios totals.
    /// </summary>
    public class CargaDeRetencionesVM : IteracionVM
    {
        public bool enPesos { get; set; }
        public List<SocioImporteDTO> ExSocios { get; set; } = new List<SocioImporteDTO>();
        public long TotalExSocios { get; set; }
        public long TotalImportesExSocios { get; set; }
    }

    /// <summary>
    /// Declares no members of its own, so it carries exactly the IteracionVM fields.
    /// </summary>
    public class CargaFechaPagoVM : IteracionVM
    {
    }

    /// <summary>
    /// NroConstanciaPago is nullable, so it can be left empty, and it sits beside a MotivoOmision
    /// string.
    /// </summary>
    public class CargaNroConstanciaPagoVM : IteracionVM
    {
        public int IdIteracion { get; set; }
        public long? NroConstanciaPago { get; set; }
        public string MotivoOmision { get; set; }
    }

    /// <summary>
    /// Adds the iteration id, the currency flag and PagoSocioDTO rows that hold Cbu and amount per
    /// partner.
    /// </summary>
    public class CargaGeneracionDocsPagosVM : IteracionVM
    {
        public int IdIteracion { get; set; }
        public bool EsPagoEnPesos { get; set; }
        public List<PagoSocioDTO> Socios { get; set; } = new List<PagoSocioDTO>();
    }

    /// <summary>
    /// Property names are lowercase; item and proceso are not initialized, so they stay null until
    /// set, and fecha defaults to DateTime.MinValue.
    /// </summary>
    public class EmailSocioVM
    {
        public DistribucionDTO item { get; set; }
        public DateTime fecha { get; set; }
        public ProcesoDTO proceso { get; set; }
    }

    /// <summary>
    /// Carries only Modo.
    /// </summary>
    public class CargaInformacionCuentaVM
    {
        public string Modo { get; set; }
    }

    /// <summary>
    /// Declares no members.
    /// </summary>
    public class ConsultaPagoContainerVM
    {
    }

    public class ConsultaPagoVM
    {
        /// <summary>
        /// Each Tuple exposes only Item1 as a string and Item2 as an int, with no named fields.
        /// </summary>
        public List<Tuple<string, int>> ColIteracion { get; set; } = new List<Tuple<string, int>>();
        public List<ConsultaPagoDTO> Socios { get; set; } = new List<ConsultaPagoDTO>();
    }

    /// <summary>
    /// Accumulated actual-tax rows, in lists named AcumuladoSocios and AcumuladoExSocios.
    /// </summary>
    public class ConsultaImpuestosRealesVM
    {
        public List<ConsultaImpuestosRealesDTO> AcumuladoSocios { get; set; } = new List<ConsultaImpuestosRealesDTO>();
        public List<ConsultaImpuestosRealesDTO> AcumuladoExSocios { get; set; } = new List<ConsultaImpuestosRealesDTO>();
    }

    /// <summary>
    /// Uses the same row type as the accumulated view, but in lists named Socios and ExSocios.
    /// </summary>
    public class ConsultaImpuestosRealesPorMesVM
    {
        public List<ConsultaImpuestosRealesDTO> Socios { get; set; } = new List<ConsultaImpuestosRealesDTO>();
        public List<ConsultaImpuestosRealesDTO> ExSocios { get; set; } = new List<ConsultaImpuestosRealesDTO>();
    }

    /// <summary>
    /// Only a Socios list, with Mes giving the month.
    /// </summary>
    public class CargaImpuestosRealesVM
    {
        public int Mes { get; set; }
        public List<ImpuestosRealesSocioDTO> Socios { get; set; } = new List<ImpuestosRealesSocioDTO>();
    }

    public class AvanceDistribucionVM
    {
        public List<AvanceDistribucion> AcumuladoSocios { get; set; } = new List<AvanceDistribucion>();
        public List<AvanceDistribucion> AcumuladoExSocios { get; set; } = new List<AvanceDistribucion>();
    }

    public class LogInVM
    {
        /// <summary>
        /// LogInDTO starts as a new object, so a view can bind LogInDTO.Password and
        /// LogInDTO.IdImportePagoSocios without a null check.
        /// </summary>
        public LogInDTO LogInDTO { get; set; } = new LogInDTO();
    }

    public class PlanPagosImpuestosVM
    {
        public List<PlanPagosImpuestosDTO> Socios { get; set; } = new List<PlanPagosImpuestosDTO>();
        public List<PlanPagosImpuestosDTO> ExSocios { get; set; } = new List<PlanPagosImpuestosDTO>();
    }

    public class ReporteDistribucionVM
    {
        public List<ReporteDistribucionDTO> ReporteDistribucionDTOs { get; set; } = new List<ReporteDistribucionDTO>();
    }

    public class InformacionContableVM
    {
        public List<InformacionContableDTO> InformacionesContables { get; set; } = new List<InformacionContableDTO>();
    }
}
