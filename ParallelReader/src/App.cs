/*
 * On startup, sets up file logging in a "Parallel Reader" folder under the user's Documents and
 * records any unhandled exception in the app domain as a fatal log entry.
 */
using System;
using System.IO;
using System.Windows;
using Serilog;
using Serilog.Events;

namespace ParallelReader {
    public partial class App : Application {
        protected override void OnStartup(StartupEventArgs e) {
            // compute data folder (under documents)
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            DirectoryInfo data = new DirectoryInfo(Path.Combine(documents, "Parallel Reader"));

            // start logging
            string location = Path.Combine(data.FullName, "ParallelReader.log");
            // The Information minimum overrides the sink's Verbose setting. Files roll daily and
            // only the newest 31 are kept. Each file is capped at 1 GiB, and because size-based
            // rolling is off, events past that cap are dropped until the next day's file.
            Log.Logger = new LoggerConfiguration()
           .MinimumLevel.Information()
           .WriteTo.File(location,
               restrictedToMinimumLevel: LogEventLevel.Verbose,
               outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
               rollingInterval: Serilog.RollingInterval.Day,
               fileSizeLimitBytes: 1_073_741_824L,
               retainedFileCountLimit: 31,
               rollOnFileSizeLimit: false)
           .CreateLogger();

            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;

            base.OnStartup(e);
        }

        static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e) {
            // ExceptionObject need not be an Exception, so any other value is logged by its string
            // form.
            if (e.ExceptionObject is Exception exception) {
                Log.Fatal(exception, "unhandled exception (1)");
            } else {
                Log.Fatal("unhandled exception (2): {A}", e.ExceptionObject.ToString());
            }
        }
    }
}
