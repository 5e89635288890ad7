/*
 * Opens a fresh DI scope for each received message and saves it in the step context, where the
 * token and tenant steps load it. The scope is disposed together with the message's transaction
 * context.
 */
using Microsoft.Extensions.DependencyInjection;
using Rebus.Pipeline;
using Rebus.Transport;
using System;
using System.Threading.Tasks;

namespace Brirelia.BuildingBlocks.AspNetCore.Rebus.Pipeline
{
    public class CreateScopeIncomingStep : IIncomingStep
    {
        private readonly IServiceProvider _provider;

        public CreateScopeIncomingStep(IServiceProvider provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public Task Process(IncomingStepContext context, Func<Task> next)
        {
            var transactionContext = context.Load<ITransactionContext>();
            IServiceScope scope = _provider.CreateScope();
            transactionContext.OnDisposed(ctx => scope.Dispose());
            // The variable is declared as IServiceScope above, so it is saved under that key,
            // matching Load<IServiceScope>() in the later steps.
            context.Save(scope);
            return next();
        }
    }
}
