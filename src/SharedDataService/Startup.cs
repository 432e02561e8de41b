/*
 * Sets up the service's ASP.NET Core host with one storage-size object shared across the app, a
 * background cleanup service, controllers with Newtonsoft JSON bodies, and a Swagger document.
 * Every controller action goes through a logging filter and an exception filter. Configure serves
 * the Swagger JSON and UI, then routes requests to the controllers.
 */
using Peltara.Client.SharedDataService.Filter;
using Peltara.Client.SharedDataService.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;

namespace Peltara.Client.SharedDataService
{
    public class Startup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IStorageSize, StorageSize>();
            services.AddHostedService<CleanupService>();

            services.AddControllers(o =>
            {
                o.Filters.Add<AutoLogActionFilter>();
                o.Filters.Add<ExceptionFilter>();
            })
            .AddNewtonsoftJson();

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "SharedDataService", Version = "v1" });
                c.EnableAnnotations();
                c.OperationFilter<FormFileOperationFilter>();
            });
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseSwagger();
            // The UI path must match the "v1" name given to SwaggerDoc, because Swashbuckle serves
            // each document at swagger/{name}/swagger.json.
            app.UseSwaggerUI(c => c.SwaggerEndpoint("/swagger/v1/swagger.json", "SharedDataService v1"));
            // UseRouting has to come before UseEndpoints, or the controller routes are never
            // matched.
            app.UseRouting();
            app.UseEndpoints(e => e.MapControllers());
        }
    }
}
