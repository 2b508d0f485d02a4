/*
 * Registers SignalR with a 30-minute client timeout for Hub and serves that hub at /Hub. The
 * routing middleware runs before the endpoint mapping, and HSTS headers are added as well.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using RalleLor.TMS.CRIMS.Service.Hubs;

namespace RalleLor.TMS.CRIMS.Service
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSignalR()
               .AddHubOptions<Hub>(options => options.ClientTimeoutInterval = TimeSpan.FromMinutes(30));
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseRouting();
            app.UseHsts();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapHub<Hub>("/Hub");
            });
        }
    }
}
