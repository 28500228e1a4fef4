/*
 * Process and iteration state: ProcesoDTO holds the process id, type, starting period and state;
 * IteracionDTO holds one iteration's state, period, gross amount, decimal exchange rate and
 * currency flag; MesIteracionDTO pairs an iteration id with its month as text.
 */
namespace DistribucionUtilidades.Models.DTO
{
    public class ProcesoDTO
    {
        public int? IdProceso { get; set; }
        public int TipoProceso { get; set; }
        public int? EjercicioDesde { get; set; }
        public int IdEstadoProceso { get; set; }
        public bool CierreImpuestosReales { get; set; }
    }

    public class IteracionDTO
    {
        public int? IdIteracion { get; set; }
        public int IdEstadoIteracion { get; set; }
        public int? NroIteracion { get; set; }
        public int? Mes { get; set; }
        public int? Anio { get; set; }
        public long? ImporteBruto { get; set; }
        public decimal? TipoDeCambio { get; set; }
        public bool? EsDistribucionEnPesos { get; set; }
    }

    public class MesIteracionDTO
    {
        public int IdIteracion { get; set; }
        public string MesString { get; set; }
    }
}
