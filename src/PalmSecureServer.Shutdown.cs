using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using BouncyPkcs = Org.BouncyCastle.Pkcs;
using CryptPkcs = System.Security.Cryptography.Pkcs;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        /// <summary>
        /// Exceptions from the loop are swallowed so shutdown continues.
        /// </summary>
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

        /// <summary>
        /// Cancels the scanner first, then closes the pipes, then finalizes the library; each step
        /// ignores its own failure and nulls its field so later steps still run.
        /// </summary>
        private void DisposeHandle()
        {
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
