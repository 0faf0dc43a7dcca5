/*
 * At startup, reads appsettings.json from the application root into a configuration and installs a
 * locator that resolves only that configuration, so later code can fetch it through
 * ServiceLocator.
 */
using CommonServiceLocator;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Web;

namespace SharepointDownloadCustom
{
    /// <summary>
    /// Starts the application: builds the configuration from appsettings.json
    /// and sets the service locator that hands it to the handlers.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // Without optional: true, Build throws if appsettings.json is missing, so startup
            // fails instead of running without settings.
            IConfigurationRoot configuration = new ConfigurationBuilder()
                .SetBasePath(HttpRuntime.AppDomainAppPath)
                .AddJsonFile("appsettings.json")
                .Build();
            ServiceLocatorImplBase locator = new ConfigurationLocator(configuration);
            // The delegate captures one locator, so every ServiceLocator lookup uses this same
            // instance.
            ServiceLocator.SetLocatorProvider(delegate { return locator; });
        }

        /// <summary>
        /// A service locator that holds the application's configuration only.
        /// </summary>
        private class ConfigurationLocator : ServiceLocatorImplBase
        {
            private IConfigurationRoot m_Configuration;

            public ConfigurationLocator(IConfigurationRoot configuration)
            {
                m_Configuration = configuration;
            }

            protected override object DoGetInstance(Type serviceType, string key)
            {
                // Returns the first match and ignores the key, since at most one instance exists.
                foreach (object instance in DoGetAllInstances(serviceType))
                {
                    return instance;
                }
                throw new InvalidOperationException("No instance of " + serviceType + " is registered.");
            }

            protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
            {
                List<object> instances = new List<object>();
                // Matches any type the configuration implements, such as IConfiguration; other
                // types give an empty list, so DoGetInstance throws.
                if (serviceType.IsInstanceOfType(m_Configuration))
                {
                    instances.Add(m_Configuration);
                }
                return instances;
            }
        }
    }
}
