using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;

namespace ParallelReader {
    public class HttpService {
        IWebHost? Host = null;

        public void ServeFiles(string directory) {
            // any earlier host is stopped before a new one is built for the new folder
            Stop();

            // the folder reaches HttpServiceStartup only through this "WorkingDirectory" key
            var config = new Dictionary<string, string>
        {
            {"WorkingDirectory", directory}
        };

            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(config)
                .Build();

            // no URL is set, so Kestrel listens on its default address
            Host = new WebHostBuilder()
               .UseKestrel()
               .UseConfiguration(configuration)
               .UseStartup<HttpServiceStartup>()
               .Build();

            // Start returns once the host listens, and throws when it cannot, e.g. when the port
            // is taken.
            Host.Start();
        }

        public void Stop() {
            if (Host != null) {
                // the port is free again once this returns
                Host.StopAsync().Wait();
                Host.Dispose();
            }
        }
    }
}
