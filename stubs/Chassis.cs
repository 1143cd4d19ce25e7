// Stand-in for the maker's service chassis (Braroro.Elvovia.* libraries, not published),
// built on Microsoft.Extensions.Hosting.
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging.Internal;
using Braroro.Elvovia.TC.Libs.Abstractions.Tasks;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public abstract class DependencyFactoryBase
    {
        internal IServiceCollection Services { get; } = new ServiceCollection();

        protected abstract void OnInitialize();

        protected static T Create<T>() where T : DependencyFactoryBase, new()
        {
            var factory = new T();
            ((DependencyFactoryBase)factory).OnInitialize();
            return factory;
        }
    }

    public abstract class DependencyFactoryBase<T> : DependencyFactoryBase where T : DependencyFactoryBase<T>, new()
    {
        public static T Instance { get; } = Create<T>();
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config
{
    public class TimerOptions
    {
        public TimeSpan Interval { get; set; }

        public bool TryGetExpiration(DateTime date, out DateTime expiration)
        {
            expiration = date - Interval;
            return Interval > TimeSpan.Zero;
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Config.Json
{
    public static class ConfigRegistration
    {
        /// <summary>Binds the settings section named after <typeparamref name="TConfig"/>.</summary>
        public static void RegisterConfig<TInterface, TConfig>(this DependencyFactoryBase factory)
            where TInterface : class where TConfig : class, TInterface
        {
            factory.Services.AddSingleton<TInterface>(provider =>
                provider.GetRequiredService<IConfiguration>().GetSection(typeof(TConfig).Name).Get<TConfig>());
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging.Internal
{
    public static class InternalLoggerFactory
    {
        public static ILoggerFactory Factory { get; set; } = NullLoggerFactory.Instance;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public class Logger
    {
        private readonly ILogger logger;

        public Logger(ILogger logger)
        {
            this.logger = logger;
        }

        public void Debug(string message) => logger.LogDebug("{Message}", message);

        public void Warn(string message) => logger.LogWarning("{Message}", message);

        public void Warn(Exception exception) => logger.LogWarning(exception, "{Message}", exception.Message);
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Clock
{
    public static class Clock
    {
        public static DateTime Now => DateTime.UtcNow;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Tasks
{
    public sealed class ServiceTimer : IDisposable
    {
        private readonly Timer timer;

        public ServiceTimer(TimerOptions options, TimerCallback callback)
        {
            Options = options;
            timer = new Timer(callback, null, options.Interval, options.Interval);
        }

        public TimerOptions Options { get; }

        public void Dispose() => timer.Dispose();
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public abstract class HostedServiceBase : BackgroundService
    {
        private Logger logger;

        protected ServiceTimer timer;

        protected Logger Logger => logger ??= new Logger(InternalLoggerFactory.Factory.CreateLogger(GetType().Name));

        protected void StartTimer(TimerOptions options)
        {
            timer = new ServiceTimer(options, OnTimerElapsed);
        }

        protected abstract void OnTimerElapsed(object state);

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            timer?.Dispose();
            return base.StopAsync(cancellationToken);
        }
    }

    public static class ServiceRegistration
    {
        public static void RegisterService<T>(this DependencyFactoryBase factory) where T : class, IHostedService
        {
            factory.Services.AddHostedService<T>();
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        /// <summary>Runs the factory's configs and services, with settings from appsettings.json and the environment, until Ctrl+C or SIGTERM.</summary>
        public static async Task Main(DependencyFactoryBase factory)
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
            foreach (var service in factory.Services)
            {
                builder.Services.Add(service);
            }

            builder.Services.AddTransient<IMessageBroker, FileMessageBroker>();
            builder.Services.AddSingleton<IStatusMap, ConfigStatusMap>();

            using var host = builder.Build();
            InternalLoggerFactory.Factory = host.Services.GetRequiredService<ILoggerFactory>();
            await host.RunAsync();
        }
    }
}
