using System;
using System.IO;
using System.Xml.Linq;
using DorlaTor.Stubs.WebApi;
using Xunit;
using Xunit.Sdk;
using WebApiFactory = DorlaTor.Core.WebApiInterface.WebApi;

namespace DorlaTor.Tests.WebApi
{
    /// <summary>
    /// Runs tests in an application domain whose config file sets "WebApi.Host" to a free port of
    /// 127.0.0.1, where the web API stand-in listens. Mono reads a domain's app settings once, so
    /// the setting cannot be changed in the test's own domain.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        private readonly string configFile = Path.GetTempFileName();
        private readonly AppDomain domain;

        /// <summary>
        /// The stand-in, for code that runs through Run.
        /// </summary>
        public static WebApiServer Server { get; private set; }

        public StandInFixture()
        {
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var appSettings = config.Root.Element("appSettings");
            if (appSettings == null)
            {
                config.Root.AddFirst(appSettings = new XElement("appSettings"));
            }

            appSettings.Add(new XElement("add",
                new XAttribute("key", "WebApi.Host"), new XAttribute("value", FreeLoopbackHost())));
            config.Save(configFile);
            domain = AppDomain.CreateDomain("WebApi", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = configFile
            });
            Run(() => Server = new WebApiServer(WebApiFactory.Host));
        }

        public static Uri FreeLoopbackHost()
        {
            return new Uri($"http://127.0.0.1:{Service.RunningService.FreePort()}/");
        }

        public void Run(CrossAppDomainDelegate test)
        {
            domain.DoCallBack(new Guarded {Test = test}.Run);
            var error = (string) domain.GetData("error");
            if (error != null)
            {
                throw new XunitException(error);
            }
        }

        public void Dispose()
        {
            Run(() => Server.Dispose());
            AppDomain.Unload(domain);
            File.Delete(configFile);
        }

        [Serializable]
        private class Guarded
        {
            public CrossAppDomainDelegate Test;

            public void Run()
            {
                AppDomain.CurrentDomain.SetData("error", null);
                try
                {
                    Test();
                }
                catch (Exception e)
                {
                    AppDomain.CurrentDomain.SetData("error", e.ToString());
                }
            }
        }
    }

    [CollectionDefinition("WebApi")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
