/*
 * Declares a registrar that maps a service type to a singleton implementation type.
 */
namespace Common.Define.Services.Resolver;

public interface ITypeRegistrar
{
    void RegisterSingleton<TService, TImplementation>()
        where TService : class
        where TImplementation : class, TService;
}
