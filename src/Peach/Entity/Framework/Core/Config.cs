/*
 * Loads appsettings.json once, from the application's base directory, and shares the result
 * through Config. DotNetConfigurationReader resolves connection strings from that shared
 * configuration or from one passed in. Its static Instance uses the shared configuration, so
 * touching Instance loads the file.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net;

namespace Peach.Entity.Framework.Core
{
    public static class Config
    {
        private static IConfiguration configuration;

        /// <summary>
        /// Runs once, before Config is first used; AddJsonFile without the optional flag fails when
        /// appsettings.json is absent, and the type initializer then fails.
        /// </summary>
        static Config()
        {
            var builder = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json");

            configuration = builder.Build();
        }

        public static IConfiguration GetConfiguration() => configuration;
    }

    public class DotNetConfigurationReader : IDBContextConnectionString
    {
        public DotNetConfigurationReader()
        {
            Configuration = Config.GetConfiguration();
        }


        public DotNetConfigurationReader(IConfiguration configuration)
        {
            Configuration = configuration;
        }


        public IConfiguration Configuration { get; }

        public string GetConnectionString(string config)
        {
            var connectionString = Configuration.GetConnectionString(config);
            // Only null falls back to "Default"; an empty string under the requested name is
            // returned as is.
            connectionString ??= Configuration.GetConnectionString("Default");
            // Throws only when neither the requested name nor "Default" has an entry.
            if (connectionString == null) throw new Exception(Dns.GetHostName() + "Read, DefaultRead, Default not specified in config");
            return connectionString;
        }


        public static IDBContextConnectionString Instance { get; } = new DotNetConfigurationReader();
    }
}
