/*
 * Numeric codes for a profit distribution: the type of process, the stages a whole process moves
 * through, and the stages of each iteration within it.
 */
namespace DistribucionUtilidades.Models {
    public static class Enums {

        /// <summary>
        /// Real is 1 and Provisorio is 0, so a default-initialized TipoProceso holds Provisorio.
        /// </summary>
        public enum TipoProceso {
            Real = 1,
            Provisorio = 0
        }

        /// <summary>
        /// Numbering starts at 1, so a default EstadoProceso value of 0 matches no named member.
        /// Several steps have a pending or loaded state followed by a rejected state and an
        /// approved or validated state.
        /// </summary>
        public enum EstadoProceso {
            NuevoProceso = 1,
            PendienteDeAprobacionDeImportes = 2,
            ImportesRechazados = 3,
            ImportesAprobados = 4,
            InfoAuditoriaEnviada = 5,
            BonosRetirosCargados = 6,
            BonosRetirosRechazados = 7,
            CálculosInicialesModificados = 8,
            CálculosInicialesRechazados = 9,
            CálculosInicialesValidados = 10,
            EnIteracion = 11,
            AjustesPendientes = 12,
            ValidacionDeAjustesPendiente = 13,
            AjustesRechazados = 14,
            AjustesAprobados = 15

        }
        /// <summary>
        /// This enum is also numbered from 1. Values 6 to 14 cover Gastos and Retenciones: each has
        /// its own pending, corrected and rejected states. Corrected states can wait on the other
        /// side, and 14 rejects both at once.
        /// </summary>
        public enum EstadoIteracion {
            PorcentajesParcialesCalculados = 1,
            ImporteIteraciónPendienteDeAprobación = 2,
            ImporteIteraciónRechazado = 3,
            ImportePesosIteraciónAprobado = 4,
            ImporteDólaresIteraciónAprobado = 5,
            GastosPendientesDeAprobación = 6,
            GastosCorregidosPendientesDeAprobación = 7,
            GastosCorregidosPendientesDeRetenciones = 8,
            GastosRechazados = 9,
            RetencionesPendientesDeAprobación = 10,
            RetencionesCorregidasPendientesDeAprobación = 11,
            RetencionesCorregidasPendientesDeGastos = 12,
            RetencionesRechazadas = 13,
            GastosYRetencionesRechazadas = 14,
            DistribuciónAprobada = 15,
            FechaDePagoIngresada = 16,
            ValidaciónDeCuentasRealizada = 17,
            ConstanciaDePagoIngresada = 18,
            ConstanciaDePagoOmitida = 19,
            PagosRealizados = 20,
            IteraciónCompletada = 21
        }
    }
}
