using System;

namespace Brirelia.BuildingBlocks.CrossCutting
{
    public class Tenant
    {
        public Guid Id { get; set; }
    }
}
