using System.Security.Claims;
using System.Security.Principal;

namespace Evrerel.Core
{
    public static class PrincipalExtensions
    {
        /// <summary>
        /// the signed-in user's id: its NameIdentifier claim
        /// </summary>
        public static string GetUserId(this IPrincipal principal)
        {
            return (principal as ClaimsPrincipal)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }
    }
}
