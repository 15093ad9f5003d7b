/*
 * Authorizes each incoming WCF operation in two optional stages: a secure-app check of the calling
 * application and an access-token check of the user. A constructor flag enables each stage, and
 * the DisableCheckSecureApp or DisableCheckAuthorized attribute turns it off for a single method.
 * GetMethodInfo builds, once per inspector, a table of the service type's public methods with
 * their flags and app security ids. It then finds the current call's entry by the operation name
 * that subclasses pull from the request. Subclasses decide how the outcome goes back: AddToHeader
 * carries the serialized authentication result and SetUnauthorizedResult marks a denial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using ZENMETRA.Common.Localization;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using ZENMETRA.Platform.Services.Hosting.Extensions;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Hosting.Resource;
using ZENMETRA.Security.OAuth;
using ZENMETRA.Security.OAuth.Enums;
using ZENMETRA.Security.OAuth.Requests;
using ZENMETRA.Security.OAuth.Results;

namespace ZENMETRA.Platform.Services.Hosting.Inspectors.Bases
{
    internal abstract class NServiceAuthorizationInspectorBase : ServiceAuthorizationManager
    {
        private const string traceFormat = "NServiceAuthorizationInspectorBase {0}CallingMethod: {1} {0}{2}";
        /// <summary>
        /// Built lazily under _methodInfoLock and then only read; it is assigned only after being
        /// fully filled.
        /// </summary>
        protected Dictionary<string, MethodInfo> _methodInfoDict;
        private bool _checkAuthorized;
        private bool _checkSecureApp;
        private object _methodInfoLock = new object();

        public NServiceAuthorizationInspectorBase(bool checkAuthorized, bool checkSecureApp)
        {
            _checkAuthorized = checkAuthorized;
            _checkSecureApp = checkSecureApp;
        }

        public override bool CheckAccess(OperationContext operationContext, ref Message message)
        {
            // Starts as a default result so a header is still written when no check runs.
            OAuthTokenResult accessTokenResult = new OAuthTokenResult();
            MethodInfo method = null;
            try
            {
                OAuthIdentityResult tokenResult = null;

                method = GetMethodInfo(operationContext);
                // Both the service-wide flag and the method's own flag must be on; an unknown
                // operation (method null) skips both stages and is allowed.
                if (_checkSecureApp && method.Assigned() && method.CheckSecureApp)
                {
                    #region security-info validation
                    String validationMessage = String.Empty;
                    // tokenResult is filled here as a side output and reused by the authorization
                    // stage, so user info is not fetched twice.
                    OAuthSecurityInfoResult securityInfo = NService.GetSecurityInfo(out tokenResult);
                    if (!method.IsSecureApp(securityInfo, out validationMessage))
                    {
                        accessTokenResult.IsAuthenticated = false;
                        // InvalidRequest and NotFound mean no usable app credentials were sent;
                        // any other failure counts as failed app authentication. The validator's
                        // message is appended in both cases.
                        if (securityInfo.SourceType == OAuthSecurityInfoSourceType.InvalidRequest || securityInfo.SourceType == OAuthSecurityInfoSourceType.NotFound)
                        {
                            accessTokenResult.ResultType = OAuthResultType.SECURITY_INFO_NOT_FOUND;
                            accessTokenResult.ResultMessage = Translator.Translate(ServicesHostingResources.SecurityInfoNotFound, true) + validationMessage;
                        }

                        else
                        {
                            accessTokenResult.ResultType = OAuthResultType.APP_AUTHENTICATION_FAILED;
                            accessTokenResult.ResultMessage = Translator.Translate(ServicesHostingResources.AppAuthenticationFailed, true) + validationMessage;
                        }

                        SetUnauthorizedResult();
                        return false;
                    }
                    #endregion
                }

                if (_checkAuthorized && method.Assigned() && method.CheckAuthorized)
                {
                    #region access-token validation
                    // tokenResult is still unset only when the secure-app stage was skipped.
                    if (tokenResult.NotAssigned())
                        tokenResult = NService.GetUserInfo();
                    accessTokenResult = tokenResult.ToTokenResult();

                    // accessTokenResult is set from the token before returning, so the finally
                    // block sends the user's result on success as well as on denial.
                    if (tokenResult.IsAuthorized)
                        return true;
                    else
                    {
                        tokenResult.IsAuthorized = false;
                        accessTokenResult = tokenResult.ToTokenResult();
                        SetUnauthorizedResult();
                        return false;
                    }
                    #endregion
                }
                return true;
            }
            finally
            {
                // Runs on every exit, denial included; calls without a method entry get no
                // AuthenticationResult header.
                if (method.Assigned())
                {
                    AddToHeader("AuthenticationResult", accessTokenResult);
                }
            }
        }

        protected abstract void AddToHeader(string key, object value);

        protected abstract void SetUnauthorizedResult();

        /// <summary>
        /// Keeps the text after the last '/', e.g. "urn:Contract/IService/GetData" gives "GetData";
        /// a name without '/' is returned whole.
        /// </summary>
        protected virtual string GetOperationName()
        {
            string operation = GetOperation();
            if (operation.NotAssigned())
                return string.Empty;

            var methodChunks = operation.Split(new char[] { '/' });
            return methodChunks[methodChunks.Length - 1];
        }

        protected abstract string GetOperation();

        internal MethodInfo GetMethodInfo(OperationContext operationContext)
        {
            // Double-checked locking: the outer test skips the lock once the table exists, and the
            // inner one stops a second thread from rebuilding it.
            if (_methodInfoDict.NotAssigned())
            {
                lock (_methodInfoLock)
                {
                    if (_methodInfoDict.NotAssigned())
                    {
                        Dictionary<string, MethodInfo> methodInfoDict = new Dictionary<string, MethodInfo>();
                        // This file's MethodInfo shadows the reflection type, hence the full name;
                        // inherited public methods such as ToString are included too.
                        foreach (System.Reflection.MethodInfo methodInfo in operationContext.Host.Description.ServiceType.GetMethods().Where(m => m.IsPublic))
                        {
                            MethodInfo info = new MethodInfo(methodInfo.Name);
                            info.CheckAuthorized = methodInfo.GetCustomAttributes(typeof(DisableCheckAuthorizedAttribute), true).FirstOrDefault().NotAssigned();
                            info.CheckSecureApp = methodInfo.GetCustomAttributes(typeof(DisableCheckSecureAppAttribute), true).FirstOrDefault().NotAssigned();
                            var appAtt = (AppSpecificMethodAttribute)methodInfo.GetCustomAttributes(typeof(AppSpecificMethodAttribute), true).FirstOrDefault();
                            if (appAtt.Assigned())
                            {
                                info.SecurityIds = appAtt.SecurityIdList;
                            }
                            // Add throws on a repeated key, so the service type cannot have two
                            // public methods sharing a name.
                            methodInfoDict.Add(methodInfo.Name, info);
                        }
                        _methodInfoDict = methodInfoDict;
                    }
                }
            }

            string operation = GetOperationName();

            // These two names never get an entry, so they pass CheckAccess with no checks and no
            // header.
            switch (operation.ToLower())
            {
                case "getswaggerjson":
                case "testconnection":
                    return null;
                default:
                    {
                        // Unlike the switch above, this lookup is case-sensitive: "getdata" does
                        // not find "GetData" and counts as unknown.
                        if (_methodInfoDict.ContainsKey(operation))
                            return _methodInfoDict[operation];

                        return null;
                    }
            }
        }
    }

    /// <summary>
    /// Per-operation security settings; both checks start off here and GetMethodInfo sets them from
    /// attributes.
    /// </summary>
    public class MethodInfo
    {
        public string Name { get; set; }
        public bool CheckAuthorized { get; set; }
        public bool CheckSecureApp { get; set; }
        public List<Guid> SecurityIds { get; set; }

        public MethodInfo(string name)
        {
            Name = name;
            CheckAuthorized = false;
            CheckSecureApp = false;
        }

        /// <summary>
        /// Header or sender-attribute credentials must pass OAuthIdentityManager.ValidateApp,
        /// InvalidRequest or NotFound fail, and other source types skip validation. A non-empty
        /// SecurityIds then also requires the caller's id: with {A, B}, a caller with C or no id
        /// gets false. message gets the validator's text in parentheses.
        /// </summary>
        public bool IsSecureApp(OAuthSecurityInfoResult securityInfo, out String message)
        {
            message = String.Empty;
            if (securityInfo.NotAssigned())
                return false;

            if (securityInfo.SourceType == OAuthSecurityInfoSourceType.ParameterHeader || securityInfo.SourceType == OAuthSecurityInfoSourceType.FromSenderAttr)
            {
                OAuthValidateSecurityInfoRequest r = new OAuthValidateSecurityInfoRequest
                {
                    SecurityId = securityInfo.SecurityId.Value,
                    SecuritySecret = securityInfo.SecuritySecret,
                    RedirectUri = securityInfo.RedirectUri
                };

                OAuthValidateSecurityInfoResult result = OAuthIdentityManager.ValidateApp(r);
                if (result.Assigned() && result.ResultMessage.Assigned())
                    message = String.Format(" ({0})", result.ResultMessage);
                if (!result.IsValidated)
                    return false;
            }
            else if (securityInfo.SourceType == OAuthSecurityInfoSourceType.InvalidRequest || securityInfo.SourceType == OAuthSecurityInfoSourceType.NotFound)
                return false;

            if (SecurityIds.Assigned() && SecurityIds.Count > 0)
            {
                if (securityInfo.SecurityId.Assigned())
                    return SecurityIds.Contains(securityInfo.SecurityId.Value);
                else
                    return false;
            }
            return true;
        }
    }
}
