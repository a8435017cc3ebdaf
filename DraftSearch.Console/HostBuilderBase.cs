/*
 * Builds the ASP.NET Core web host shared by the console and service modes. Before building it,
 * the code registers code-page encodings, configures log4net and hooks process-wide exception
 * events, so crashes and unobserved task failures reach the log. It reads appsettings.json once up
 * front to get the dashboard port, then adds the same configuration to the host after the
 * command-line arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace DraftSearch.Console
{
    internal class HostBuilderBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HostBuilderBase));

        public static IWebHost CreateHost<TStartup>(string[] args)
            where TStartup : class
        {
            // Makes legacy code-page encodings available, since .NET Core does not include them by
            // default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Loads the log4net settings from the application configuration file before any of the
            // handlers below can log.
            XmlConfigurator.Configure();

            SubscribeOnUnhandledExceptions();
            SubscribeOnFirstChangeException();

            var config = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build();

            var host = new WebHostBuilder()
                .UseKestrel()
                .UseUrls($"http://*:{config.GetValue<int>("Dashboard:HttpPort")}")
                .UseStartup<TStartup>()
                .ConfigureAppConfiguration(c =>
                {
                    c.SetBasePath(AppDomain.CurrentDomain.BaseDirectory);
                    c.AddCommandLine(args);
                    // This is added after the command line, so a key present in appsettings.json
                    // overrides the same key given as an argument.
                    c.AddConfiguration(config);
                })
                .Build();

            return host;
        }

        private static void SubscribeOnUnhandledExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // An IOException thrown by the log appender is swallowed, so the handler itself
                // cannot throw while the process is already failing.
                try
                {
                    Logger.Error(e.ExceptionObject);
                }
                catch (IOException)
                { 
                }
            };

            TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                try
                {
                    Logger.Error("UnobservedTaskException", e.Exception);
                }
                catch (IOException)
                { 
                }
                // Marking the exception as observed after logging keeps it from escalating any
                // further.
                e.SetObserved();
            };
        }

        // Не использовать для журналирования ожидаемых исключений, это в основном для диагностики
        [Conditional("DEBUG")]
        private static void SubscribeOnFirstChangeException()
        {
            AppDomain.CurrentDomain.FirstChanceException += HandleFirstChanceException;
        }

        private static void HandleFirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            // Unsubscribing while logging keeps an exception raised inside log4net from
            // re-entering this handler, and the finally block restores the subscription even when
            // logging fails.
            AppDomain.CurrentDomain.FirstChanceException -= HandleFirstChanceException;
            try
            {
                Logger.Warn(e.ToString(), e.Exception);
            }
            catch (IOException)
            { 
            }
            finally
            {
                AppDomain.CurrentDomain.FirstChanceException += HandleFirstChanceException;
            }
        }
    }
}
