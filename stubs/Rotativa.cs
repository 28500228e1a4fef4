// Stand-in for the NuGet package Rotativa.AspNetCore (not served here): renders the Razor view to HTML and converts it with Debian's wkhtmltopdf.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using Rotativa.AspNetCore.Options;

namespace Rotativa.AspNetCore
{
    public class ViewAsPdf : IActionResult
    {
        private readonly string _viewName;
        private readonly object _model;

        public string FileName { get; set; }
        public Size PageSize { get; set; } = Size.A4;
        public Orientation PageOrientation { get; set; } = Orientation.Portrait;
        public Margins PageMargins { get; set; } = new Margins(null, null, null, null);

        public ViewAsPdf(string viewName, object model)
        {
            _viewName = viewName;
            _model = model;
        }

        public async Task<byte[]> BuildFile(ActionContext context)
        {
            string html = await RenderizarVista(context);

            string nombre = Path.Combine(Path.GetTempPath(), "rotativa_" + Guid.NewGuid().ToString("N"));
            string archivoHtml = nombre + ".html";
            string archivoPdf = nombre + ".pdf";

            try
            {
                await File.WriteAllTextAsync(archivoHtml, html);

                // The executable is looked up on the system PATH, unlike Rotativa.AspNetCore,
                // which runs wkhtmltopdf from the folder given to RotativaConfiguration.Setup.
                ProcessStartInfo psi = new ProcessStartInfo("wkhtmltopdf");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.ArgumentList.Add("--quiet");
                psi.ArgumentList.Add("-s");
                psi.ArgumentList.Add(PageSize.ToString());
                psi.ArgumentList.Add("-O");
                psi.ArgumentList.Add(PageOrientation.ToString());
                AgregarMargen(psi, "-T", PageMargins?.Top);
                AgregarMargen(psi, "-R", PageMargins?.Right);
                AgregarMargen(psi, "-B", PageMargins?.Bottom);
                AgregarMargen(psi, "-L", PageMargins?.Left);
                psi.ArgumentList.Add("--encoding");
                psi.ArgumentList.Add("utf-8");
                psi.ArgumentList.Add("--enable-local-file-access");
                psi.ArgumentList.Add(archivoHtml);
                psi.ArgumentList.Add(archivoPdf);

                using (Process proceso = Process.Start(psi))
                {
                    Task<string> salida = proceso.StandardOutput.ReadToEndAsync();
                    Task<string> error = proceso.StandardError.ReadToEndAsync();
                    await proceso.WaitForExitAsync();
                    await Task.WhenAll(salida, error);

                    if (!File.Exists(archivoPdf) || new FileInfo(archivoPdf).Length == 0)
                    {
                        throw new InvalidOperationException("wkhtmltopdf no generó el PDF (código " + proceso.ExitCode + "): " + error.Result);
                    }
                }

                return await File.ReadAllBytesAsync(archivoPdf);
            }
            finally
            {
                BorrarArchivo(archivoHtml);
                BorrarArchivo(archivoPdf);
            }
        }

        public async Task ExecuteResultAsync(ActionContext context)
        {
            byte[] pdf = await BuildFile(context);
            var response = context.HttpContext.Response;
            response.ContentType = "application/pdf";
            if (!string.IsNullOrEmpty(FileName))
            {
                ContentDispositionHeaderValue disposicion = new ContentDispositionHeaderValue("attachment");
                disposicion.SetHttpFileName(FileName);
                response.Headers[HeaderNames.ContentDisposition] = disposicion.ToString();
            }
            response.ContentLength = pdf.Length;
            await response.Body.WriteAsync(pdf, 0, pdf.Length);
        }

        private async Task<string> RenderizarVista(ActionContext context)
        {
            IServiceProvider servicios = context.HttpContext.RequestServices;
            ICompositeViewEngine motor = servicios.GetRequiredService<ICompositeViewEngine>();
            ITempDataProvider tempDataProvider = servicios.GetRequiredService<ITempDataProvider>();

            ViewEngineResult resultado = motor.FindView(context, _viewName, false);
            if (!resultado.Success)
            {
                throw new InvalidOperationException("No se encontró la vista " + _viewName + ": " + string.Join(", ", resultado.SearchedLocations));
            }

            ViewDataDictionary viewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary());
            viewData.Model = _model;
            TempDataDictionary tempData = new TempDataDictionary(context.HttpContext, tempDataProvider);

            using (StringWriter writer = new StringWriter())
            {
                ViewContext viewContext = new ViewContext(context, resultado.View, viewData, tempData, writer, new HtmlHelperOptions());
                await resultado.View.RenderAsync(viewContext);
                return writer.ToString();
            }
        }

        private static void AgregarMargen(ProcessStartInfo psi, string opcion, int? valor)
        {
            if (valor.HasValue)
            {
                psi.ArgumentList.Add(opcion);
                psi.ArgumentList.Add(valor.Value + "mm");
            }
        }

        private static void BorrarArchivo(string archivo)
        {
            try
            {
                if (File.Exists(archivo))
                {
                    File.Delete(archivo);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}

namespace Rotativa.AspNetCore.Options
{
    /// <summary>
    /// Offers only three page sizes, unlike Rotativa.AspNetCore, whose Size enum also lists the A,
    /// B and other paper series.
    /// </summary>
    public enum Size
    {
        A4,
        Letter,
        Legal
    }

    public enum Orientation
    {
        Portrait,
        Landscape
    }

    public class Margins
    {
        public int? Top { get; set; }
        public int? Right { get; set; }
        public int? Bottom { get; set; }
        public int? Left { get; set; }

        public Margins(int? top, int? right, int? bottom, int? left)
        {
            Top = top;
            Right = right;
            Bottom = bottom;
            Left = left;
        }
    }
}
