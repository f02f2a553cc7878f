/*
 * Builds the request pipeline for the local web host from the WorkingDirectory setting. Files in
 * that folder are served with UTF-8 content types, and requests for a directory get a generated
 * file listing.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;

namespace ParallelReader {
    public class HttpServiceStartup {
        public HttpServiceStartup(IConfiguration configuration) {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void Configure(IApplicationBuilder app, IHostingEnvironment env) {
            // registered first, so it also shows the errors of the file and listing middleware
            app.UseDeveloperExceptionPage();

            var options = new StaticFileOptions {
                FileProvider = new PhysicalFileProvider(Configuration.GetValue<string>("WorkingDirectory")),
                RequestPath = "",
                ContentTypeProvider = new ContentTypeProvider()
            };
            // Static files come before the directory browser, so a path that matches a file
            // returns that file and only directory paths reach the listing.
            app.UseStaticFiles(options);
            var browseOptions = new DirectoryBrowserOptions {
                FileProvider = new PhysicalFileProvider(Configuration.GetValue<string>("WorkingDirectory"))
            };
            app.UseDirectoryBrowser(browseOptions);
        }
    }
}
