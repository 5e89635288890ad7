using System;
using System.Threading.Tasks;

namespace Brirelia.BuildingBlocks.CrossCutting
{
    public interface ITenantRepository
    {
        Task<Tenant> GetByIdAsync(Guid id);
    }
}
