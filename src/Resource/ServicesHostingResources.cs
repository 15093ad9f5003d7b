/*
 * Enumerates the message keys of the hosting layer, and each key is resolved to localized text
 * through the Content resource type named in the language attribute. The project initials
 * attribute ties the enum to the "SvcHost" prefix, and the members marked with NProjectErrorCode
 * carry the numeric error codes 1 to 3. The hosting code passes members such as
 * AppWithIDAlreadyRunning to Translator.Translate and formats or logs the result.
 */
using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;

namespace ZENMETRA.Platform.Services.Hosting.Resource
{
    [ZENMETRA.Common.ErrorRepository.Attributes.NProjectInitialsAttribute("SvcHost", typeof(ServicesHostingResources)),
    ZENMETRA.Common.Localization.Attributes.NLanguageResourceAttribute("ZENMETRA.Platform.Services.Hosting.Resource.Content", typeof(Content))]
    public enum ServicesHostingResources
    {
        CallbackEndPointFaulted_ClosingConnWithID,
        ClientConnectionEstablishedWithID,
        /// <summary>
        /// Error code 1: its translated text is formatted with the assembly GUID and title when a
        /// second single-instance host is refused.
        /// </summary>
        [NProjectErrorCode(1)]
        AppWithIDAlreadyRunning,
        ConnTestSuccessfullyCompleted,
        ServiceIsClosed,
        ClosingService,
        ServiceIsOpened_WaitingConnections,
        OpeningService,
        [NProjectErrorCode(2)]
        Service_UnknownException,
        /// <summary>
        /// Logged by the console run after all starters have been stopped, just before its final
        /// wait for input.
        /// </summary>
        PressAnyKeyToEndProgram,
        CreatingService,
        OpeningEndPoint,
        [NProjectErrorCode(3)]
        ServiceOfTypeMustInheritFromType,
        AppAuthenticationFailed,
        MustContainTokenInfo,
        SecurityInfoNotFound,
        SettingsProviderConnectionError,
        SettingsProvider,
        ErrorInitDAL,
        ServiceRegistryStartError,
        ServiceRegistryStopError,
        HeartBeatTimerTaskInitialized,
        HeartBeatTimerClosed,
        ErrorClosingHeartBeatTimer,
        ServiceRegistryHeatbeatSendError,
        RegistrationNotFoundError,
        ServiceRegisteredToProvider
    }
}
