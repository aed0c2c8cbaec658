/*
 * Cancels scanning, closes both pipes so the request loop ends, waits for it, then finalizes the
 * library.
 */
namespace LandeTro
{
    public partial class PalmSecureServer
    {
        public void Stop()
        {
            mPalmSecure.Cancel();
            mReadPipe.Close();
            mWritePipe.Close();
            mLoop.Wait();
            mPalmSecure.FinalizeLib();
        }
    }
}
