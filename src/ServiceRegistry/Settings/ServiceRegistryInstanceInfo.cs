using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings
{
    public class ServiceRegistryInstanceInfo
    {
        private int _port;
        private int _securePort;

        private string _instanceId;
        /// <summary>
        /// Servisi tanimlayan uygulama adi
        /// </summary>
        public string ServiceName { get; set; }
        /// <summary>
        /// Servisi tanimlayan uygulama adi
        /// </summary>
        public string ServiceAppId { get; set; }
        /// <summary>
        /// HostName:VipAddress:Port
        /// </summary>
        public string InstanceId
        {
            get
            {
                // The id is built on first read and then cached, so later changes to HostName,
                // VipAddress or Port do not change it. Example: HostName "srv1", VipAddress "api"
                // and no port set give "srv1:api:2023".
                if (_instanceId.NotAssigned())
                    _instanceId = this.HostName + ":" + this.VipAddress + ":" + Port.ToString();
                return _instanceId;
            }
        }
        /// <summary>
        /// Servisi tanimlayan uygulama adi
        /// </summary>
        public string AppName { get; set; }
        /// <summary>
        /// Sunucu ismi
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// IpAddress
        /// </summary>
        public string IpAddr { get; set; }
        /// <summary>
        /// Servis portu. Farkli instancelar icin farkli olabilir
        /// </summary>
        public int Port
        {
            get
            {
                // An unset port (0) reads as 2023, so InstanceId and registrations never see port
                // 0.
                if (this._port != 0)
                    return this._port;
                else
                    return 2023;
            }
            set { this._port = value; }
        }
        /// <summary>
        /// Certificate kullanılan ise ör: https 
        /// </summary>
        public int SecurePort
        {
            get { return this._securePort; }
            set { this._securePort = value; }
        }
        /// <summary>
        /// Ilgili explorer(Console ara yuzu) adresi
        /// </summary>
        public string HomePageUrl { get; set; }
        /// <summary> 
        /// Eureka servisi icin status urlsi
        /// </summary>
        public string StatusPageUrl { get; set; }
        public string HealthCheckUrl { get; set; }
        private string _dataCenterInstanceType;

        public string DatacenterInstanceType
        {
            get {
                // When no type is assigned, "WcfService" is returned.
                if (_dataCenterInstanceType.NotAssigned())
                    return "WcfService";
                else
                    return _dataCenterInstanceType;
            }
            set { _dataCenterInstanceType = value; }
        }
        public string SVipAddress { get; set; }
        public string VipAddress { get; set; }

        public ServiceRegistryInstanceInfo() { }
       
    }
}
