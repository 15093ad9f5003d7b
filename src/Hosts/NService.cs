/*
 * Base class for WCF services that reads per-call identity from the incoming request: correlation
 * id, token, user info and the calling application's security id. It also provides a connection
 * test and a helper that turns an exception into a failed call result. The token comes from the
 * request header or, failing that, from the OAuth manager's token event, and user info is resolved
 * from that token. GetSecurityInfo prefers client credentials sent in headers and falls back to
 * the application id in the token's user info.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using ZENMETRA.Platform.Services.Hosting.Resource;
using ZENMETRA.Security.OAuth;
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.Platform.Services.Hosting.Hosts
{
    using ZENMETRA.Common.Types.Patterns;
    using ZENMETRA.Common.Utils.Extensions;
    using ZENMETRA.Platform.Services.Client.Utils;
    using ZENMETRA.Security.OAuth.Enums;

    public abstract class NService : INService
    {
        [DisableCheckSecureApp]
        [SwaggerWcf.Attributes.SwaggerWcfHidden]
        [DisableCheckAuthorized]
        public NServiceCallResult TestConnection()
        {
            return new NServiceCallResult(NServiceCallStatus.SUCCESSED, Translator.Translate(ServicesHostingResources.ConnTestSuccessfullyCompleted, true));
        }


        public static Guid? GetCurrentCorrelationId()
        {
            return GetCorrelationId();
        }

        public OAuthIdentityResult GetCurrentUserInfo()
        {
            return GetUserInfo();
        }


        public String GetCurrentToken()
        {
            return GetToken();

        }

        public Guid? GetCurrentCallerSecurityId()
        {
            return GetCallerAppSecurityId();
        }

        /// <summary>
        /// Returns null when the CorrelationId header is missing or is not a parseable Guid; for
        /// example, "abc" gives null.
        /// </summary>
        public static Guid? GetCorrelationId()
        {
            var correlationId = NWcfUtils.FromHeader("CorrelationId");

            if (correlationId.NotAssigned())
            {
                return null;
            }

            var crid = Guid.Empty;

            if (Guid.TryParse(correlationId, out crid))
            {
                return crid;
            }

            return null;
        }

        public static OAuthIdentityResult GetUserInfo()
        {
            return OAuthIdentityManager.GetIdentityInfo(GetToken(), false);
        }

        public static string GetToken()
        {
            // The header token takes precedence; the OAuth event is raised only when the header
            // has none, and null comes back when neither yields a token.
            var token = NWcfUtils.GetTokenFromHeader();
            if (token.Assigned())
            {
                return token;
            }

            var oAuthTokenResult=OAuthIdentityManager.Fire_OnGetToken();
            if (oAuthTokenResult.Assigned())
            {
                return oAuthTokenResult.AccessToken;
            }

            return null;
        }

        public static Guid? GetCallerAppSecurityId()
        {
            OAuthIdentityResult userInfo;
            var securityInfo = GetSecurityInfo(out userInfo);
            // The user info produced by GetSecurityInfo is discarded; the id is null when neither
            // the headers nor the token supply one.
            return securityInfo.SecurityId;
        }

        internal static OAuthSecurityInfoResult GetSecurityInfo(out OAuthIdentityResult userInfo)
        {
            userInfo = null;
            var result = new OAuthSecurityInfoResult
            {
                SourceType = OAuthSecurityInfoSourceType.NotFound
            };

            // Header format is clientId|clientSecret|redirectUri with optional trailing segments;
            // for example, "id|secret" sets the id and secret but no RedirectUri. When this header
            // is absent, the separate client_id and client_secret headers are read instead.
            var auSecurityInfo = NWcfUtils.FromHeader("AuthenticationSecurityInfo");

            string oAuthClientId= null;
            string oAuthClientSecret = null;


            if (auSecurityInfo.Assigned())
            {

                var infos = auSecurityInfo.Split('|');

                // Split always returns at least one element, so the count checks only matter for
                // the second and third segments.
                if (infos.Count() > 0 && infos[0].Assigned())
                {
                    oAuthClientId = infos[0];
                }

                if (infos.Count() > 1 && infos[1].Assigned())
                {
                    oAuthClientSecret = infos[1];
                }
                if (infos.Count() > 2 && infos[2].Assigned())
                {
                    result.RedirectUri = infos[2];
                }
            }
            else
            {
                oAuthClientId = NWcfUtils.FromHeader("client_id");
                oAuthClientSecret = NWcfUtils.FromHeader("client_secret");

            }

            Guid securityIdGuid;
            // Only Guids in D format (36 characters with hyphens, no braces) are accepted; any
            // other string leaves SecurityId unset without raising an error.
            if (oAuthClientId.Assigned() && Guid.TryParseExact(oAuthClientId, "D", out securityIdGuid))
            {
                result.SecurityId = securityIdGuid;
            }

            Guid securitySecretGuid;
            if (oAuthClientSecret.Assigned() && Guid.TryParseExact(oAuthClientSecret, "D", out securitySecretGuid))
            {
                result.SecuritySecret = securitySecretGuid;
            }

            // An id from the headers wins and the token lookup is skipped, so userInfo stays null
            // on that path; otherwise the token's app id is used only for an authorized user that
            // has one.
            if (result.SecurityId.Assigned())
            {
                result.SourceType = OAuthSecurityInfoSourceType.ParameterHeader;
            } else

            {
                userInfo = GetUserInfo();

                if (userInfo.Assigned() && userInfo.IsAuthorized && userInfo.AppSecurityId.Assigned())
                {
                    result.SecurityId = userInfo.AppSecurityId;
                    result.SourceType = OAuthSecurityInfoSourceType.OAuthTokenProvider;
                }
            }
            return result;
        }

        /// <summary>
        /// Turns an exception into a FAILED result carrying the base exception's message, so the
        /// error reaches the caller as a result value rather than as a thrown exception.
        /// </summary>
        protected NServiceCallResult HandleError(Exception e)
        {

            return new NServiceCallResult()
            {
                CallStatus = NServiceCallStatus.FAILED,
                CallStatusText = NTraceUtils.GetBaseExceptionMessage(e)
            };

        }
    }
}
