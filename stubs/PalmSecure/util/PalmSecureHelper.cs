// Stand-in for the palm-vein sensor SDK: turns a template into bytes and back, unchanged.
namespace PalmSecure.util
{
    public static class PalmSecureHelper
    {
        public static byte[] convertBIRToByte(DNET_BioAPI_BIR bir)
        {
            return (byte[])bir.BiometricData.Clone();
        }

        public static DNET_BioAPI_BIR convertByteToBIR(byte[] data)
        {
            return new DNET_BioAPI_BIR() { BiometricData = (byte[])data.Clone() };
        }
    }
}
