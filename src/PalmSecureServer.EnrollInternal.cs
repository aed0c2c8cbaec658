/*
 * Runs one scanner enrollment and saves its vein data under the staff ID on success; an exception
 * from the save faults the returned task.
 */
using System.Threading.Tasks;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        public async Task<PalmSecure.EnrollResult> EnrollInternal(int staffId)
        {
            var result = await mPalmSecure.Enroll();
            if (result.IsSuccess && result.VeinData != null)
            {
                mVeinList.Save(staffId, result.VeinData);
            }
            return result;
        }
    }
}
