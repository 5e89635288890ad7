namespace Brirelia.BuildingBlocks.CrossCutting
{
    public interface IUserAccessor
    {
        User User { get; set; }

        string AccessToken { get; }
    }
}
