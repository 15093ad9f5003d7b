/*
 * Base class for REST services that adds a lazily built Swagger endpoint, an operation returning
 * the Swagger document and a ping operation on top of the NService helpers. Both operations are
 * hidden from Swagger and opt out of the authorized and secure app checks.
 */
using System.IO;
using System.Linq;

using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Hosting.Attributes;

namespace ZENMETRA.Platform.Services.Hosting.Hosts
{
    using System.ServiceModel;

    using ZENMETRA.Common.Types.Patterns;
    using ZENMETRA.Platform.Services.Client.Utils;
    using ZENMETRA.Security.OAuth;

    using SwaggerWcf;
    using SwaggerWcf.Attributes;

    public abstract class NRestService : NService, INRestService
    {

        private SwaggerWcfEndpoint  _swagger;
        public int MyProperty { get; set; }

        public SwaggerWcfEndpoint Swagger
        {
            get
            {
                if (_swagger.Assigned())
                {
                    return _swagger;
                }
                // Needs a current operation context, so the first read must happen inside a
                // service call; the result is cached per instance.
                var baseAddress =OperationContext.Current.Host.BaseAddresses.FirstOrDefault();


                    // The authorize URL is null when no OAuth config exists. The base path drops
                    // every "restservice.svc" and every "api", so /app/restservice.svc gives
                    // /app/, and /myapi/restservice.svc gives /my/.
                    _swagger = new SwaggerWcfEndpoint(
                                                      NSingleton<OAuthIdentityManager>.Instance().Config.Assigned()
                                                          ? NSingleton<OAuthIdentityManager>.Instance().Config.TokenProviderServiceAddr + "/oauth/authorize"
                                                          : null,
                                                      baseAddress.AbsolutePath.Replace("restservice.svc", "").Replace("api", ""),
                                                      "/api");
                    return _swagger;
            }
        }

        [DisableCheckSecureApp]
        [SwaggerWcfHidden]
        [DisableCheckAuthorized]
        public Stream GetSwaggerJSon()
        {
            return Swagger.GetSwaggerFile();
        }


        [SwaggerWcfHidden]
        [DisableCheckAuthorized]
        [DisableCheckSecureApp]
        public NServiceCallResult Ping()
        {
            return new NServiceCallResult(NServiceCallStatus.SUCCESSED, "pong");
        }
    }
}
