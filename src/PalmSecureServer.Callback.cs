/*
 * Stores the scanner's latest enroll-message text under mMutex for identify and enroll replies to
 * relay, and ignores other callback event types.
 */
namespace LandeTro
{
    public partial class PalmSecureServer
    {
        private void AppPalmSecureCallback(
            PalmSecure.PalmSecureCallbackEventType type, object obj)
        {
            if (type != PalmSecure.PalmSecureCallbackEventType.Enroll_Message)
            {
                return;
            }
            lock (mMutex)
            {
                mPalmSecureCallbackMessage = (string)obj;
            }
        }
    }
}
