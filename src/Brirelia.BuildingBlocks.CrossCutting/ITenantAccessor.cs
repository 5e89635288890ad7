namespace Brirelia.BuildingBlocks.CrossCutting
{
    public interface ITenantAccessor
    {
        Tenant Tenant { get; set; }
    }
}
