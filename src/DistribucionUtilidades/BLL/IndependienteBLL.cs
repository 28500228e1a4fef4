using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DistribucionUtilidades.Models;
using DistribucionUtilidades.Models.DTO;
using DistribucionUtilidades.Models.VM;

namespace DistribucionUtilidades.BLL
{
    public static class IndependienteBLL
    {
        #region Borrador de impuestos estimados
        public static List<SocioImpuestosDTO> GetBorradorImpuestosEstimados(int idProceso) => throw new NotImplementedException();
        public static bool GuardarBorradorImpuestosEstimados(List<SocioImpuestosDTO> socios, int idProceso, string usuario) => throw new NotImplementedException();
        #endregion

        #region Informacion de cuentas
        private const string SqlInfoSocio = @"select c.id_info_cuenta_socio, c.id_usuario, p.nombre, c.email, c.cuil, c.id_tipo_cuenta, t.descripcion as tipo_cuenta,
                c.id_banco, b.descripcion as banco, c.cbu
                from info_cuenta_socio c left join personal p on p.iniciales = c.id_usuario
                left join tipo_cuenta t on t.id = c.id_tipo_cuenta left join banco b on b.id = c.id_banco";

        public static InformacionTordevikDTO GetInformacionCuentaTordevik()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<InformacionTordevikDTO>(@"select nro_convenio, cuit, tipo_cuenta, nro_cuenta, codigo_concepto
                from info_cuenta_tordevik order by id_info_cuenta_tordevik limit 1");
        }

        public static bool InsertInfoCuentaTordevik(InformacionTordevikDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute(@"insert into info_cuenta_tordevik (nro_convenio, cuit, tipo_cuenta, nro_cuenta, codigo_concepto, usuario)
                values (@NroConvenio, @Cuit, @TipoCuenta, @NroCuenta, @CodigoConcepto, @usuario)",
                new { data.NroConvenio, data.Cuit, data.TipoCuenta, data.NroCuenta, data.CodigoConcepto, usuario }) == 1;
        }

        public static int UpdateInfoCuentaTordevik(InformacionTordevikDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute(@"update info_cuenta_tordevik set nro_convenio = @NroConvenio, cuit = @Cuit, tipo_cuenta = @TipoCuenta,
                nro_cuenta = @NroCuenta, codigo_concepto = @CodigoConcepto, usuario = @usuario, fecha = now()",
                new { data.NroConvenio, data.Cuit, data.TipoCuenta, data.NroCuenta, data.CodigoConcepto, usuario });
        }

        public static IList<Basic> GetTipoCuenta()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<Basic>("select id, descripcion from tipo_cuenta order by id").ToList();
        }

        public static IList<Basic> GetBancos()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<Basic>("select id, descripcion from banco order by id").ToList();
        }

        public static IList<InformacionSocioDTO> GetInformacionSociosCuentas()
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<InformacionSocioDTO>(SqlInfoSocio + " order by p.nombre").ToList();
        }

        public static InformacionSocioDTO GetInfoSocioById(int idInfoCuentaSocio)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.QueryFirstOrDefault<InformacionSocioDTO>(SqlInfoSocio + " where c.id_info_cuenta_socio = @idInfoCuentaSocio", new { idInfoCuentaSocio });
        }

        public static IList<BasicS> GetSociosLike(string q)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Query<BasicS>(@"select iniciales as id, iniciales || ' - ' || nombre as descripcion from personal
                where flag_socio and (iniciales ilike @q or nombre ilike @q) order by nombre limit 20", new { q = "%" + q + "%" }).ToList();
        }

        public static int CheckEsExSocio(string idUsuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.ExecuteScalar<int>("select count(*) from personal where iniciales = upper(@idUsuario) and flag_socio and fecha_egreso is not null", new { idUsuario });
        }

        public static int CheckSocio(string idUsuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.ExecuteScalar<int>("select count(*) from info_cuenta_socio where id_usuario = upper(@idUsuario)", new { idUsuario });
        }

        public static bool InsertInfoCuentaSocio(InformacionSocioDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute(@"insert into info_cuenta_socio (id_usuario, email, cuil, id_tipo_cuenta, id_banco, cbu, usuario)
                values (upper(@IdUsuario), @Email, @Cuil, @IdTipoCuenta, @IdBanco, @Cbu, @usuario)",
                new { data.IdUsuario, data.Email, data.Cuil, data.IdTipoCuenta, data.IdBanco, data.Cbu, usuario }) == 1;
        }

        public static bool UpdateInfoCuentaSocio(InformacionSocioDTO data, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute(@"update info_cuenta_socio set email = @Email, cuil = @Cuil, id_tipo_cuenta = @IdTipoCuenta, id_banco = @IdBanco,
                cbu = @Cbu, usuario = @usuario, fecha = now() where id_info_cuenta_socio = @IdInfoCuentaSocio",
                new { data.Email, data.Cuil, data.IdTipoCuenta, data.IdBanco, data.Cbu, usuario, data.IdInfoCuentaSocio }) == 1;
        }

        public static int EliminarInfoSocio(int idInfoCuentaSocio, string usuario)
        {
            using var cn = GeneralBLL.Conexion();
            return cn.Execute("delete from info_cuenta_socio where id_info_cuenta_socio = @idInfoCuentaSocio", new { idInfoCuentaSocio });
        }
        #endregion

        #region Pagos adeudados y consulta de pagos
        public static List<PagoAdeudadoDTO> GetPagosAdeudados(bool enPesos) => throw new NotImplementedException();
        public static bool UpdatePagosAdeudados(List<PagoAdeudadoDTO> socios, bool enPesos, string usuario) => throw new NotImplementedException();
        public static List<InfoCuentaSocioDTO> CheckInfoCuentasSocios(List<PagoAdeudadoDTO> socios) => throw new NotImplementedException();
        public static InfoCuentaTordevikDTO GetInfoCuentaTordevik(int tipoBanco) => throw new NotImplementedException();
        public static void GuardarFechaPago(DateTime fechaPago, List<PagoAdeudadoDTO> socios) => throw new NotImplementedException();
        public static List<ConsultaPagoDTO> GetPagosSociosByProceso(int idProceso) => throw new NotImplementedException();
        #endregion

        #region Impuestos reales
        public static List<ConsultaImpuestosRealesDTO> GetAcumuladoSociosExSociosByIdProceso(int idProceso) => throw new NotImplementedException();
        public static List<ConsultaImpuestosRealesDTO> GetSociosExSociosByIdProcesoAndMes(int idProceso, int mes) => throw new NotImplementedException();
        public static IList<Basic> GetMesesImpuestosRealesConsulta(int idProceso) => throw new NotImplementedException();
        public static IList<Basic> GetMesesImpuestosRealesCarga(int idProceso) => throw new NotImplementedException();
        public static string GetNotaRevisionImpuestos(int idProceso) => throw new NotImplementedException();
        public static List<ImpuestosRealesSocioDTO> GetIdSociosYExSociosImpuestosReales(int idProceso) => throw new NotImplementedException();
        public static bool GuardarImpuestosReales(CargaImpuestosRealesVM cvm, int idProceso, string usuario) => throw new NotImplementedException();
        public static bool CierreImpuestosReales(int idProceso, string usuario) => throw new NotImplementedException();
        public static List<AvanceDistribucion> GetImpuestosRealesByIdProceso(int idProceso) => throw new NotImplementedException();
        public static List<AvanceDistribucion> GetSaldoInicialAndTotalDistribuido(int idProceso) => throw new NotImplementedException();
        #endregion

        #region Recibos
        public static IList<InfoGeneralDescargaReciboDTO> GetDistribucionesPagadas(string usuario) => throw new NotImplementedException();
        public static InfoReciboSocioDTO GetInfoReciboSocio(string idPersona, int idIteracion, bool enPesos) => throw new NotImplementedException();
        public static IList<InfoReciboSocioDTO> GetInfoByIteracion(int idIteracion) => throw new NotImplementedException();
        public static bool FirmarRecibo(string usuario, int idImportePagoSocios) => throw new NotImplementedException();
        #endregion

        #region Plan de pagos y reportes
        public static List<PlanPagosImpuestosDTO> GetPagosImpuestos(int idProceso) => throw new NotImplementedException();
        public static bool GuardarPlanPagoImpuestos(List<PlanPagosImpuestosDTO> data, int idProceso, string usuario) => throw new NotImplementedException();
        public static List<ReporteDistribucionDTO> GetReporteDistribucionByProceso(int idProceso) => throw new NotImplementedException();
        public static List<MesIteracionDTO> GetMesesInformacionContableByIteracion(int idIteracion) => throw new NotImplementedException();
        public static List<InformacionContableDTO> GetInformacionContableByIteracion(int idIteracion) => throw new NotImplementedException();
        #endregion
    }
}
