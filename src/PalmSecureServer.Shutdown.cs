/*
 * Waits for the request loop task to end, ignoring how it ended. Then it releases the server's
 * resources in order: it cancels any scan, closes the read pipe, closes the write pipe, and
 * finally finalizes the scanner library.
 */
using System;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        private void WaitForServerLoop()
        {
            try
            {
                mLoop.Wait();
            }
            catch (Exception)
            {
            }
        }

        private void DisposeHandle()
        {
            // Cancelling first stops any scan still in progress before the pipes close and the
            // library is finalized.
            try
            {
                if (mPalmSecure != null)
                {
                    mPalmSecure.Cancel();
                }
            }
            catch (Exception)
            {
            }

            // Each release step has its own try, so a failure in one still lets the later ones
            // run, and each field is left null afterwards.
            try
            {
                if (mReadPipe != null)
                {
                    mReadPipe.Close();
                    mReadPipe = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (mReadPipe != null)
                    {
                        mReadPipe.Close();
                        mReadPipe = null;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    mReadPipe = null;
                }
            }

            try
            {
                if (mWritePipe != null)
                {
                    mWritePipe.Close();
                    mWritePipe = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                mWritePipe = null;
            }

            try
            {
                // A null field means Initialize never succeeded, so there is nothing to finalize.
                if (mPalmSecure != null)
                {
                    mPalmSecure.FinalizeLib();
                    mPalmSecure = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                mPalmSecure = null;
            }
        }
    }
}
