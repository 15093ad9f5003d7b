// Stand-in for ZENMETRA.Platform.Services.Client.SharedTypes (the platform's client contracts, not available here).
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using ZENMETRA.Common.Types.Interfaces;

namespace ZENMETRA.Platform.Services.Client.SharedTypes
{
    [ServiceContract]
    public interface INService
    {
        [OperationContract]
        [WebGet(UriTemplate = "testconnection", ResponseFormat = WebMessageFormat.Json)]
        NServiceCallResult TestConnection();
    }

    [ServiceContract]
    public interface INRestService : INService
    {
        [OperationContract]
        [WebGet(UriTemplate = "ping", ResponseFormat = WebMessageFormat.Json)]
        NServiceCallResult Ping();

        [OperationContract]
        [WebGet(UriTemplate = "swagger.json")]
        Stream GetSwaggerJSon();
    }

    /// <summary>
    /// The callbacks that remote resources call when subscribed data changes; changeditems is a JSON
    /// array of the changed rows.
    /// </summary>
    [ServiceContract]
    public interface INDependencyEnabledRestService : INRestService
    {
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "dependency/changeoccured/{operationtype}/subscriber/{subscriberid}", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        NServiceCallResult ChangeOccuredWithSubscriberId(string operationtype, string subscriberid, string changeditems);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "dependency/changeoccured/{operationtype}/table/{table}", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        NServiceCallResult ChangeOccuredWithTableName(string operationtype, string table, string changeditems);
    }

    [ServiceContract(CallbackContract = typeof(INServiceCallback))]
    public interface INDuplexService : INService
    {
        [OperationContract]
        NSubscribeResult Subscribe(string subscriberInfo);
    }

    public interface INServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void IsAlive();

        [OperationContract(IsOneWay = true)]
        void CloseService();
    }

    public enum NServiceCallStatus
    {
        SUCCESSED,
        ERROR,
        FAILED,
        Exception
    }

    [DataContract]
    public class NServiceCallResult : INServiceCallResult<NServiceCallStatus>
    {
        public NServiceCallResult() : this(NServiceCallStatus.SUCCESSED, null)
        {
        }

        public NServiceCallResult(NServiceCallStatus status, string text) : this(status, text, null)
        {
        }

        public NServiceCallResult(NServiceCallStatus status, string text, string detail)
        {
            CallStatus = status;
            CallStatusText = text;
            CallStatusDetail = detail;
        }

        [DataMember]
        public NServiceCallStatus CallStatus { get; set; }

        [DataMember]
        public string CallStatusText { get; set; }

        [DataMember]
        public string CallStatusDetail { get; set; }
    }

    [DataContract]
    public class NSubscribeResult : NServiceCallResult
    {
        public NSubscribeResult(string id, int timeoutSecs)
        {
            Id = id;
            TimeoutSecs = timeoutSecs;
        }

        public NSubscribeResult(NServiceCallResult result) : base(result.CallStatus, result.CallStatusText, result.CallStatusDetail)
        {
        }

        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Seconds between the service's IsAlive calls.
        /// </summary>
        [DataMember]
        public int TimeoutSecs { get; set; }
    }

    public struct NDuplexCallbackInfo
    {
        public NDuplexCallbackInfo(string subscriberInfo, string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class NServiceBindingInfo
    {
        public NServiceBindingInfo(string serviceAddress, Binding binding)
        {
            ServiceAddress = serviceAddress;
            Binding = binding;
        }

        public string ServiceAddress { get; }
        public Binding Binding { get; }
    }
}
