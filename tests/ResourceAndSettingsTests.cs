/*
 * Checks three parts of hosting support without any network: the resource texts with and without
 * their error code, the parsing of GUIDs by the method security attribute, and whether a derived
 * settings class keeps both its own and its inherited members through DataContractSerializer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;
using ZENMETRA.Platform.Services.Hosting.Attributes;
using ZENMETRA.Platform.Services.Hosting.Resource;
using ZENMETRA.Platform.Services.Hosting.Settings;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    /// <summary>
    /// The subclass needs its own DataContract for Workers to be written next to the base class
    /// members.
    /// </summary>
    [DataContract]
    public class OrderSettings : NServiceSettingsBase
    {
        [DataMember]
        public int Workers { get; set; }
    }

    public class ResourceAndSettingsTests
    {
        [Fact]
        public void TranslateGivesTheTextWithTheErrorCodeOnlyForCodedMembersWhenAsked()
        {
            // Members that carry an error code get it as a prefix only when true is passed.
            Assert.Equal("SvcHost-1: Service Base: {0} called with {1}", ServicesHostingResources.AppWithIDAlreadyRunning.Translate(true));
            Assert.Equal("Service Base: {0} called with {1}", ServicesHostingResources.AppWithIDAlreadyRunning.Translate(false));
            // ServiceIsClosed shows no prefix even with true.
            Assert.Equal("Service Host: Service is closed", ServicesHostingResources.ServiceIsClosed.Translate(true));
            // Every enum member must resolve to some text, so a member added without a resource
            // entry fails here.
            Assert.All(Enum.GetValues(typeof(ServicesHostingResources)).Cast<ServicesHostingResources>(), r => Assert.False(string.IsNullOrEmpty(r.Translate(false))));
        }

        [Fact]
        public void AppSpecificMethodAttributeParsesItsGuids()
        {
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();

            Assert.Equal(new[] { first, second }, new AppSpecificMethodAttribute(first.ToString(), second.ToString()).SecurityIdList);
            Assert.Empty(new AppSpecificMethodAttribute().SecurityIdList);
            // A malformed id fails in the constructor, not later when the list is read.
            Assert.Throws<FormatException>(() => new AppSpecificMethodAttribute("not-a-guid"));
        }

        [Fact]
        public void DerivedSettingsSurviveADataContractRoundTrip()
        {
            var settings = new OrderSettings { ServiceAddr = "//127.0.0.1:8081/Orders", RestServiceAddr = "//127.0.0.1:8082/Orders", Installed = true, Workers = 4 };
            settings.HealthSettings.EnableMonitoring = true;
            settings.HealthSettings.Details.CheckIntervalSecs = 15;
            settings.ServiceRegistrySettings.ServiceRegistryAddr = "http://127.0.0.1:8761/eureka/";

            var serializer = new DataContractSerializer(typeof(OrderSettings));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, settings);
            // Rewinds the stream, because WriteObject leaves the position at its end.
            stream.Position = 0;
            var copy = (OrderSettings)serializer.ReadObject(stream);

            Assert.Equal(settings.ServiceAddr, copy.ServiceAddr);
            Assert.Equal(settings.RestServiceAddr, copy.RestServiceAddr);
            Assert.True(copy.Installed);
            Assert.Equal(4, copy.Workers);
            Assert.True(copy.HealthSettings.EnableMonitoring);
            Assert.Equal(15, copy.HealthSettings.Details.CheckIntervalSecs);
            Assert.Equal("http://127.0.0.1:8761/eureka/", copy.ServiceRegistrySettings.ServiceRegistryAddr);
        }
    }
}
