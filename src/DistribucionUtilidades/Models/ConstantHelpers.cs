using DistribucionUtilidades.Models.Helpers;

namespace DistribucionUtilidades.Models
{
    public static class ConstantHelpers
    {
        public static class ESTADO_PROCESO
        {
            public const int ALTA = (int)Enums.EstadoProceso.NuevoProceso;
            public const int RECHAZO_SOCIOS = (int)Enums.EstadoProceso.ImportesRechazados;
            public const int CARGA_BONOS_RETIROS = (int)Enums.EstadoProceso.BonosRetirosCargados;
            public const int CARGA_VALORES_INICIALES = (int)Enums.EstadoProceso.CálculosInicialesModificados;
            public const int RECHAZO_VALOR_INICIAL = (int)Enums.EstadoProceso.CálculosInicialesRechazados;
            public const int CBR_CALCULOS_INICIALES_CARGADOS = (int)Enums.EstadoProceso.CálculosInicialesValidados;
            public const int IMPUESTOS_ESTIMADOS = (int)Enums.EstadoProceso.EnIteracion;
            public const int DISTRIBUCION_APROBADA = (int)Enums.EstadoProceso.AjustesPendientes;
            public const int RECHAZO_AJUSTES = (int)Enums.EstadoProceso.AjustesRechazados;
        }

        public static class ESTADO_ITERACION
        {
            public const int ALTA = (int)Enums.EstadoIteracion.PorcentajesParcialesCalculados;
            public const int RECHAZADA = (int)Enums.EstadoIteracion.ImporteIteraciónRechazado;
            public const int APROBADO_GASTOSRETENCIONES_HALFGO = (int)Enums.EstadoIteracion.GastosCorregidosPendientesDeAprobación;
            public const int APROBADA_IMPOESTIMADOS = (int)Enums.EstadoIteracion.RetencionesPendientesDeAprobación;
            public const int APROBADO_GASTOSRETENCIONES = (int)Enums.EstadoIteracion.RetencionesCorregidasPendientesDeAprobación;
        }
    }

    public enum enumEstadoProceso
    {
        DIStRIBUCION_COMPLETADA = (int)Enums.EstadoProceso.ImportesAprobados,
        INGRESO_DE_BONOS_Y_RETIROS = (int)Enums.EstadoProceso.InfoAuditoriaEnviada,
        INFO_AUDITORIA_OBSERVADA = (int)Enums.EstadoProceso.BonosRetirosRechazados,
        CARGA_DE_GASTOS_DE_VIAJES = (int)Enums.EstadoProceso.EnIteracion
    }

    public enum enumEstadoIteracion
    {
        PendienteCarga = (int)Enums.EstadoIteracion.ImportePesosIteraciónAprobado,
        Rev_retenciones_observada = (int)Enums.EstadoIteracion.ImporteDólaresIteraciónAprobado,
        En_revision = (int)Enums.EstadoIteracion.GastosPendientesDeAprobación,
        Rev_gastos_completa = (int)Enums.EstadoIteracion.GastosCorregidosPendientesDeRetenciones,
        Carga_Observada = (int)Enums.EstadoIteracion.GastosRechazados,
        Cargado = (int)Enums.EstadoIteracion.RetencionesCorregidasPendientesDeGastos,
        Ret_cargadas = (int)Enums.EstadoIteracion.RetencionesRechazadas,
        Rev_retenciones_completa = (int)Enums.EstadoIteracion.GastosYRetencionesRechazadas,
        CargaFechaPago = (int)Enums.EstadoIteracion.DistribuciónAprobada,
        FechaPagoIngresada = (int)Enums.EstadoIteracion.FechaDePagoIngresada,
        CuentasValidadas = (int)Enums.EstadoIteracion.ValidaciónDeCuentasRealizada,
        EsperandoGeneracionDoc = (int)Enums.EstadoIteracion.ConstanciaDePagoIngresada,
        GenerandoDocumentos = (int)Enums.EstadoIteracion.ConstanciaDePagoOmitida,
        Completado = (int)Enums.EstadoIteracion.PagosRealizados
    }

    public enum enumTipoCuentaSocio
    {
        Caja_Ahorro = 1,
        Cuenta_Corriente = 2
    }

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
            ImportesCargados = (int)Enums.EstadoProceso.PendienteDeAprobacionDeImportes,
            CalculosIniciales_Realizados = (int)Enums.EstadoProceso.CálculosInicialesModificados,
            Iteracion_ImporteADistribuir_Generados = (int)Enums.EstadoProceso.EnIteracion,
            IndependienteRealizado = (int)Enums.EstadoProceso.ValidacionDeAjustesPendiente,
            ImporteIteracion_Generado = (int)Enums.EstadoIteracion.ImporteIteraciónPendienteDeAprobación
        }
    }
}
