/*
 * Sets up the ASP.NET Core app. The constructor copies the configuration, content root and
 * development flag into static properties, and Tools reads StaticConfig and ContentRoot from there
 * instead of through dependency injection. ConfigureServices registers MVC with Newtonsoft JSON
 * and an in-memory session. Configure fixes a single request culture and then runs static files,
 * routing, session and the controller endpoints.
 */
using System;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DistribucionUtilidades
{
    public class Startup
    {
        /// <summary>
        /// Assigned only in the constructor, so it stays null until the host has built Startup.
        /// </summary>
        public static IConfiguration StaticConfig { get; private set; }
        public static string ContentRoot { get; private set; }
        public static bool IsDevelopment { get; private set; }

        public Startup(IConfiguration configuration, IWebHostEnvironment env)
        {
            StaticConfig = configuration;
            ContentRoot = env.ContentRootPath;
            IsDevelopment = env.IsDevelopment();
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Session-backed TempData stores TempData in the session, so it depends on the
            // UseSession call in Configure.
            services.AddControllersWithViews().AddNewtonsoftJson().AddSessionStateTempDataProvider();
            services.AddDistributedMemoryCache();
            // The session store is in process memory, so sessions end on restart and after 8 hours
            // without activity.
            services.AddSession(options => options.IdleTimeout = TimeSpan.FromHours(8));
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            var cultura = (CultureInfo)new CultureInfo("es-AR").Clone();
            // Dates and names stay es-AR while numbers use the invariant format, so "1.5" means
            // one and a half. Because it is the only supported culture, no request can switch it.
            cultura.NumberFormat = CultureInfo.InvariantCulture.NumberFormat;
            app.UseRequestLocalization(new RequestLocalizationOptions
            {
                DefaultRequestCulture = new RequestCulture(cultura),
                SupportedCultures = new[] { cultura },
                SupportedUICultures = new[] { cultura }
            });
            app.UseStaticFiles();
            app.UseRouting();
            // Placed between UseRouting and UseEndpoints so controller actions can read the
            // session.
            app.UseSession();
            app.UseEndpoints(endpoints =>
                endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}"));
        }
    }
}
