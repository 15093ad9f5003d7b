/*
 * Exposes a REST endpoint, open without user-authorization or secure-app checks, through which
 * callers report insert, update, delete or truncate changes with the changed rows as JSON. The
 * changes are keyed either by a subscriber GUID or by a table name. Each operation turns the JSON
 * into a DataTable through GetChangedItemsAsDataTable, validates its key, maps the operation name
 * to a DependencyNotificationInfo value and passes everything to
 * GenericDependencyHelper.ChangeOccured. Validation runs through one string, result: it stays null
 * while all is well, and the first error written to it skips the later steps. Errors are traced
 * and returned as an ERROR NServiceCallResult.
 */
using System;
using System.ServiceModel;
using ZENMETRA.DAL.Dependency.Enums;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Types.Patterns;
using SwaggerWcf.Attributes;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using System.Net;
using ZENMETRA.DAL.Dependency.Helper;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using System.Data;

namespace ZENMETRA.Platform.Services.Hosting.Hosts
{
    /// <summary>
    /// One service instance serves all calls concurrently, so the class keeps no instance fields
    /// and every call works only on locals.
    /// </summary>
    [ServiceBehavior(
       InstanceContextMode = InstanceContextMode.Single,
       ConcurrencyMode = ConcurrencyMode.Multiple,
       AddressFilterMode = AddressFilterMode.Any,
       IncludeExceptionDetailInFaults = true)]
    [SwaggerWcfAttribute()]
    public class NDependencyEnabledRestService : NRestService, INDependencyEnabledRestService
    {
        #region INDependencyEnabledRestService methods

        [SwaggerWcfResponse(HttpStatusCode.OK, "Return Result")]
        [SwaggerWcfResponse(HttpStatusCode.BadRequest, "Bad request", true)]
        [SwaggerWcfResponse(HttpStatusCode.InternalServerError, "Internal Server Error", true)]
        [DisableCheckAuthorized]
        [DisableCheckSecureApp]
        [SwaggerWcfTag("Dependency")]
        public NServiceCallResult ChangeOccuredWithSubscriberId(string operationtype, string subscriberid, string changeditems)
        {
            // Holds the first validation error; null means every step so far passed.
            string result = null;

            DataTable changedItemsAsDataTable = null;
            // Fills result or the table; when result comes back set, the table must not be used.
            GetChangedItemsAsDataTable(changeditems, ref result, ref changedItemsAsDataTable);

            Guid subscriberIdAsGuid = Guid.Empty;

            // The GUID is parsed only when the JSON step passed, so a request with bad JSON and a
            // bad GUID reports just the JSON error.
            if (result.NotAssigned() && !Guid.TryParse(subscriberid, out subscriberIdAsGuid))
            {
                result = String.Format("SubscriberId {0} must be a valid GUID format: {1}", subscriberid, "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx");
            }

            if (result.NotAssigned())
            {
                #region entegrasyon işlemi

                // Matching is case-insensitive, so "Insert" and "INSERT" both choose INSERT; a
                // null operationtype falls through the ?. to default and gets the unknown-type
                // error.
                switch (operationtype?.ToLowerInvariant())
                {
                    case "insert":
                        GenericDependencyHelper.ChangeOccured(subscriberIdAsGuid, DependencyNotificationInfo.INSERT, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    case "update":
                        GenericDependencyHelper.ChangeOccured(subscriberIdAsGuid, DependencyNotificationInfo.UPDATE, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    case "delete":
                        GenericDependencyHelper.ChangeOccured(subscriberIdAsGuid, DependencyNotificationInfo.DELETE, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    case "truncate":
                        // "truncate" maps to the EMPTY notification value.
                        GenericDependencyHelper.ChangeOccured(subscriberIdAsGuid, DependencyNotificationInfo.EMPTY, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    default:
                        result = String.Format("Unknown operation type: {0} , availables types are: insert, update, delete, truncate", operationtype);
                        break;
                }

                #endregion
            }

            // Any error from the JSON, GUID or operation-type step ends here; the same text fills
            // both message arguments of the result.
            if (result.Assigned())
            {
                NTrace.Instance().Error(String.Format(nameof(NDependencyEnabledRestService) + " Error: {0}", result));
                return new NServiceCallResult(NServiceCallStatus.ERROR, result, result);
            }
            else
            {
                // The parameterless result is what callers get on success.
                return new NServiceCallResult();
            }
        }

        [SwaggerWcfResponse(HttpStatusCode.OK, "Return Result")]
        [SwaggerWcfResponse(HttpStatusCode.BadRequest, "Bad request", true)]
        [SwaggerWcfResponse(HttpStatusCode.InternalServerError, "Internal Server Error", true)]
        [DisableCheckAuthorized]
        [DisableCheckSecureApp]
        [SwaggerWcfTag("Dependency")]
        public NServiceCallResult ChangeOccuredWithTableName(string operationtype, string table, string changeditems)
        {
            // Same flow as ChangeOccuredWithSubscriberId, but the table name gets no check, so a
            // null or empty table reaches GenericDependencyHelper unchanged.
            String result = null;
            DataTable changedItemsAsDataTable = null;
            GetChangedItemsAsDataTable(changeditems, ref result, ref changedItemsAsDataTable);

            if (result.NotAssigned())
            {
                #region Entegrasyon İşlemi
                // Same mapping as the subscriber variant; both switches must be kept in step when
                // an operation type is added.
                switch (operationtype?.ToLowerInvariant())
                {
                    case "insert":
                        GenericDependencyHelper.ChangeOccured(table, DependencyNotificationInfo.INSERT, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    case "update":
                        GenericDependencyHelper.ChangeOccured(table, DependencyNotificationInfo.UPDATE, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    case "delete":
                        GenericDependencyHelper.ChangeOccured(table, DependencyNotificationInfo.DELETE, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    case "truncate":
                        GenericDependencyHelper.ChangeOccured(table, DependencyNotificationInfo.EMPTY, changedItemsAsDataTable, nameof(NDependencyEnabledRestService));
                        break;
                    default:
                        result = String.Format("Unknown operation type: {0} , availables types are: insert, update, delete, truncate", operationtype);
                        break;
                }
                #endregion
            }

            if (result.Assigned())
            {
                NTrace.Instance().Error(String.Format(nameof(NDependencyEnabledRestService) + " Error: {0}", result));
                return new NServiceCallResult(NServiceCallStatus.ERROR, result, result);
            }
            else
                return new NServiceCallResult();
        }
        #endregion INDependencyEnabledRestService methods

        /// <summary>
        /// Reports errors through err instead of throwing. Any exception from deserialization, or
        /// an unassigned input, is caught and replaced by a message that quotes the input and shows
        /// a sample array of objects.
        /// </summary>
        private static void GetChangedItemsAsDataTable(string changeditems, ref String err, ref DataTable changedItemsAsDataTable)
        {
            try
            {
                changedItemsAsDataTable = NSerializer.JSONSimple.Deserialize<DataTable>(changeditems);
                if (changeditems.NotAssigned())
                {
                    // This empty exception only routes an unassigned input into the catch, so it
                    // gets the same text as malformed JSON.
                    throw new Exception("");
                }
            }
            catch
            {
                // The caught exception is discarded; only this fixed text with the raw input
                // reaches the caller and the trace.
                err = String.Format("ChangedItems {0} must be a valid key-value pair list json format: {1}", changeditems, @"[{
		                                                                                                                                ""x"" : 25,
		                                                                                                                                ""y"" : ""qwe""
	                                                                                                                                }, {
		                                                                                                                                ""x"" : 50,
		                                                                                                                                ""y"" : ""abc""		
	                                                                                                                                }
                                                                                                                                ]");
            }
        }
    }
}
