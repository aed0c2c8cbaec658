// Stand-in for the palm-vein sensor SDK: the data classes and the GUI state callback that the
// server passes to and gets back from PalmSecureIf. Only the members the server uses are here.
namespace PalmSecure
{
    public delegate uint DNET_BioAPI_GUI_STATE_CALLBACK(
        object GuiStateCallbackCtx, uint GuiState, ref byte Response, uint Message, byte Progress,
        DNET_BioAPI_GUI_BITMAP SampleBuffer);

    public class DNET_BioAPI_GUI_BITMAP
    {
    }

    public class DNET_PvAPI_ErrorInfo
    {
        public uint ErrorLevel;
        public uint ErrorCode;
        public uint ErrorDetail;
    }

    public class DNET_PvAPI_SensorInfoEx
    {
    }

    public class DNET_PvAPI_LBINFO
    {
    }

    /// <summary>A template: the captured palm's bytes.</summary>
    public class DNET_BioAPI_BIR
    {
        public byte[] BiometricData;
    }

    public class DNET_BioAPI_BIR_ARRAY_POPULATION
    {
        public uint NumberOfMembers;
        public DNET_BioAPI_BIR[] Members;
    }

    public class DNET_BioAPI_IDENTIFY_POPULATION
    {
        public byte Type;
        public DNET_BioAPI_BIR_ARRAY_POPULATION BIRArray;
    }

    public class DNET_BioAPI_CANDIDATE
    {
        public uint BIRInArray;
    }
}
