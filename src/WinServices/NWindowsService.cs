/*
 * Hosts one or more WCF service starters inside a Windows service, or in a console window when
 * "/console" is passed. A derived class supplies a name and its starters. OnStart names and starts
 * each starter, and OnStop stops them. The static entry points read the owner assembly's GUID, may
 * configure tracing, and then call either the console handler or the service handler; the
 * single-instance variant also holds a machine-wide named mutex. The static
 * initialization-completed event is shared by all instances and is raised once the starters have
 * been started, in both the service and the console paths.
 */
using ZENMETRA.Common.Types.Settings;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Platform.Services.Hosting.Execution;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceProcess;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using ZENMETRA.Common.Localization.Resource;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;

namespace ZENMETRA.Platform.Services.Hosting.WinServices
{
    public abstract class NWindowsService : ServiceBase
    {
        protected abstract string GetServiceName();


        public delegate void InitializationCompleted();
        public delegate void ExecModeHandler();

        private static InitializationCompleted fInitializationCompleted;
        /// <summary>
        /// Lock-free add and remove: each retries the combine or remove until CompareExchange finds
        /// the field unchanged since it was read, so concurrent subscribers never overwrite each
        /// other.
        /// </summary>
        public static event InitializationCompleted OnInitializationCompleted
        {
            add
            {
                var current = fInitializationCompleted;
                InitializationCompleted expected;
                do
                {
                    expected = current;
                    // When nothing is subscribed yet, expected is null and Combine returns just
                    // the new handler.
                    var combined = (InitializationCompleted)Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange(ref fInitializationCompleted, combined, expected);
                } while (current != expected);
            }
            remove
            {
                var current = fInitializationCompleted;
                InitializationCompleted expected;
                do
                {
                    expected = current;
                    var remaining = (InitializationCompleted)Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange(ref fInitializationCompleted, remaining, expected);
                } while (current != expected);
            }
        }


        protected abstract System.Collections.Generic.IEnumerable<INWcfServiceStarter> GetWcfServiceStarter();

        /// <summary>
        /// GetServiceName is called here, before the derived constructor body has run, so it must
        /// not rely on derived instance state.
        /// </summary>
        public NWindowsService()
        {
            NTrace.RootPath = System.AppDomain.CurrentDomain.BaseDirectory;
    
            // Spaces become underscores, so a name of "Order Host" yields the fixed prefix
            // followed by "_Order_Host".
            this.ServiceName = "CONTOSO" + "_" + GetServiceName().Replace(" ", "_");
        
            this.CanStop = true;
            this.CanShutdown = true;
            this.CanPauseAndContinue = false;
            this.CanHandlePowerEvent = false;
            this.CanHandleSessionChangeEvent = false;
        }

        #region Service Process Metodlari 
        protected override void OnStart(System.String[] args)
        {
            // Becomes true if at least one starter reports success; the starters that fail are not
            // retried.
            var servicesStarted = false;

            foreach (var i in GetWcfServiceStarter())
            {
                // Each starter gets the Windows service name plus an underscore and the shared
                // version string.
                i.ServiceName = this.ServiceName + "_" + ZENMETRA.Common.Utils.Extensions.CommonExtensions.GetZENMETRAVersionServiceStr();
                if (i.Start())
                    servicesStarted = true;
            }

            // The completion handlers run even when no starter succeeded, before the exception
            // below is thrown.
            Fire_InitializationCompleted();

            if (!servicesStarted)
            {
                var errMsg = "Çalıştırılacak wcf servisi bulunamadı. Bu durum servis adres ayarlarının boş olmasından kaynaklanıyor olabilir.";
                NSingleton<NTrace>.Instance().Error(errMsg, false);
                // An exception thrown from OnStart makes the service controller report that the
                // start failed.
                throw new Exception(errMsg);
            }

            base.OnStart(args);
            
        }

        /// <summary>
        /// GetWcfServiceStarter is called again here, so the starters started in OnStart are
        /// stopped only if this call returns those same objects.
        /// </summary>
        protected override void OnStop()
        {
            foreach (var i in GetWcfServiceStarter())
                i.Stop();

            base.OnStop();
        }


        public static void InitializeInstance(string[] args, ExecModeHandler cmHnd, ExecModeHandler smHnd, NTraceSettings traceSettings = null, string traceRootPath = null)
        {
            var ownerAssembly = GetOwnerAssembly();
            // The GUID attribute identifies the application and is required; without it a
            // translated error is thrown before any handler runs.
            var guid = ownerAssembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true).FirstOrDefault() as System.Runtime.InteropServices.GuidAttribute;
            if (guid.NotAssigned())
            {
                throw new Exception(Translator.Translate(ResourceEnum.ExecApp_GuidAttributeCouldNotBeFound, true).Value);
            }

            // Indexing [0] requires an AssemblyTitleAttribute on the owner assembly; otherwise
            // this line throws.
            var title = ((System.Reflection.AssemblyTitleAttribute)ownerAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), true)[0]).Title;

            if (traceSettings.Assigned())
                SetTraceSettings(traceSettings, traceRootPath);

            // Any argument equal to "/console", ignoring case, selects the console handler;
            // "/Console" matches but "-console" does not.
            if (args.ToList().Where((a) => a.Equals("/console", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
            {
                cmHnd();
            }
            else
            {
                smHnd();
            }
        }

        public static void InitializeForSingleInstance(string[] args, ExecModeHandler cmHnd, ExecModeHandler smHnd, NTraceSettings traceSettings = null, string traceRootPath = null)
        {
            var ownerAssembly = GetOwnerAssembly();
            var guid = ownerAssembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true).FirstOrDefault() as System.Runtime.InteropServices.GuidAttribute;
            if (guid.NotAssigned())
            {
                throw new Exception(Translator.Translate(ResourceEnum.ExecApp_GuidAttributeCouldNotBeFound, true).Value);
            }

            var title = ((System.Reflection.AssemblyTitleAttribute)ownerAssembly.GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), true)[0]).Title;

            if (traceSettings.Assigned())
                SetTraceSettings(traceSettings, traceRootPath);

            // The "Global\" prefix makes the mutex visible across all sessions on the machine; the
            // version string in the name lets different versions run side by side.
            using (var mutex = new Mutex(false, string.Format(@"Global\{0}_{1}", guid.Value, ZENMETRA.Common.Utils.Extensions.CommonExtensions.GetZENMETRAVersionServiceStr())))
            {
                // A zero timeout returns at once; false means another process owns the mutex, so
                // startup fails with the AppWithIDAlreadyRunning message.
                if (!mutex.WaitOne(0, false))
                {
                    throw new Exception(string.Format(ZENMETRA.Platform.Services.Hosting.Resource.Translator.Translate(
                      ZENMETRA.Platform.Services.Hosting.Resource.ServicesHostingResources.AppWithIDAlreadyRunning, true), guid.Value, title));
                }

            // The handler runs inside the using block, so the mutex object stays alive for the
            // whole run.
            if (args.ToList().Where((a) => a.Equals("/console", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    cmHnd();
                }
                else
                {
                    smHnd();
                }
            }
        }

        public static void StartConsole(IEnumerable<INWcfServiceStarter> starterList)
        {
            // A null list returns at once without starting anything or raising the event.
            if (starterList.NotAssigned())
            {
                return;
            }

            foreach (var i in starterList)
            {
                // Start results are ignored here, unlike OnStart, so the console run continues
                // even if every starter fails.
                i.Start();
            }

            Fire_InitializationCompleted();

            // Blocks until a line is entered, then stops all starters and waits for one more line
            // before returning.
            Console.ReadLine();

            foreach (var i in starterList)
                i.Stop();

            NSingleton<NTrace>.Instance().Info(ZENMETRA.Platform.Services.Hosting.Resource.Translator.Translate(ZENMETRA.Platform.Services.Hosting.Resource.ServicesHostingResources.PressAnyKeyToEndProgram, true), false);

            Console.ReadLine();
        }
        #endregion

        #region Private Utils
        private static void SetTraceSettings(NTraceSettings traceSettings, string traceRootPath)
        {
            // Without an explicit root path, the directory of the owner assembly's CodeBase file
            // is used.
            NTrace.RootPath = string.IsNullOrEmpty(traceRootPath) ? System.IO.Path.GetDirectoryName(new Uri(GetOwnerAssembly().CodeBase).LocalPath) : traceRootPath;
            NTrace.TraceSettings = traceSettings;
            NSingleton<NTrace>.Instance().Configure(true);
        }

        private static void Fire_InitializationCompleted()
        {
            // Reads the static field shared by every instance; if there are no subscribers,
            // nothing runs.
            if (fInitializationCompleted.Assigned())
                fInitializationCompleted();
        }

        private static Assembly GetOwnerAssembly()
        {
            // GetEntryAssembly can be null when the process is started from unmanaged code; then
            // this hosting assembly itself is used.
            return System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        }

        #endregion
    }

    /// <summary>
    /// Adds no behaviour to the base class; it only gives duplex hosts a distinct type to derive
    /// from.
    /// </summary>
    public abstract class NDuplexWindowsService : NWindowsService
    {
        public NDuplexWindowsService() : base() { }
    }
}
