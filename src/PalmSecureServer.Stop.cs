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
        /// Requires Start and Initialize to have run; closing the pipes makes the blocked read
        /// fail, ending the loop before the library is finalized.
        /// </summary>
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
