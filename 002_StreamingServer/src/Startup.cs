using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using StreamingServer.Model;
using System.IO;

namespace StreamingServer
{
    public class Startup
    {
        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddJsonOptions(opt => {
                // Enums are serialized as camelCase strings and integer values are rejected on
                // input (allowIntegerValues false).
                opt.JsonSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, false));
                });
            services.AddDirectoryBrowser();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseStaticFiles();
            // The content folder is created before the file provider is built, since
            // PhysicalFileProvider needs an existing directory.
            var contentPath = System.IO.Path.Combine(env.WebRootPath, Model.Player.ContentFolder);
            System.IO.Directory.CreateDirectory(contentPath);
            // Downloaded media under wwwroot/ContentFolder is also served at /streaming, besides
            // its normal path through the first UseStaticFiles.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(contentPath),
                RequestPath = new Microsoft.AspNetCore.Http.PathString("/streaming")
            });

            // Lists wwwroot directory contents over HTTP with no access restriction.
            app.UseDirectoryBrowser();

            // Routing must come after the static file middleware so file requests are answered
            // before reaching controllers.
            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
