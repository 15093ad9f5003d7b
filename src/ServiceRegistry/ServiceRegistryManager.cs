/*
 * Keeps one service instance registered with the provider from ServiceRegistryProviderFactory and
 * renews that registration on a timer. StartServiceRegistryOperations first stops any earlier run,
 * then stores settings and instance data, registers, and starts a periodic heartbeat task. Stop
 * and Dispose deregister and end the heartbeat; the finalizer only ends the heartbeat. _provider,
 * _instanceInfo and _settings are shared by the calling thread and the heartbeat callback, and
 * _operationsStarted decides whether stopping deregisters. Failures in start, stop and heartbeat
 * are logged through the trace singleton rather than rethrown.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ZENMETRA.Common.Types.Settings.ServiceRegistry;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Exceptions;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Providers;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;
using ZENMETRA.Platform.Services.Hosting.Resource;
using ZENMETRA.Common.Types.Patterns;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry
{
    /// <summary>
    /// Service Registry Manager class. Use this class for accessing Service Registry Providers. 
    /// At this moment the only supported provider is Netflix Eureka (for details about eureka visit https://github.com/Netflix/eureka/wiki/Understanding-Eureka-Peer-to-Peer-Communication)
    /// This class is implemented as singleton and is supposed to be used as singleton. It implements also IDisposition pattern so on application dispose everything is cleaned up.
    /// </summary>
    public class ServiceRegistryManager : NSingleton<ServiceRegistryManager>, IDisposable
    {
        /// <summary>
        /// Set only after a successful registration and cleared after deregistration. Internal_Stop
        /// deregisters only while it is set, so a failed start leaves nothing to remove.
        /// </summary>
        private  bool _operationsStarted;
        private  IServiceRegistryProvider _provider;
        private  ServiceRegistryInstanceInfo _instanceInfo;
        /// <summary>
        /// The source is replaced on each heartbeat start and nulled on stop. The token starts as a
        /// default, non-cancelable value until the first start.
        /// </summary>
        private  CancellationTokenSource _heartbeatTimerTokenSource = null;
        private CancellationToken _heartbeatTimerToken = new CancellationToken();
        private  Task _heartbeatTimer = null;
        private  ServiceRegistrySettings _settings;

        /// <summary>
        /// This method starts the ServiceRegistry Operations. If there was already started ServiceRegistry Operations they will be closed and new ones reopened
        /// </summary>
        /// <param name="assembly">the assembly for the consumer operations</param>
        /// <param name="instanceInfo">the instanceInfo object pointing to the concret instance instance of the service</param>
        /// <param name="settings">Service registry settings</param>
        public void StartServiceRegistryOperations(Assembly assembly,  ServiceRegistryInstanceInfo instanceInfo, ServiceRegistrySettings settings)
        {
            // Stopping first deregisters any earlier instance before the new one registers. It
            // also leaves no heartbeat running if the new settings disable the registry.
            StopServiceRegistryOperations();

            // If the registry is disabled or either argument is missing, nothing starts and the
            // manager stays stopped.
            if (settings.Assigned() && settings.EnableServiceRegistry && instanceInfo.Assigned())
            {
                try
                {
                    _settings = settings;
                    _instanceInfo = instanceInfo;
                    _provider = ServiceRegistryProviderFactory.CreateServiceProvider(settings);
                    // Internal_Start reports failure by returning false, not by throwing, so the
                    // flag stays false and no heartbeat runs.
                    if (Internal_Start()) _operationsStarted = true; 
                }
                catch (Exception ex)
                {
                    _operationsStarted = false;
                    NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesHostingResources.ServiceRegistryStartError), ex.ToString())); 
                }
            }
        }
        /// <summary>
        /// Stops all service Registry Operations.
        /// </summary>
        public void StopServiceRegistryOperations()
        {
            Internal_Stop();
        }
        private void Internal_Stop()
        {
            try
            {
                if (_operationsStarted)
                {
                    // The heartbeat stops before deregistering. A heartbeat that ran after the
                    // delete would get a 404 and register the instance again.
                    StopHeartBeatTimerTask();
                    _provider.DeregisterService(_instanceInfo);
                    // If DeregisterService throws, this line is skipped and the flag stays set;
                    // the catch only logs the error.
                    _operationsStarted = false;
                }
            }
            catch (Exception ex)
            {
                NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesHostingResources.ServiceRegistryStopError), ex.ToString())); 
            }
        }
        private void StopHeartBeatTimerTask()
        {
            try
            {
                if (_heartbeatTimer.Assigned())
                {
                    Task[] tasksToClose = new Task[] { _heartbeatTimer };
                    tasksToClose.HandleTaskCancellation(_heartbeatTimerTokenSource, _heartbeatTimerToken, () => NSingleton<NTrace>.Instance().Info(Translator.Translate(ServicesHostingResources.HeartBeatTimerClosed)), (ex) => NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesHostingResources.ErrorClosingHeartBeatTimer), ex)));
                }
            }
            finally
            {
                // The finally clears both fields even if cancellation handling throws, so a later
                // stop finds no timer to close.
                _heartbeatTimer = null;
                _heartbeatTimerTokenSource = null;
            }
        }
        private bool Internal_Start()
        {
            try
            {
                // Registration must succeed before the heartbeat starts. If it throws, no timer is
                // created and false is returned.
                _provider.RegisterService(_instanceInfo);
                NSingleton<NTrace>.Instance().Info(string.Format(Translator.Translate(ServicesHostingResources.ServiceRegisteredToProvider), _provider.GetProviderName()));
                StartHeartBeatTimerTask();
                return true;
            }
            catch(Exception ex) { 
              NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesHostingResources.ServiceRegistryStartError), ex.GetBaseExceptionMessage())); 
            }
            return false;
        }
        private void StartHeartBeatTimerTask()
        {
            _heartbeatTimerTokenSource = new CancellationTokenSource(); 
            _heartbeatTimerToken = _heartbeatTimerTokenSource.Token;
            // Fires at an interval of HeartBeatInterval seconds; with 30, one heartbeat PUT is
            // sent per 30 seconds.
            _heartbeatTimer = TaskLibExtensions.PeriodicTask(() =>
                {
                    try
                    {
                        _provider.SendHeartBeatFor(_instanceInfo);
                    }
                    catch (Exception ex)
                    {
                        // Provider calls block with Wait, which wraps failures in an
                        // AggregateException, so the missing-registration case is also checked one
                        // level down.
                        if (ex is RegistrationNotFoundException || ex.InnerException is RegistrationNotFoundException)
                        {
                            NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesHostingResources.RegistrationNotFoundError), _instanceInfo.HostName));
                            // When the registry has lost the instance, the old timer is stopped,
                            // and Internal_Start registers again with a fresh timer and token
                            // source.
                            StopHeartBeatTimerTask();
                            if (Internal_Start()) _operationsStarted = true; 
                        }
                        else
                        {
                            NSingleton<NTrace>.Instance().Error(string.Format(Translator.Translate(ServicesHostingResources.ServiceRegistryHeatbeatSendError), ex.GetBaseExceptionMessage()));
                        }
                    }
                }
                , TimeSpan.FromSeconds(_settings.HeartBeatInterval), _heartbeatTimerToken
                , TaskScheduler.Default
                , false);

            NSingleton<NTrace>.Instance().Info(string.Format(Translator.Translate(ServicesHostingResources.HeartBeatTimerTaskInitialized), GetType().Name));
        }
        /// <summary>
        /// Disposition call
        /// </summary>
        public void Dispose()
        {
            Internal_Stop();
            // Dispose has already deregistered and stopped the timer, so finalization is skipped.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~ServiceRegistryManager()
        {
            // The finalizer only stops the heartbeat and makes no deregistration call.
            StopHeartBeatTimerTask();
        }
    }
}
