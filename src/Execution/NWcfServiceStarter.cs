/*
 * Lazily builds, opens and closes one WCF ServiceHost for TWcfService per singleton starter, with
 * virtual hooks that let derived starters change protocol, bindings, host type and logging. Start
 * configures tracing first. It then opens the host at once or, when a connection control provider
 * is given and cannot connect, retries through a timer until it can. Opening and closing run fixed
 * sequences of Before/After hooks around Host.Open and Host.Close. Failures are logged and kept in
 * fLastError instead of being thrown, and Start reports success by that field, while _lock guards
 * lazy host creation and the retry timer against Stop.
 */
using ZENMETRA.Common.Types.Settings;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZENMETRA.Platform.Services.Client.Utils.ConfigurationManager;
using ZENMETRA.Platform.Services.Hosting.Resource;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Hosting.Extensions;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Platform.Services.Client.Utils;
using System.Timers;

namespace ZENMETRA.Platform.Services.Hosting.Execution
{
    public class NWcfServiceStarter<TInstance, TWcfService, TWcfInterface> : NSingleton<TInstance>, INWcfServiceStarter
        where TInstance : new()
        where TWcfService : NService, new()
        where TWcfInterface : INService
    {
        internal delegate void AfterStartServiceHandler();

        /// <summary>
        /// Shared by the Host getter and the timer logic; the timer checks made under it let
        /// StopService cancel retries that are already running.
        /// </summary>
        private object _lock = new object();

        private Timer _startTimer;
        /// <summary>
        /// Retry period in milliseconds, also shown as seconds (15000 / 1000 = 15) in the retry
        /// error message.
        /// </summary>
        private int _startTimerInterval = 15000;

        private ServiceHost _host;

        /// <summary>
        /// Last exception from StartService or StopService; null means the last attempt succeeded
        /// or is still pending on the retry timer.
        /// </summary>
        private Exception fLastError;
        private AfterStartServiceHandler _afterStartService;

        /// <summary>
        /// Double-checked creation: the outer check avoids locking once a host exists, and the
        /// inner one stops two threads from both building a host. BeforeCreateHost runs before each
        /// creation, so tracing and DAL setup run again after StopService clears _host.
        /// </summary>
        internal ServiceHost Host
        {
            get
            {
                if (_host.NotAssigned())
                {
                    lock (_lock)
                    {
                        if (_host.Assigned())
                            return _host;

                        BeforeCreateHost();
                        _host = CreateNewHost();
                    }
                }

                return _host;
            }
        }

        public string ServiceName
        {
            get;set;
        }

        /// <summary>
        /// Returns true when no error was recorded. If the provider cannot connect, the retry timer
        /// is started and the last error is cleared, so the result is true even though the host is
        /// not open yet.
        /// </summary>
        bool INWcfServiceStarter.Start()
        {
            SetStartupNTraceSettings();

            var connectionControlProvider = GetConnectionControlProvider();

            if (connectionControlProvider.Assigned())
            {
                var ret = connectionControlProvider.Connect();

                if (!ret)
                {
                    StartSettingsServiceConnectControlTimer();
                }
                else
                {
                    StartService();
                }

                return fLastError.NotAssigned();
            }
            else
            {
                StartService();

                return fLastError.NotAssigned();
            }
        }

        /// <summary>
        /// Runs the service interactively: start, wait for Enter, stop, then wait for a second
        /// Enter so the closing log stays on screen.
        /// </summary>
        public void StartConsole()
        {
            ((INWcfServiceStarter)this).Start();
                Console.ReadLine();

            ((INWcfServiceStarter)this).Stop();

            NTrace.Instance().Info(ServicesHostingResources.PressAnyKeyToEndProgram.Translate(true), false);
                Console.ReadLine();
        }

        void INWcfServiceStarter.Stop()
        {
            StopService();
        }

        private void ClearLastError()
        {
            fLastError = null;
        }

        protected string Internal_GetEndpointAddress()
        {
            var endpointAddress = GetEndpointAddress();

            if (endpointAddress.NotAssigned())
            {
                throw new Exception(GetDescriptionPrefix() + " " +  Common.Localization.Resource.ResourceEnum.ServiceEndpointAddressIsNotFound.Translate(true).Value);
            }

            if (!endpointAddress.StartsWith(GetProtocol().Replace(":", "")))
            {
                 endpointAddress = GetProtocol() + endpointAddress;
            }

            endpointAddress = ReplaceEndpointAddress(endpointAddress);
            ServiceAddressIs(endpointAddress);

            return endpointAddress;
        }

        /// <summary>
        /// For each binding info, adds an endpoint for TWcfInterface and tags it for discovery with
        /// ServiceName. It also adds a metadata exchange endpoint whose custom binding comes from
        /// GetCustomMetadataExchangeEndpoint, which is null unless overridden.
        /// </summary>
        protected void AddServiceEndPoints(ref ServiceHost host)
        {
            System.ServiceModel.Description.ServiceEndpoint localEndpoint = null;

            foreach (NServiceBindingInfo bnd in GetBindings())
            {
                localEndpoint =  host.AddServiceEndpoint(typeof(TWcfInterface), bnd.Binding, bnd.ServiceAddress);
                localEndpoint.AddEndpointDiscoveryBehavior(new[] { ServiceName });
                host.AddMetadataExchangeEndpoint(bnd, GetCustomMetadataExchangeEndpoint(bnd));
            }
        }

        protected virtual String GetProtocol()
        {
            return "net.tcp:";
        }

        protected virtual CustomBinding GetCustomMetadataExchangeEndpoint(NServiceBindingInfo bnd)
        {
            return null;
        }

        protected virtual ServiceHost CreateNewHost(Type serviceType, string serviceAddress)
        {
            return new ServiceHost(serviceType, new Uri(serviceAddress));
        }

        protected virtual void BeforeCreateHost()
        {
            ConfigureNTrace();

            ConfigureDAL();
        }

        /// <summary>
        /// Routes host lifecycle events to the virtual logging hooks, then adds metadata behavior,
        /// endpoints, the authorization inspector, behaviors taken from the service type and the
        /// address filter behavior. The host is returned unopened. An exception from
        /// Internal_GetEndpointAddress propagates out of the Host getter.
        /// </summary>
        protected virtual ServiceHost CreateNewHost()
        {
            Type svcType = typeof(TWcfService);

            ServiceHost localHost = CreateNewHost(svcType, Internal_GetEndpointAddress());

            localHost.Opening += delegate (object sender, EventArgs e) { ServiceHostOpening(); };
            localHost.Opened += delegate (object sender, EventArgs e) { ServiceHostOpened(); };
            localHost.Closing += delegate (object sender, EventArgs e) { ServiceHostClosing(); };
            localHost.Closed += delegate (object sender, EventArgs e) { ServiceHostClosed(); };
            localHost.UnknownMessageReceived += delegate (object sender, UnknownMessageReceivedEventArgs e) { ServiceUnknownMessageReceived(e.Message.ToString()); };

            localHost.AddServiceMetadataBehavior();

            ServiceCreating();

            AddServiceEndPoints(ref localHost);

            EndPointOpening();

            localHost.AddAuthorizationInspector(svcType);
            localHost.AddBehaviors(svcType);

            localHost.Description.Behaviors.Add(new NServiceAddressFilterBehaviour());

            return localHost;
        }

        /// <summary>
        /// Clears the last error so Start reports success while retries are pending, and the
        /// attempts repeat every 15 seconds until a connect succeeds or Stop drops the timer.
        /// </summary>
        private void StartSettingsServiceConnectControlTimer()
        {
            ClearLastError();

            _startTimer = new Timer(_startTimerInterval);
            _startTimer.Elapsed += _startTimer_Elapsed;
            _startTimer.Start();
        }

        private void _startTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped first so no further tick starts while this attempt runs, and each branch
            // below decides whether to start it again.
            _startTimer.Stop();

            try
            {
                var connectionControlProvider = GetConnectionControlProvider();

                if (connectionControlProvider.Assigned() &&
                    connectionControlProvider.Connect())
                {
                    // Stop drops the timer under this lock, so a tick that outlived Stop opens
                    // nothing.
                    lock (_lock)
                    {
                        if (_startTimer.Assigned())
                            StartService();
                    }
                }
                else
                {
                    // Logs the provider name, or a generic provider label when it has none, and
                    // the retry delay in seconds.
                    NTrace.Instance().Error(string.Format(ServicesHostingResources.SettingsProviderConnectionError.Translate(true)
                        , connectionControlProvider.GetName().Assigned() ?
                        connectionControlProvider.GetName() : ServicesHostingResources.SettingsProvider.Translate(true)
                        ,
                        (_startTimerInterval / 1000).ToString())
                        , false);

                    // Schedule the next attempt.
                    _startTimer.Start();
                }
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex, false);

                // A failed attempt schedules the next one too, unless Stop dropped the timer.
                lock (_lock)
                {
                    if (_startTimer.Assigned())
                        _startTimer.Start();
                }
            }
        }

        /// <summary>
        /// Runs before anything else, and a failure here is swallowed so it cannot block startup.
        /// </summary>
        private void SetStartupNTraceSettings()
        {
            try
            {
                NTrace.Instance().Configure(false);
            }
            catch { }
        }

        /// <summary>
        /// Lock-free add: the handler is combined with the current delegate and published with
        /// CompareExchange. If another thread changed the field in between, the returned value
        /// differs from expected and the loop retries with that newer value.
        /// </summary>
        internal event AfterStartServiceHandler AfterStartService
        {
            add
            {
                AfterStartServiceHandler current = _afterStartService;

                AfterStartServiceHandler expected;

                do
                {
                    expected = current;
                    var combined = (AfterStartServiceHandler)System.Delegate.Combine(expected, value);

                    current = System.Threading.Interlocked.CompareExchange(ref _afterStartService, combined, expected);
                }

                while (current != expected);
            }
            // Same retry loop as add, using Delegate.Remove to drop the handler.
            remove
            {
                AfterStartServiceHandler current = _afterStartService;

                AfterStartServiceHandler expected;

                do
                {
                    expected = current;

                    var remaining = (AfterStartServiceHandler)System.Delegate.Remove(expected, value);

                    current = System.Threading.Interlocked.CompareExchange(ref _afterStartService, remaining, expected);
                }

                while (current != expected);
            }
        }

        /// <summary>
        /// Opens the host directly, skipping the tracing setup and the connection check done by
        /// Start.
        /// </summary>
        internal bool Internal_Start()
        {
            StartService();

            return fLastError.NotAssigned();
        }

        /// <summary>
        /// Order: BeforeHostOpen, Open, AfterHostOpen, then the AfterStartService subscribers, and
        /// the Host getter creates the host on first use here. Any exception ends the sequence and
        /// is logged and stored in fLastError.
        /// </summary>
        internal void StartService()
        {
            try
            {
                ClearLastError();

                BeforeHostOpen(Host);

                Host.Open();

                AfterHostOpen(Host);

                if (_afterStartService.Assigned())
                {
                    _afterStartService();
                }
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error((fLastError = ex).Message, false);
            }
        }

        /// <summary>
        /// Disposes any retry timer under the lock first, so a pending tick finds it null and opens
        /// nothing. It then runs BeforeHostClose, Abort and Close, and AfterHostClose.
        /// </summary>
        internal void StopService()
        {
            try
            {
                ClearLastError();

                lock (_lock)
                {
                    if (_startTimer.Assigned())
                    {
                        _startTimer.Dispose();
                        _startTimer = null;
                    }
                }

                BeforeHostClose(Host);

                Host.Abort();
                Host.Close();

                AfterHostClose(Host);
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error((fLastError = ex).Message, false);
            }
            finally
            {
                // Runs even after an error: closes a host left open and clears _host, so the next
                // Host access builds a new one.
                if (_host.Assigned() && _host.State != CommunicationState.Closed)
                    _host.Close();

                _host = null;
            }
        }

        /// <summary>
        /// Called from Internal_GetEndpointAddress with the final address; the default only logs
        /// it.
        /// </summary>
        protected virtual void ServiceAddressIs(string address)
        {
            NTrace.Instance().Warn(Common.Localization.Resource.ResourceEnum.ServiceEndpointIs.Translate(true, address).Value, false);
        }

        protected virtual void ServiceHostClosed()
        {
            NTrace.Instance().Info(GetDescriptionPrefix() + ServicesHostingResources.ServiceIsClosed.Translate(true), false);
        }

        protected virtual void ServiceHostClosing()
        {
            NTrace.Instance().Info(GetDescriptionPrefix() + ServicesHostingResources.ClosingService.Translate(true), false);
        }

        protected virtual void ServiceHostOpened()
        {
            NTrace.Instance().Info(GetDescriptionPrefix() + ServicesHostingResources.ServiceIsOpened_WaitingConnections.Translate(true), false);
        }

        protected virtual void ServiceHostOpening()
        {
            NTrace.Instance().Info(GetDescriptionPrefix() + ServicesHostingResources.OpeningService.Translate(true), false);
        }

        protected virtual void ServiceUnknownMessageReceived(string errorMessage)
        {
            NTrace.Instance().Error(GetDescriptionPrefix() + string.Format(ServicesHostingResources.Service_UnknownException.Translate(true), errorMessage), false);
        }

        protected virtual void ServiceCreating()
        {
            NTrace.Instance().Info(GetDescriptionPrefix() + ServicesHostingResources.CreatingService.Translate(true), false);
        }

        protected virtual void EndPointOpening()
        {
            NTrace.Instance().Info(GetDescriptionPrefix() + ServicesHostingResources.OpeningEndPoint.Translate(true), false);
        }

        protected virtual void BeforeHostClose(ServiceHost host)
        {
        }

        protected virtual void AfterHostClose(ServiceHost host)
        {
        }

        protected virtual void ConfigureDAL()
        {
        }

        protected virtual void ConfigureNTrace()
        {
        }

        protected virtual void BeforeHostOpen(ServiceHost host)
        {
        }

        protected virtual void AfterHostOpen(ServiceHost host)
        {
        }

        /// <summary>
        /// Default reads the address from NWcfUtils.GetEndpointAddress, and overrides can supply
        /// another source.
        /// </summary>
        protected virtual string GetEndpointAddress()
        {
            return NWcfUtils.GetEndpointAddress();
        }

        protected virtual string ReplaceEndpointAddress(string address)
        {
            return address;
        }

        /// <summary>
        /// Default is a single unsecured net.tcp binding at the base address.
        /// </summary>
        protected virtual NServiceBindingInfo[] GetBindings()
        {
            return new NServiceBindingInfo[]
            {
                new NServiceBindingInfo("",NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, false))
            };
        }

        protected virtual string GetDescriptionPrefix()
        {
            return " [Net Tcp Service] ";
        }

        /// <summary>
        /// Null by default, which makes Start open the host immediately with no connection check.
        /// </summary>
        protected virtual INConnectionControl GetConnectionControlProvider()
        {
            return null;
        }
    }
}
