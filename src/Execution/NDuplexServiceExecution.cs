/*
 * Tracks connected duplex clients by their callback channel and checks them on a timer. Subscribe
 * stores each callback with a new ID. Start creates a repeating timer that calls IsAlive on every
 * stored callback through CBParallelExecution. That same helper runs every broadcast, including
 * CloseService. When a callback throws, its entry is removed, logged and its connection closed, so
 * dead clients drop out on the next tick. Stop disposes the timer so Start can create a new one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Threading.Tasks;

using System.Timers;

using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Types.Patterns;

using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Client.SharedTypes; 

using ZENMETRA.Platform.Services.Hosting.Resource;

namespace ZENMETRA.Platform.Services.Hosting.Execution
{
    public abstract class NDuplexServiceExecution<TCallbackIntf>   where TCallbackIntf : INServiceCallback
    {
        #region Private Fields
        private Timer IsAliveTimer = null;
        #endregion

        #region use when service calls callback
        /// <summary>
        /// Reported to each subscriber. Start replaces it, with a minimum of 5.
        /// </summary>
        private int ClientValidationTimeoutSecs = 5; 

        /// <summary>
        /// Keyed by the callback object itself, so one channel maps to at most one entry.
        /// </summary>
        private ConcurrentDictionary<TCallbackIntf,NDuplexCallbackInfo> CallbackDict = new ConcurrentDictionary<TCallbackIntf,NDuplexCallbackInfo>();

        protected delegate void CBParallelExecutionBlockDelegate(TCallbackIntf cb);
        private void IsAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.CBParallelExecution((cb) =>
            {
                cb.IsAlive();
            });
        }
        protected void CBParallelExecution(CBParallelExecutionBlockDelegate codeBlock)
        {
            if (codeBlock.NotAssigned())
            {
                throw new ArgumentNullException("codeBlock");
            }


            // When nothing is registered the method returns here, because a MaxDegreeOfParallelism
            // of 0 would make ParallelOptions throw.
            var callbackCount = CallbackDict.Keys.Count;

            if (callbackCount == 0)
                return;

            var parallelOptions = new ParallelOptions();
            // One worker per callback, so a slow client does not hold up the others.
            parallelOptions.MaxDegreeOfParallelism = callbackCount;
            
            // Keys on a ConcurrentDictionary returns a snapshot copy, so entries removed by
            // faulted workers do not disturb this loop.
            Parallel.ForEach(CallbackDict.Keys.AsEnumerable(), parallelOptions, (cb) =>
           {
               try
               {
                   codeBlock.Invoke(cb);

               }
               catch (Exception ex)
               {
                   NDuplexCallbackInfo callbackInfo;
                   // Only the thread that wins TryRemove logs and closes the channel, so a
                   // callback is closed once even if it faults twice. Exceptions are never
                   // rethrown to the caller.
                   if (CallbackDict.TryRemove(cb, out callbackInfo))
                   {
                       NSingleton<NTrace>.Instance().Warn(String.Format(Translator.Translate(ServicesHostingResources.CallbackEndPointFaulted_ClosingConnWithID,true), callbackInfo.Id));
                       NSingleton<NTrace>.Instance().Warn(ZENMETRA.Common.Localization.Resource.Translator.Translate(ZENMETRA.Common.Localization.Resource.ResourceEnum.Exception_Occured_Details,true, ex.Message));
                       NWcfUtils.CloseConnection((System.ServiceModel.ICommunicationObject)cb);
                   }
               }
           });
        }

        /// <summary>
        /// Returns the stored info, or null when the callback was never added or is already
        /// removed.
        /// </summary>
        public NDuplexCallbackInfo? RemoveCallback(TCallbackIntf sender)
        {
            NDuplexCallbackInfo info; 
            if (CallbackDict.TryRemove(sender,out info))
            {
                return info;
            }
            return null;
        }
        public string Subscribe(TCallbackIntf Callback,string subscriberInfo, out int clientValidationTimeoutSecs)
        {
            clientValidationTimeoutSecs = this.ClientValidationTimeoutSecs;

            string subscriberID = Guid.NewGuid().ToString("N");
            // If this callback is already registered, TryAdd keeps the existing entry and returns
            // false, but the new ID is still logged and returned.
            CallbackDict.TryAdd(Callback, new NDuplexCallbackInfo(subscriberInfo, subscriberID));

            NSingleton<NTrace>.Instance().Info(String.Format(Translator.Translate(ServicesHostingResources.ClientConnectionEstablishedWithID,true), subscriberID));

            return subscriberID;
        }

        /// <summary>
        /// A second Start while the timer exists returns at once, and its timeout is ignored until
        /// Stop is called.
        /// </summary>
        public void Start(int clientValidationTimeoutSecs = 10)
        {
            if (IsAliveTimer.Assigned())
            {
                return;
            }

            this.ClientValidationTimeoutSecs = clientValidationTimeoutSecs;

            // Example: Start(3) raises the value to 5, giving a 5000 ms timer interval; Start(10)
            // gives 10000 ms.
            if (this.ClientValidationTimeoutSecs < 5)
            {
                this.ClientValidationTimeoutSecs = 5;
            }

            IsAliveTimer = new Timer();
            this.IsAliveTimer.Elapsed += new ElapsedEventHandler(IsAliveTimer_Elapsed);
            this.IsAliveTimer.Interval = TimeSpan.FromSeconds(this.ClientValidationTimeoutSecs).TotalMilliseconds;
            // AutoReset makes the timer fire every interval, not once.
            this.IsAliveTimer.AutoReset = true;
            this.IsAliveTimer.Start();

        }

        
        /// <summary>
        /// Stopping only ends the health checks; registered callbacks stay in the dictionary.
        /// </summary>
        public void Stop()
        {
            if (this.IsAliveTimer.Assigned())
            {
                this.IsAliveTimer.Stop();
                this.IsAliveTimer.Dispose();
                this.IsAliveTimer = null;
            }
        }
        #endregion
        /// <summary>
        /// Goes through the same parallel path, so a client that throws on CloseService is also
        /// removed and its connection closed.
        /// </summary>
        public void CloseService()
        {
            this.CBParallelExecution(cb =>
            {
                cb.CloseService();
            });
        }   



    }
}
