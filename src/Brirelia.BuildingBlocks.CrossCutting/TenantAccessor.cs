namespace Brirelia.BuildingBlocks.CrossCutting
{
    public class TenantAccessor : ITenantAccessor
    {
        public Tenant Tenant { get; set; }
    }
}
