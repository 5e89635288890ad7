namespace Brirelia.BuildingBlocks.CrossCutting
{
    public class UserAccessor : IUserAccessor
    {
        public User User { get; set; }

        public string AccessToken { get; set; }
    }
}
