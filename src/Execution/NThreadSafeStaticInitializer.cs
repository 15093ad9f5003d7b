/*
 * Runs each service start-up step once, safely across threads, and counts manager start and stop
 * requests. Settings, trace and DAL each have their own lock and flag. The first caller runs the
 * step supplied by a subclass, and later callers see the flag and return. StartManager starts
 * health monitoring, service registry operations and the subclass managers on the first request,
 * and counts every request. StopManager stops them all only when the last request is released.
 * Subclasses supply the Do* steps and may override the settings and assembly hooks.
 */
using ZENMETRA.Common.Localization.Resource;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Monitoring.Types.Settings;
using ZENMETRA.Platform.Services.Hosting.Health;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;
using ZENMETRA.Security.OAuth;
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace ZENMETRA.Platform.Services.Hosting.Execution {
    public abstract class NThreadSafeStaticInitializer {
        #region Private Fields
        /// <summary>
        /// NoRecursion: if a Do* step calls back into the same Initialize method on the same
        /// thread, entering the lock again throws.
        /// </summary>
        private ReaderWriterLockSlim settingsLocker = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private ReaderWriterLockSlim traceLocker = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private ReaderWriterLockSlim dalLocker = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private ReaderWriterLockSlim managerLocker = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Each flag is set only after its steps finish. If a step throws, the flag stays false and
        /// the next call runs the steps again.
        /// </summary>
        private bool settingsConfigured = false;
        private bool traceConfigured = false;
        private bool dalConfigured = false;
        /// <summary>
        /// Number of StartManager calls not yet matched by StopManager; read and changed only under
        /// managerLocker.
        /// </summary>
        private long managerConfigRequests = 0;
        #endregion

        #region Protected Methods
        protected abstract void DoInitializeLocalization();
        protected abstract void DoInitializeSettings();
        protected abstract void DoInitializeTrace();
        protected abstract void DoInitializeDAL();
        protected abstract void DoStartManager();
        protected abstract void DoStopManager();

        /// <summary>
        /// The base returns null, and StartManager passes that value on unchanged.
        /// </summary>
        protected virtual HealthSettings GetServiceHealthSettings() {
            return null; //default value
        }

        protected virtual ZENMETRA.Common.Types.Settings.ServiceRegistry.ServiceRegistrySettings GetServiceRegistrySettings() {
            return null; //default value
        }

        protected virtual ServiceRegistryInstanceInfo GetInstanceInfoForServiceRegistry() {
            return null; //default value
        }

        /// <summary>
        /// GetType gives the runtime subclass, so the default is the derived service's assembly,
        /// not this one.
        /// </summary>
        protected virtual Assembly GetSecurityInfoAssembly() {
            return this.GetType().Assembly;
        }

        /// <summary>
        /// Exceptions are logged and turned into false; InitializeSettings ignores the result, so a
        /// failed registration does not block settingsConfigured.
        /// </summary>
        protected virtual bool RegisterApp() {
            try {
                return OAuthIdentityManager.RegisterApp(GetSecurityInfoAssembly());
            } catch (Exception ex) {
                NSingleton<NTrace>.Instance().Error(ex);
                return false;
            }
        }

        #endregion

        #region Private Methods
        private bool ManagerConfigured() {
            return this.managerConfigRequests > 0;
        }
        private void IncrementManagerRequest() {
            this.managerConfigRequests += 1;
        }
        private void DecrementManagerRequest() {
            this.managerConfigRequests -= 1;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// The same upgradeable-then-write pattern is used in InitializeTrace and InitializeDAL.
        /// </summary>
        public void InitializeSettings() {
            try {
                // Only one thread at a time can hold the upgradeable lock, so concurrent first
                // callers queue here; once the first finishes, the rest see the flag and return.
                settingsLocker.EnterUpgradeableReadLock();
                if (this.settingsConfigured) {
                    return; //double logic, process can enter write lock when there is no need
                }
                settingsLocker.EnterWriteLock();
                // Settings, localization and app registration all run inside the write lock, in
                // this order.
                DoInitializeSettings();
                DoInitializeLocalization();
                RegisterApp();
                this.settingsConfigured = true;
            } finally {
                // On the early return the write lock was never taken, so it is released only if
                // held. It must be released before the upgradeable lock.
                if (settingsLocker.IsWriteLockHeld) {
                    settingsLocker.ExitWriteLock();
                }
                settingsLocker.ExitUpgradeableReadLock();
            }
        }

        public void InitializeTrace() {
            try {
                traceLocker.EnterUpgradeableReadLock();
                if (this.traceConfigured) {
                    return; //double logic, process can enter write lock when there is no need
                }
                traceLocker.EnterWriteLock();
                //default root path is current patform
                NTrace.RootPath = AppDomain.CurrentDomain.BaseDirectory;
                // A RootPath set inside DoInitializeTrace replaces the default above.
                DoInitializeTrace();

                // Configure runs after RootPath is assigned, so it uses the path in force.
                NSingleton<NTrace>.Instance().Configure(true);
                this.traceConfigured = true;
            } finally {
                if (traceLocker.IsWriteLockHeld) {
                    traceLocker.ExitWriteLock();
                }
                traceLocker.ExitUpgradeableReadLock();
            }
        }

        public void InitializeDAL() {
            try {
                dalLocker.EnterUpgradeableReadLock();
                if (this.dalConfigured) {
                    return; //double logic, process can enter write lock when there is no need
                }
                dalLocker.EnterWriteLock();
                DoInitializeDAL();
                this.dalConfigured = true;
            } finally {
                if (dalLocker.IsWriteLockHeld) {
                    dalLocker.ExitWriteLock();
                }
                dalLocker.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// The write lock makes the check, the start and the increment one atomic step.
        /// </summary>
        public void StartManager() {
            try {
                managerLocker.EnterWriteLock();
                if (!ManagerConfigured()) //is managers started ?
                {
                    // Both the health monitor and the registry receive the same assembly from
                    // GetSecurityInfoAssembly.
                    NSingleton<ServiceHealthInitializer>.Instance().StartMonitoringOrUpdateSettings(GetSecurityInfoAssembly(), GetServiceHealthSettings());

                    NSingleton<ServiceRegistryManager>.Instance().StartServiceRegistryOperations(GetSecurityInfoAssembly(), GetInstanceInfoForServiceRegistry(), GetServiceRegistrySettings());

                    DoStartManager(); // managers should be started once.
                }
                // Counted on every call. Example: two starts give 2, the first StopManager leaves
                // 1 and the managers running, and the second brings it to 0 and stops them.
                IncrementManagerRequest(); //keep Starting requests in mind, so that we can close when all clients release services
            } finally {
                managerLocker.ExitWriteLock();
            }
        }

        public void StopManager() {
            try {
                managerLocker.EnterWriteLock();
                // This guard keeps the count from going below zero. A StopManager with no matching
                // start still runs the stop path, because the count is 0.
                if (ManagerConfigured()) {
                    DecrementManagerRequest();
                }
                if (!ManagerConfigured()) {
                    // Shuts down in the reverse order of StartManager: subclass managers first,
                    // then health monitoring, then the registry.
                    DoStopManager();
                    NSingleton<ServiceHealthInitializer>.Instance().StopMonitoring();
                    NSingleton<ServiceRegistryManager>.Instance().StopServiceRegistryOperations();
                }
            } catch (Exception ex) {
                NSingleton<NTrace>.Instance().Error(ex);
            } finally {
                managerLocker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Uses this.GetType().Assembly directly rather than GetSecurityInfoAssembly, and takes no
        /// lock.
        /// </summary>
        public void UpdateHealtMonitoringSettings(HealthSettings settings) {
            NSingleton<ServiceHealthInitializer>.Instance().StartMonitoringOrUpdateSettings(this.GetType().Assembly, settings);
        }
        #endregion
    }
}
