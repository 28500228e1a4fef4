/*
 * Gives the workflow state ids from Enums.EstadoProceso and Enums.EstadoIteracion alternate names,
 * as int constants and enums, so code can pass them straight as SQL parameters. Several aliases do
 * not share their target's name; the number, not the name, is what gets stored. The last two
 * top-level enums carry their own fixed numbers.
 */
using DistribucionUtilidades.Models.Helpers;

namespace DistribucionUtilidades.Models
{
    public static class ConstantHelpers
    {
        /// <summary>
        /// A cast enum member is a compile-time constant, which is what allows const here.
        /// FinanzasBLL and SocioAdmBLL bind these as id_estado_proceso values.
        /// </summary>
        public static class ESTADO_PROCESO
        {
            public const int ALTA = (int)Enums.EstadoProceso.NuevoProceso;
            public const int RECHAZO_SOCIOS = (int)Enums.EstadoProceso.ImportesRechazados;
            public const int CARGA_BONOS_RETIROS = (int)Enums.EstadoProceso.BonosRetirosCargados;
            public const int CALCULOS_INICIALES_MODIFICADOS = (int)Enums.EstadoProceso.CálculosInicialesModificados;
            public const int RECHAZO_VALOR_INICIAL = (int)Enums.EstadoProceso.CálculosInicialesRechazados;
            public const int CALCULOS_INICIALES_VALIDADOS = (int)Enums.EstadoProceso.CálculosInicialesValidados;
            public const int EN_ITERACION = (int)Enums.EstadoProceso.EnIteracion;
            public const int AJUSTES_PENDIENTES = (int)Enums.EstadoProceso.AjustesPendientes;
            public const int RECHAZO_AJUSTES = (int)Enums.EstadoProceso.AjustesRechazados;
        }

        public static class ESTADO_ITERACION
        {
            /// <summary>
            /// ALTA is the state GuardarImpuestosEstimados gives a new iteration, and RECHAZADA is
            /// the state set by SocioAdmBLL.RechazarImportesIteracion.
            /// </summary>
            public const int ALTA = (int)Enums.EstadoIteracion.PorcentajesParcialesCalculados;
            public const int RECHAZADA = (int)Enums.EstadoIteracion.ImporteIteraciónRechazado;
            public const int GASTOS_CORREGIDOS_PENDIENTES_DE_APROBACION = (int)Enums.EstadoIteracion.GastosCorregidosPendientesDeAprobación;
            public const int RETENCIONES_PENDIENTES_DE_APROBACION = (int)Enums.EstadoIteracion.RetencionesPendientesDeAprobación;
            public const int RETENCIONES_CORREGIDAS_PENDIENTES_DE_APROBACION = (int)Enums.EstadoIteracion.RetencionesCorregidasPendientesDeAprobación;
        }
    }

    /// <summary>
    /// Members hold the underlying Enums values, so casting one to int, as RechazarBonosRetiros
    /// does, yields the stored state id.
    /// </summary>
    public enum enumEstadoProceso
    {
        IMPORTES_APROBADOS = (int)Enums.EstadoProceso.ImportesAprobados,
        INGRESO_DE_BONOS_Y_RETIROS = (int)Enums.EstadoProceso.InfoAuditoriaEnviada,
        BONOS_RETIROS_RECHAZADOS = (int)Enums.EstadoProceso.BonosRetirosRechazados,
        EN_ITERACION = (int)Enums.EstadoProceso.EnIteracion
    }

    public enum enumEstadoIteracion
    {
        /// <summary>
        /// Member names differ from the Enums members they equal; the right-hand side is the value
        /// that ends up in id_estado_iteracion.
        /// </summary>
        PendienteCarga = (int)Enums.EstadoIteracion.ImportePesosIteraciónAprobado,
        Importe_dolares_aprobado = (int)Enums.EstadoIteracion.ImporteDólaresIteraciónAprobado,
        En_revision = (int)Enums.EstadoIteracion.GastosPendientesDeAprobación,
        Rev_gastos_completa = (int)Enums.EstadoIteracion.GastosCorregidosPendientesDeRetenciones,
        Carga_Observada = (int)Enums.EstadoIteracion.GastosRechazados,
        Ret_corregidas = (int)Enums.EstadoIteracion.RetencionesCorregidasPendientesDeGastos,
        Ret_observadas = (int)Enums.EstadoIteracion.RetencionesRechazadas,
        Gastos_y_ret_observados = (int)Enums.EstadoIteracion.GastosYRetencionesRechazadas,
        CargaFechaPago = (int)Enums.EstadoIteracion.DistribuciónAprobada,
        FechaPagoIngresada = (int)Enums.EstadoIteracion.FechaDePagoIngresada,
        CuentasValidadas = (int)Enums.EstadoIteracion.ValidaciónDeCuentasRealizada,
        ConstanciaPagoIngresada = (int)Enums.EstadoIteracion.ConstanciaDePagoIngresada,
        ConstanciaPagoOmitida = (int)Enums.EstadoIteracion.ConstanciaDePagoOmitida,
        Completado = (int)Enums.EstadoIteracion.PagosRealizados
    }

    /// <summary>
    /// Numbering starts at 1, so a default 0 matches no member.
    /// </summary>
    public enum enumTipoCuentaSocio
    {
        Caja_Ahorro = 1,
        Cuenta_Corriente = 2
    }

    /// <summary>
    /// Also numbered from 1, so a default 0 matches no member.
    /// </summary>
    public enum enumTipoBancoCBU
    {
        Frances_886 = 1,
        BAPRO_923 = 2
    }
}

namespace DistribucionUtilidades.Models.Helpers
{
    public static class Enumerators
    {
        public enum Estados
        {
            /// <summary>
            /// Mixes process states with one iteration state, ImporteIteracion_Generado, which
            /// should only be compared with id_estado_iteracion values.
            /// </summary>
            ImportesCargados = (int)Enums.EstadoProceso.PendienteDeAprobacionDeImportes,
            CalculosIniciales_Realizados = (int)Enums.EstadoProceso.CálculosInicialesModificados,
            Iteracion_ImporteADistribuir_Generados = (int)Enums.EstadoProceso.EnIteracion,
            AjustesEjercicio_Cargados = (int)Enums.EstadoProceso.ValidacionDeAjustesPendiente,
            ImporteIteracion_Generado = (int)Enums.EstadoIteracion.ImporteIteraciónPendienteDeAprobación
        }
    }
}
