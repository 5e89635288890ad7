using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Brirelia.BuildingBlocks.CrossCutting;
using Rebus.Bus;
using Rebus.Handlers;
using Rebus.Pipeline;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Tests
{
    public record Ping(string Id, bool SendOn = false);

    public record Seen(User User, Tenant Tenant, string AccessToken, object ActivityTenantId);

    // Found by AddRebus in this assembly; records what each message's handler sees under the message's Id.
    public class PingHandler : IHandleMessages<Ping>
    {
        public static readonly ConcurrentDictionary<string, TaskCompletionSource<Seen>> Handled = new();

        private readonly IUserAccessor _userAccessor;
        private readonly ITenantAccessor _tenantAccessor;
        private readonly IBus _bus;

        public PingHandler(IUserAccessor userAccessor, ITenantAccessor tenantAccessor, IBus bus)
        {
            _userAccessor = userAccessor;
            _tenantAccessor = tenantAccessor;
            _bus = bus;
        }

        public static Task<Seen> WaitFor(string id) => Handled.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task.WaitAsync(TimeSpan.FromSeconds(10));

        public async Task Handle(Ping message)
        {
            if (message.SendOn)
            {
                await _bus.SendLocal(new Ping(message.Id + "-sent"));
            }
            var token = MessageContext.Current.Headers.GetValueOrDefault("access_token");
            Handled.GetOrAdd(message.Id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(new Seen(_userAccessor.User, _tenantAccessor.Tenant, token, Activity.Current?.GetTagItem("TenantId")));
        }
    }
}
