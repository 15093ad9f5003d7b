/*
 * Base for duplex services that keep a callback channel per subscriber. Subscribe registers the
 * caller's callback with an executor supplied by the subclass and hooks the channel's Closing
 * event. When the client goes away, the callback is removed from an executor and the close is
 * traced.
 */
using System;
using System.ServiceModel;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Platform.Services.Hosting.Hosts
{
    public abstract class NDuplexService<TCallbackIntf, TExecutor> : NService, INDuplexService
        where TCallbackIntf : INServiceCallback
        where TExecutor : NDuplexServiceExecution<TCallbackIntf>
    {
        public ZENMETRA.Platform.Services.Client.SharedTypes.NSubscribeResult Subscribe(string subscriberInfo)
        {
            int id;
            string result;
            try
            {
                ((ICommunicationObject)Callback).Closing += new EventHandler(commObj_Closing);
                TExecutor execution = GetExecutionInstance();
                result = execution.Subscribe(Callback, subscriberInfo, out id);
                return new ZENMETRA.Platform.Services.Client.SharedTypes.NSubscribeResult(result, id);
            }
            catch (Exception err)
            {
                // Failures are not thrown to the client but returned inside the result, with the
                // text built by HandleError.
                return new ZENMETRA.Platform.Services.Client.SharedTypes.NSubscribeResult(HandleError(err));
            }
        }

        void commObj_Closing(object sender, EventArgs e)
        {
            TExecutor execution = GetExecutionInstance();
            NDuplexCallbackInfo? subscriber = execution.RemoveCallback((TCallbackIntf)sender);
            if (subscriber.Assigned())
            {
                NTrace.Instance().Info(String.Format("'{0}' anahtar kodlu istemci bağlantısı kapatılıyor..", subscriber.Value.Id));
                EventHandler closeHandler = null;
                // closeHandler is declared first so that the lambda can refer to itself and unhook
                // after the one Closed event it waits for.
                closeHandler = (conSender, conE) =>
                {
                    ((ICommunicationObject)sender).Closed -= closeHandler;
                    NTrace.Instance().Info(String.Format("İstemci bağlantısı '{0}' kapatıldı.", subscriber.Value.Id));
                };
                ((ICommunicationObject)sender).Closed += closeHandler;
            }
        }

        /// <summary>
        /// Dönüş kanalı
        /// </summary>
        protected TCallbackIntf Callback
        {
            get
            {
                // Valid only inside an operation call, since it reads OperationContext.Current.
                return OperationContext.Current.GetCallbackChannel<TCallbackIntf>();
            }
        }

        protected abstract TExecutor GetExecutionInstance();
    }
}
