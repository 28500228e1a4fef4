/*
 * Static helpers shared by the app: an error log written with log4net, a reader that turns the
 * first worksheet of an uploaded Excel file into objects whose properties match the header row,
 * SMTP mail driven by the EmailsSettings configuration section, and spelling of a number's integer
 * part as Spanish words in capitals. The log and mail code read Startup's static properties. The
 * log falls back to the current directory when ContentRoot is not set. The Excel reader relies on
 * EsVacio and ConvertirValor, and NumeroALetras splits a number into groups and spells them
 * through HastaMillon and HastaMil.
 */
using DistribucionUtilidades.Models.Q;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;

namespace DistribucionUtilidades
{
    public static class Tools
    {
        #region PROPIEDADES
        /// <summary>
        /// Lazy postpones configuring log4net until the first error is written, and by default it
        /// runs ConfigurarLog only once even across threads.
        /// </summary>
        private static readonly Lazy<ILog> _log = new Lazy<ILog>(ConfigurarLog);

        public static List<string> TempMenssage { get; set; } = new List<string>();
        #endregion

        #region LOG
        public static void GrabarErrorLog(Exception ex)
        {
            // When ex is null, the message is null too.
            _log.Value.Error(ex?.Message, ex);
        }

        private static ILog ConfigurarLog()
        {
            string raiz = Startup.ContentRoot ?? Directory.GetCurrentDirectory();

            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            layout.ActivateOptions();

            RollingFileAppender appender = new RollingFileAppender();
            // Sizes roll at 10 MB, keeping up to 10 backups, and StaticLogFileName keeps the
            // active file named error.log.
            appender.File = Path.Combine(raiz, "logs", "error.log");
            appender.AppendToFile = true;
            appender.RollingStyle = RollingFileAppender.RollingMode.Size;
            appender.MaximumFileSize = "10MB";
            appender.MaxSizeRollBackups = 10;
            appender.StaticLogFileName = true;
            // MinimalLock opens the file only while each entry is written, so other processes can
            // open it between writes.
            appender.LockingModel = new FileAppender.MinimalLock();
            appender.Layout = layout;
            appender.ActivateOptions();

            Hierarchy repositorio = (Hierarchy)LogManager.GetRepository(typeof(Tools).Assembly);
            BasicConfigurator.Configure(repositorio, appender);
            // Only Error and Fatal entries pass, and only this assembly's repository is
            // configured.
            repositorio.Root.Level = Level.Error;

            return LogManager.GetLogger(typeof(Tools));
        }
        #endregion

        #region EXCEL
        /// <summary>
        /// Appends to lista and returns that same list. Header cells in row 1 are matched
        /// case-insensitively to public writable properties, and blank or unmatched headers are
        /// ignored, so a header "nombre" fills Nombre. If a conversion throws, the rows already
        /// added stay in lista.
        /// </summary>
        public static IList<T> GenericExtraerDatosExcel<T>(IFormFile file, IList<T> lista) where T : new()
        {
            using (Stream stream = file.OpenReadStream())
            using (ExcelPackage package = new ExcelPackage(stream))
            {
                ExcelWorksheet hoja = package.Workbook.Worksheets[0];
                // A sheet with no cells has no Dimension, so the list is returned unchanged.
                if (hoja.Dimension == null)
                {
                    return lista;
                }

                int ultimaFila = hoja.Dimension.End.Row;
                int ultimaColumna = hoja.Dimension.End.Column;

                // FILA 1: NOMBRES DE LAS PROPIEDADES
                PropertyInfo[] propiedades = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToArray();
                Dictionary<int, PropertyInfo> columnas = new Dictionary<int, PropertyInfo>();
                for (int col = 1; col <= ultimaColumna; col++)
                {
                    string nombre = hoja.Cells[1, col].Value?.ToString()?.Trim();
                    if (string.IsNullOrEmpty(nombre))
                    {
                        continue;
                    }
                    PropertyInfo propiedad = propiedades.FirstOrDefault(p => string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase));
                    if (propiedad != null)
                    {
                        columnas[col] = propiedad;
                    }
                }

                for (int fila = 2; fila <= ultimaFila; fila++)
                {
                    bool vacia = true;
                    // The blank-row test checks every column, mapped or not, so a row with data
                    // only in unmapped columns still adds an item holding default values.
                    for (int col = 1; col <= ultimaColumna; col++)
                    {
                        if (!EsVacio(hoja.Cells[fila, col].Value))
                        {
                            vacia = false;
                            break;
                        }
                    }
                    if (vacia)
                    {
                        continue;
                    }

                    T item = new T();
                    foreach (KeyValuePair<int, PropertyInfo> columna in columnas)
                    {
                        object valor = ConvertirValor(hoja.Cells[fila, columna.Key].Value, columna.Value.PropertyType);
                        columna.Value.SetValue(item, valor);
                    }
                    lista.Add(item);
                }
            }
            return lista;
        }

        private static bool EsVacio(object valor)
        {
            return valor == null || string.IsNullOrWhiteSpace(valor.ToString());
        }

        private static object ConvertirValor(object valor, Type tipo)
        {
            Type tipoBase = Nullable.GetUnderlyingType(tipo);
            // Reference types count as nullable along with Nullable<T>.
            bool esNullable = tipoBase != null || !tipo.IsValueType;
            if (tipoBase == null)
            {
                tipoBase = tipo;
            }

            if (EsVacio(valor))
            {
                // A blank cell gives null for nullable targets and the type's default otherwise,
                // for example 0 for int and false for bool.
                return esNullable ? null : Activator.CreateInstance(tipoBase);
            }

            if (tipoBase == typeof(string))
            {
                // A numeric cell read into a string property is written with the invariant format,
                // so 123 becomes "123" regardless of the request culture.
                if (valor is double d)
                {
                    return d.ToString(CultureInfo.InvariantCulture);
                }
                return valor.ToString().Trim();
            }

            if (tipoBase == typeof(DateTime))
            {
                if (valor is DateTime fecha)
                {
                    return fecha;
                }
                if (valor is double serial)
                {
                    // A numeric cell in a date column is treated as an OLE Automation serial day
                    // count.
                    return DateTime.FromOADate(serial);
                }
                // Text dates are parsed with the current culture, which Startup sets to es-AR, so
                // the day comes before the month.
                return DateTime.Parse(valor.ToString().Trim(), CultureInfo.CurrentCulture);
            }

            if (tipoBase == typeof(bool))
            {
                if (valor is bool b)
                {
                    return b;
                }
                if (valor is double n)
                {
                    // Any non-zero number is true, for example 1 or 2.5. Text goes to bool.Parse,
                    // which accepts only "true" or "false" in any case and throws on anything
                    // else.
                    return n != 0;
                }
                return bool.Parse(valor.ToString().Trim());
            }

            if (valor is string s)
            {
                valor = s.Trim();
            }
            // Other types go through Convert with the invariant culture. For example, text "1.5"
            // into a double gives 1.5, and a numeric cell of 2.5 into an int gives 2 because
            // Convert rounds to even.
            return Convert.ChangeType(valor, tipoBase, CultureInfo.InvariantCulture);
        }
        #endregion

        #region MAIL
        public static void SendMail(QEmail q)
        {
            // A missing key reads as false, and then no mail is sent and no error is raised.
            bool enviarMail = Startup.StaticConfig.GetValue<bool>("EmailsSettings:SENDMAIL");
            if (enviarMail)
            {
                SendMailAlways(q);
            }
        }

        public static void SendMailAlways(QEmail q)
        {
            string fromAddress = Startup.StaticConfig.GetValue<string>("EmailsSettings:FROM");
            string fromName = Startup.StaticConfig.GetValue<string>("EmailsSettings:DISPLAY");
            string smtpServer = Startup.StaticConfig.GetValue<string>("EmailsSettings:SERVER");
            // The port defaults to 25 when it is not configured.
            int puerto = Startup.StaticConfig.GetValue<int?>("EmailsSettings:PORT") ?? 25;

            using (MailMessage mail = new MailMessage())
            {
                mail.From = new MailAddress(fromAddress, fromName);
                // An address that cannot be parsed throws FormatException before anything is sent.
                foreach (string destinatario in Separar(q.Destinatarios))
                {
                    mail.To.Add(destinatario);
                }
                foreach (string copia in Separar(q.DestinatariosCopia))
                {
                    mail.CC.Add(copia);
                }
                mail.IsBodyHtml = true;
                mail.Subject = q.Subject;
                mail.Body = q.Contenido;
                if (q.Adjunto != null)
                {
                    // Disposing the message at the end of the using block also disposes this
                    // attachment.
                    mail.Attachments.Add(q.Adjunto);
                }

                using (SmtpClient smtp = new SmtpClient(smtpServer, puerto))
                {
                    // No TLS and no credentials are used, so the server must accept
                    // unauthenticated mail from this host.
                    smtp.EnableSsl = false;
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = null;
                    smtp.Send(mail);
                }
            }
        }

        private static IEnumerable<string> Separar(string direcciones)
        {
            if (string.IsNullOrEmpty(direcciones))
            {
                return new string[0];
            }
            // Entries left empty by ";;" or a trailing ";" are dropped, and spaces around each
            // address are trimmed.
            return direcciones.Split(';').Select(d => d.Trim()).Where(d => d.Length > 0);
        }
        #endregion

        #region NUMEROS A LETRAS
        /// <summary>
        /// Indexed by value. Values from 1 to 29 are single words, and index 0 is empty so it adds
        /// nothing.
        /// </summary>
        private static readonly string[] _unidades =
        {
            "", "UNO", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO", "NUEVE",
            "DIEZ", "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE", "DIECISEIS", "DIECISIETE", "DIECIOCHO", "DIECINUEVE",
            "VEINTE", "VEINTIUNO", "VEINTIDOS", "VEINTITRES", "VEINTICUATRO", "VEINTICINCO", "VEINTISEIS", "VEINTISIETE", "VEINTIOCHO", "VEINTINUEVE"
        };

        private static readonly string[] _decenas =
        {
            "", "", "", "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA"
        };

        private static readonly string[] _centenas =
        {
            "", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS", "SEISCIENTOS", "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS"
        };

        public static string NumeroALetras(double value)
        {
            // Only the integer part of the absolute value is spelled, so -12.7 gives "DOCE".
            long numero = (long)Math.Truncate(Math.Abs(value));
            if (numero == 0)
            {
                return "CERO";
            }

            // The number splits into everything from 10^12 up, the six digits from 10^6 to 10^12,
            // and the low six digits. For example, 2,500,001 gives millones 2 and resto 500001,
            // which spell "DOS MILLONES QUINIENTOS MIL UNO".
            long billones = numero / 1000000000000;
            long millones = numero / 1000000 % 1000000;
            long resto = numero % 1000000;

            List<string> partes = new List<string>();
            if (billones > 0)
            {
                // One gives the singular form. Other counts are shortened, so 21 becomes "VEINTIUN
                // MILLONES".
                partes.Add(billones == 1 ? "UN BILLON" : HastaMillon(billones, true) + " BILLONES");
            }
            if (millones > 0)
            {
                partes.Add(millones == 1 ? "UN MILLON" : HastaMillon(millones, true) + " MILLONES");
            }
            if (resto > 0)
            {
                // The last group keeps "UNO", so 1001 gives "MIL UNO".
                partes.Add(HastaMillon(resto, false));
            }
            return string.Join(" ", partes);
        }

        // n ENTRE 1 Y 999999; apocope: "UNO" FINAL PASA A "UN" (VEINTIUN MIL, VEINTIUN MILLONES)
        private static string HastaMillon(long n, bool apocope)
        {
            long miles = n / 1000;
            long resto = n % 1000;

            List<string> partes = new List<string>();
            // Exactly one thousand is "MIL", not "UN MIL". For 21000, HastaMil(21, true) gives
            // "VEINTIUN", and the result is "VEINTIUN MIL".
            if (miles == 1)
            {
                partes.Add("MIL");
            }
            else if (miles > 1)
            {
                partes.Add(HastaMil(miles, true) + " MIL");
            }
            if (resto > 0)
            {
                partes.Add(HastaMil(resto, apocope));
            }
            return string.Join(" ", partes);
        }

        // n ENTRE 1 Y 999
        private static string HastaMil(long n, bool apocope)
        {
            // Only exactly 100 is "CIEN". Values from 101 to 199 use "CIENTO" from the table, so
            // 150 gives "CIENTO CINCUENTA".
            if (n == 100)
            {
                return "CIEN";
            }

            long centenas = n / 100;
            long resto = n % 100;

            List<string> partes = new List<string>();
            if (centenas > 0)
            {
                partes.Add(_centenas[centenas]);
            }
            // Values from 1 to 29 come whole from _unidades. From 30 up, the tens word is joined
            // to the unit with " Y ", so 45 gives "CUARENTA Y CINCO".
            if (resto > 0 && resto < 30)
            {
                partes.Add(_unidades[resto]);
            }
            else if (resto >= 30)
            {
                partes.Add(_decenas[resto / 10] + (resto % 10 > 0 ? " Y " + _unidades[resto % 10] : ""));
            }

            string texto = string.Join(" ", partes);
            if (apocope && texto.EndsWith("UNO"))
            {
                // Only the final "O" is dropped, so "TREINTA Y UNO" becomes "TREINTA Y UN".
                texto = texto.Substring(0, texto.Length - 1);
            }
            return texto;
        }
        #endregion
    }
}
