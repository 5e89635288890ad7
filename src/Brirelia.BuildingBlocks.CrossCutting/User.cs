using System.Security.Claims;

namespace Brirelia.BuildingBlocks.CrossCutting
{
    public class User : ClaimsPrincipal
    {
        public User(ClaimsPrincipal principal) : base(principal)
        {
        }
    }
}
