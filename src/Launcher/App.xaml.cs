using System.Diagnostics;
using System.Windows;
using Launcher.Services;

namespace Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// Telemetry first, so the rest of the start is reported; then the texts and the settings,
        /// and the sign-in window for the saved server. Optional arguments
        /// "&lt;registration source&gt; &lt;referral code&gt;" come from an invite link and fill the
        /// registration form.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            SentryTelemetry.Initialize();
            Log.NewLog += SentryTelemetry.AddLogBreadcrumb;
            DispatcherUnhandledException += (_, args) => SentryTelemetry.CaptureException(args.Exception, "app.dispatcher");
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex) SentryTelemetry.CaptureException(ex, "app.domain");
            };
            TaskScheduler.UnobservedTaskException += (_, args) => SentryTelemetry.CaptureException(args.Exception, "app.task");

            Dictionary.Load();
            var server = Settings.Instance.Network;
            SentryTelemetry.SetServer(server);
            Log.Add($"Старт лаунчера, сервер {server}");

            var authorization = new Authorization(new CApi(server));
            if (e.Args.Length == 2 && int.TryParse(e.Args[0], out var source))
                authorization.SetSource(source, e.Args[1]);
            authorization.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SentryTelemetry.Flush(TimeSpan.FromSeconds(2));
            base.OnExit(e);
        }

        /// <summary>Starts the launcher again and shuts this one down; false when the new process cannot start.</summary>
        public bool RestartApp()
        {
            try
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe)) return false;
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
                Shutdown();
                return true;
            }
            catch (Exception ex)
            {
                Log.Add("RestartApp: " + ex.Message, Cls.Enums.ELogType.Error);
                return false;
            }
        }
    }
}
