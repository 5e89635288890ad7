/*
 * Wires Rebus into the service collection for two kinds of endpoint: a full endpoint that consumes
 * from its own RabbitMQ queue, and a one-way client that only sends. Both use Serilog logging,
 * diagnostic sources and the Brirelia incoming steps built from the same IServiceProvider. Both
 * also use a BeforeMessageSent hook that copies the caller's access token into an "access_token"
 * header, so receiving endpoints can validate it. The shorter AddRebus overloads all fall through
 * to the longest one, passing null for the parts they omit.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Rebus.Bus;
using Rebus.Config;
using Rebus.Pipeline;
using Rebus.Retry.Simple;
using Rebus.Sagas;
using Rebus.Serilog;
using Rebus.ServiceProvider;
using Rebus.Timeouts;
using System;
using System.Collections.Generic;
using System.Reflection;
using Brirelia.BuildingBlocks.CrossCutting;
using Microsoft.AspNetCore.Authentication;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Extensions
{
    public static class RebusServiceCollectionExtensions
    {
        public static IServiceCollection AddRebus(this IServiceCollection services, IConfiguration configuration, Assembly[] assembliesHandlers, string serviceName,
            Action<OptionsConfigurer, IServiceProvider> optionsConf)
        {
            return AddRebus(services, configuration, assembliesHandlers, serviceName, optionsConf, null, null);
        }
        public static IServiceCollection AddRebus(this IServiceCollection services, IConfiguration configuration, Assembly[] assembliesHandlers, string serviceName,
            Action<OptionsConfigurer, IServiceProvider> optionsConf, Action<RabbitMqOptionsBuilder, IServiceProvider> transportOptions)
        {
            return AddRebus(services, configuration, assembliesHandlers, serviceName, optionsConf, transportOptions, null);
        }

        public static IServiceCollection AddRebus(this IServiceCollection services, IConfiguration configuration, Assembly[] assembliesHandlers, string serviceName,
            Action<OptionsConfigurer, IServiceProvider> optionsConf, Action<RabbitMqOptionsBuilder, IServiceProvider> transportOptions, Action<StandardConfigurer<ISagaStorage>, IServiceProvider> sagaConf)
        {
            // A null storageSchema makes the timeouts table fall back to the lowercased service
            // name.
            return AddRebus(services, configuration, assembliesHandlers, serviceName, optionsConf, transportOptions, sagaConf, null);
        }
        public static IServiceCollection AddRebus(this IServiceCollection services, IConfiguration configuration, Assembly[] assembliesHandlers, string serviceName,
            Action<OptionsConfigurer, IServiceProvider> optionsConf, Action<RabbitMqOptionsBuilder, IServiceProvider> transportOptions, Action<StandardConfigurer<ISagaStorage>, IServiceProvider> sagaConf, string storageSchema, bool useDefaultErrorQueue = false, bool skipInvalidTenant = false)
        {
            // A null array skips handler auto-registration instead of throwing.
            if (assembliesHandlers is not null)
            {
                foreach (var handlerAssembly in assembliesHandlers)
                {
                    services.AutoRegisterHandlersFromAssembly(handlerAssembly);
                }
            }

            services.AddRebus((configure, provider) =>

                configure
                    .Transport(t =>
                    {
                        // The input queue is "Brirelia." plus serviceName, so serviceName "Orders"
                        // gives the queue "Brirelia.Orders". The transportOptions callback runs
                        // after UseRabbitMq, so it can adjust the builder that call returns.
                        var transport = t.UseRabbitMq(configuration.GetConnectionString("RabbitMQ"), "Brirelia." + serviceName);
                        transportOptions?.Invoke(transport, provider);
                    })
            .Options(c =>
            {
                // With serviceName "Orders", failed messages go to "Brirelia.Orders.Error", unless
                // useDefaultErrorQueue routes every service to the shared "Brirelia.DeadLetter"
                // queue.
                var errorQueueName = useDefaultErrorQueue ? "Brirelia.DeadLetter" : "Brirelia." + serviceName + ".Error";

                c.EnableDiagnosticSources();
                // Two delivery attempts are made before a message counts as failed. Second-level
                // retries are enabled, which gives handlers a further chance to deal with the
                // failed message before it lands in the error queue.
                c.RetryStrategy(errorQueueName, 2, secondLevelRetriesEnabled: true, int.MaxValue, RetryStrategySettings.DefaultErrorTrackingMaxAgeMinutes);
                c.AddBrireliaIncomingSteps(provider, skipInvalidTenant);
                // optionsConf runs last, so the caller's settings are applied after the defaults
                // above.
                optionsConf?.Invoke(c, provider);

            })
            .Sagas(s =>
            {
                sagaConf?.Invoke(s, provider);
            })
            .Logging(c => c.Serilog())
            .Timeouts(c =>
            {
                
                // Timeouts are stored in SQL Server only when a "RebusStorage" connection string
                // exists; otherwise this callback configures nothing. The table is
                // "<schema>.Timeouts": for example "orders.Timeouts" for serviceName "Orders", or
                // "billing.Timeouts" when storageSchema is "billing". The first flag lets Rebus
                // create the table automatically.
                var connectionString = configuration.GetConnectionString("RebusStorage");
                if (!string.IsNullOrEmpty(connectionString))
                {
                    var schemaName = serviceName.ToLower();
                    if (storageSchema is not null)
                    {
                        schemaName = storageSchema;
                    }
                    c.StoreInSqlServer(connectionString, $"{schemaName}.Timeouts", true, false);
                }
            })
            .Events(ec =>
            {
                ec.BeforeMessageSent += async (bus, headers, message, context) =>
                {
                    string accessToken = null;
                    var httpAccessor = provider.GetService<IHttpContextAccessor>();

                    // Token sources in priority order: during message handling, the incoming
                    // message's own "access_token" header is forwarded, so a token travels along
                    // chains of messages. Outside message handling, the current HTTP request's
                    // bearer token is used, falling back to IUserAccessor when the request carried
                    // none.
                    if (MessageContext.Current is not null)
                    {
                        accessToken = MessageContext.Current.Headers.GetValueOrDefault("access_token");
                    }
                    else if (httpAccessor?.HttpContext is not null)
                    {
                        accessToken = await httpAccessor.HttpContext.GetTokenAsync("Bearer", "access_token");
                        
                        if (string.IsNullOrEmpty(accessToken))
                        {
                            // Resolved from the request's scoped services, so this gets the
                            // accessor for that request.
                            var userAccessor = httpAccessor.HttpContext.RequestServices.GetService<IUserAccessor>();
                            accessToken = userAccessor?.AccessToken;
                        }
                    }

                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        // TryAdd keeps any "access_token" header the sender already set; with no
                        // token, no header is added.
                        headers.TryAdd("access_token", accessToken);
                    }
                };

                ec.BeforeMessageHandled += (bus, headers, message, context, args) =>
                {
                };
            })
            );


            return services;
        }

        /// <summary>
        /// Sends only: UseRabbitMqAsOneWayClient creates no input queue, so no handlers, retry
        /// strategy or timeouts are configured. Here transportOptions takes only the builder, not
        /// the provider.
        /// </summary>
        public static IServiceCollection AddOneWayRebus(this IServiceCollection services, IConfiguration configuration, Action<RabbitMqOptionsBuilder> transportOptions = null)
        {
            services.AddRebus((configure, provider) => configure.Transport(t =>
            {
                var transport = t.UseRabbitMqAsOneWayClient(configuration.GetConnectionString("RabbitMQ"));
                transportOptions?.Invoke(transport);
            }).Options(c =>
            {
                c.EnableDiagnosticSources();
                c.AddBrireliaIncomingSteps(provider);
            }).Logging(c => c.Serilog())
            .Events(ec =>
            {
                // Same token forwarding as in AddRebus, minus the MessageContext branch, since a
                // one-way client handles no incoming messages.
                ec.BeforeMessageSent += async (bus, headers, message, context) => 
                {
                    string accessToken = null;
                    var httpAccessor = provider.GetService<IHttpContextAccessor>();               
                    if (httpAccessor?.HttpContext is not null)
                    {
                        accessToken = await httpAccessor.HttpContext.GetTokenAsync("Bearer", "access_token");
                        
                        if (string.IsNullOrEmpty(accessToken))
                        {
                            var userAccessor = httpAccessor.HttpContext.RequestServices.GetService<IUserAccessor>();
                            accessToken = userAccessor?.AccessToken;
                        }
                    }
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        headers.TryAdd("access_token", accessToken);
                    }
                };
            }));

            return services;
        }
    }
}
