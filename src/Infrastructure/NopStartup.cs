/*
 * Registers the plugin's API client, transaction service, payment manager, logger and test-data
 * class as scoped services, so each request scope gets its own instances. Configure adds nothing
 * to the request pipeline.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Infrastructure;

/// <summary>
/// Registers the plugin's services when the host starts.
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IPrzelewy24ApiClient, Przelewy24ApiClient>();
        services.AddScoped<IPrzelewy24TransactionService, Przelewy24TransactionService>();
        services.AddScoped<IPrzelewy24PaymentManager, Przelewy24PaymentManager>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// The host sorts startups by this number.
    /// </summary>
    public int Order => 3000;
}
