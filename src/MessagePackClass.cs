/*
 * Declares two MessagePack types keyed by integer index: EncData carries a Data and an Iv byte
 * array, and VeinData carries a company code, staff id and raw vein bytes.
 */
using MessagePack;
using PalmSecure.util;
using PalmSecure;

namespace LandeTro
{
    [MessagePackObject]
    public class EncData
    {
        [Key(0)]
        public byte[] Data { get; set; }
        [Key(1)]
        public byte[] Iv { get; set; }
    }

    [MessagePackObject]
    public class VeinData
    {
        [Key(0)]
        public string LoginCompanyCode { get; set; }
        [Key(1)]
        public int StaffId { get; set; }
        [Key(2)]
        public byte[] VeinRaw { get; set; }
        /// <summary>
        /// Left out of serialization, so it is never written to the payload; the constructor
        /// derives it from veinRaw.
        /// </summary>
        [IgnoreMember]
        public DNET_BioAPI_BIR BIRRaw { get; set; }

        public VeinData(string loginCompanyCode, int staffId, byte[] veinRaw)
        {
            LoginCompanyCode = loginCompanyCode;
            StaffId = staffId;
            VeinRaw = veinRaw;
            BIRRaw = PalmSecureHelper.convertByteToBIR(veinRaw);
        }

    }
}
