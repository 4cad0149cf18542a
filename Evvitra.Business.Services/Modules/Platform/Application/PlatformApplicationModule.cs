/*
 * Registers the subscriber service as scoped and returns the collection from AddScoped, so the
 * call can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services.Implementation;

namespace Evvitra.Modules.Platform.Application;

public static class PlatformApplicationModule
{
    public static IServiceCollection AddPlatformApplication(this IServiceCollection services)
    {
        return services.AddScoped<ISubscriberService, SubscriberService>();
    }
}
