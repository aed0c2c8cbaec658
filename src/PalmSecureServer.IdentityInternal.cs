/*
 * Matches a scanned palm against all stored templates and, when a match index comes back, maps
 * that index back to a staff ID in the result.
 */
using System.Threading.Tasks;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        public async Task<PalmSecure.IdentifyResult> IdentityInternal()
        {
            var result = await mPalmSecure.Identify(mVeinList.GetBIRList());
            if (result.IsSuccess && result.IndexOfBirArray.HasValue)
            {
                result.StaffId = mVeinList.GetStaffId(result.IndexOfBirArray.Value);
            }
            return result;
        }
    }
}
