/*
 * Builds a container for the example. The application context rooted at the given folder and a
 * console logger are registered as singletons. Then the library adds its own singletons through a
 * registrar that forwards them to the same collection, and the provider is built last.
 */
using Common.Define.Services;
using Common.Define.Services.Logging;
using Common.Define.Services.Resolver;
using Microsoft.Extensions.DependencyInjection;

namespace Common.Services.Evrenor.Example;

/// <summary>The host's part: a container with the application context and the log service, and the library added by Initializer.Add.</summary>
public static class ExampleHost
{
    public static ServiceProvider Build(string folder)
    {
        ServiceCollection services = new();
        services.AddSingleton<IApplicationContext>(new ApplicationContext(folder));
        services.AddSingleton<ILogService, ConsoleLogService>();
        // This must run before BuildServiceProvider, because the built provider does not see
        // registrations added to the collection afterwards.
        new ServiceCollectionRegistrar(services).Add();
        return services.BuildServiceProvider();
    }
}

public class ServiceCollectionRegistrar(IServiceCollection services) : ITypeRegistrar
{
    public void RegisterSingleton<TService, TImplementation>()
        where TService : class
        where TImplementation : class, TService
    {
        services.AddSingleton<TService, TImplementation>();
    }
}

public class ApplicationContext(string folder) : IApplicationContext
{
    /// <summary>
    /// With folder "work" this gives "work/Cache", with the separator chosen by the platform.
    /// </summary>
    public string CacheFolder { get; } = Path.Combine(folder, "Cache");

    public string SharedFolder { get; } = Path.Combine(folder, "Shared");
}

public class ConsoleLogService : ILogService
{
    /// <summary>
    /// A new logger is created on every call, tagged with the type's short name without its
    /// namespace.
    /// </summary>
    public ILogger ForContext(Type context) => new ConsoleLogger(context.Name);

    private class ConsoleLogger(string context) : ILogger
    {
        public void Debug(string message) => Write("Debug", message);

        public void Info(string message) => Write("Info", message);

        public void Warning(string message) => Write("Warning", message);

        public void Error(string message, Exception exception) => Write("Error", $"{message}: {exception}");

        public void Error(Exception exception) => Write("Error", exception.ToString());

        /// <summary>
        /// An example line is "[Info] Program: started". The exception overloads put the
        /// exception's ToString text, stack trace included, after the message.
        /// </summary>
        private void Write(string level, string message) => Console.WriteLine($"[{level}] {context}: {message}");
    }
}
