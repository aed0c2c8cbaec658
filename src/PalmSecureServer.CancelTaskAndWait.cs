using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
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
using MessagePack;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        /// <summary>
        /// Cancels repeatedly until the task ends, because a single cancel may arrive before the
        /// scanner can act on it; any exception is swallowed and the task is always disposed.
        /// </summary>
        private void CancelTaskAndWait(Task t)
        {
            if (t == null)
            {
                return;
            }
            try
            {
                if (t.IsCompleted)
                {
                    /* 既に終わってる */
                    return;
                }

                /* Cancelできるまで */
                while (true)
                {
                    mPalmSecure.Cancel();

                    /* 完了までの待ち */
                    if (t.Wait(100))
                    {
                        break;
                    }
                    Console.WriteLine("Cancel retry!");
                }
                Console.WriteLine("Canceled");
            }
            catch (Exception)
            {
            }
            finally
            {
                t.Dispose();
            }
        }
    }
}
