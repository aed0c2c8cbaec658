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
        private void AppPalmSecureCallback(
            PalmSecure.PalmSecureCallbackEventType type, object obj)
        {
            // Only enroll progress messages are kept; other event types are ignored, and
            // identification replies read this same field.
            if (type != PalmSecure.PalmSecureCallbackEventType.Enroll_Message)
            {
                return;
            }
            lock (mMutext)
            {
                mPalmSecureCallbackMessage = (string)obj;
            }
        }
    }
}
