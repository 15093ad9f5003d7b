// Stand-in for ZENMETRA.Security.OAuth, the sign-in service's client (not rebuilt here). It knows no
// token and no application until a caller adds one with AddIdentity or AddApp.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using ZENMETRA.Security.OAuth.Enums;
using ZENMETRA.Security.OAuth.Requests;
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.Security.OAuth.Enums
{
    public enum OAuthResultType
    {
        GENERIC_SUCCESS,
        SECURITY_INFO_NOT_FOUND,
        APP_AUTHENTICATION_FAILED
    }

    public enum OAuthSecurityInfoSourceType
    {
        NotFound,
        ParameterHeader,
        OAuthTokenProvider,
        FromSenderAttr,
        InvalidRequest
    }
}

namespace ZENMETRA.Security.OAuth.Results
{
    public class OAuthTokenResult
    {
        public bool IsAuthenticated { get; set; }
        public OAuthResultType ResultType { get; set; }
        public string ResultMessage { get; set; }
        public string AccessToken { get; set; }
    }

    public class OAuthIdentityResult
    {
        public bool IsAuthorized { get; set; }
        public Guid? AppSecurityId { get; set; }
        public string UserId { get; set; }
        public OAuthResultType ResultType { get; set; }

        public OAuthTokenResult ToTokenResult()
        {
            return new OAuthTokenResult { IsAuthenticated = IsAuthorized, ResultType = ResultType };
        }
    }

    public class OAuthSecurityInfoResult
    {
        public OAuthSecurityInfoSourceType SourceType { get; set; }
        public Guid? SecurityId { get; set; }
        public Guid? SecuritySecret { get; set; }
        public string RedirectUri { get; set; }
    }

    public class OAuthValidateSecurityInfoResult
    {
        public bool IsValidated { get; set; }
        public string ResultMessage { get; set; }
    }
}

namespace ZENMETRA.Security.OAuth.Requests
{
    public class OAuthValidateSecurityInfoRequest
    {
        public Guid SecurityId { get; set; }
        public Guid? SecuritySecret { get; set; }
        public string RedirectUri { get; set; }
    }
}

namespace ZENMETRA.Security.OAuth
{
    public class OAuthConfig
    {
        public string TokenProviderServiceAddr { get; set; }
    }

    public class OAuthIdentityManager
    {
        private static readonly ConcurrentDictionary<string, OAuthIdentityResult> identities = new ConcurrentDictionary<string, OAuthIdentityResult>();
        private static readonly ConcurrentDictionary<Guid, Guid?> apps = new ConcurrentDictionary<Guid, Guid?>();

        /// <summary>
        /// Asked when a call carries no token; null when the application sets none.
        /// </summary>
        public static Func<OAuthTokenResult> OnGetToken;

        /// <summary>
        /// Null until the application sets it.
        /// </summary>
        public OAuthConfig Config { get; set; }

        public static void AddIdentity(string token, OAuthIdentityResult identity)
        {
            identities[token] = identity;
        }

        public static void AddApp(Guid securityId, Guid? securitySecret)
        {
            apps[securityId] = securitySecret;
        }

        /// <summary>
        /// There is no sign-in service here to register with.
        /// </summary>
        public static bool RegisterApp(Assembly assembly)
        {
            return false;
        }

        public static OAuthIdentityResult GetIdentityInfo(string token, bool useCache)
        {
            OAuthIdentityResult identity;
            if (token != null && identities.TryGetValue(token, out identity))
            {
                return identity;
            }

            return new OAuthIdentityResult { IsAuthorized = false, ResultType = OAuthResultType.SECURITY_INFO_NOT_FOUND };
        }

        public static OAuthTokenResult Fire_OnGetToken()
        {
            var handler = OnGetToken;
            return handler == null ? null : handler();
        }

        public static OAuthValidateSecurityInfoResult ValidateApp(OAuthValidateSecurityInfoRequest request)
        {
            Guid? secret;
            if (apps.TryGetValue(request.SecurityId, out secret) && secret == request.SecuritySecret)
            {
                return new OAuthValidateSecurityInfoResult { IsValidated = true };
            }

            return new OAuthValidateSecurityInfoResult { IsValidated = false, ResultMessage = "Unknown application " + request.SecurityId };
        }
    }
}
