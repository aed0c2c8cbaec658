// Stand-in for the palm-vein sensor SDK, which drives a physical sensor and is not rebuilt here.
// It refuses every application key, reports one sensor, and takes the hand on the sensor from the
// file that the environment variable PALMSECURE_HAND names: its bytes are the palm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PalmSecure.util;

namespace PalmSecure
{
    public class PalmSecureIf
    {
        private const uint Failed = 1;

        private DNET_PvAPI_ErrorInfo mLastError = new DNET_PvAPI_ErrorInfo();
        private DNET_BioAPI_GUI_STATE_CALLBACK mStateCallback;
        private object mStateCallbackCtx;
        private readonly Dictionary<int, byte[]> mHandles = new Dictionary<int, byte[]>();
        private int mLastHandle;
        private volatile bool mCanceled;

        /// <summary>The licence check of the application key: no key is accepted here.</summary>
        public uint DNET_PvAPI_ApAuthenticate(string applicationKey)
        {
            // Every key is refused here, even one the SDK itself would accept; the recorded error
            // is what DNET_PvAPI_GetErrorInfo reports next.
            return Fail(2, 5, 0x05000001);
        }

        public uint DNET_PvAPI_GetErrorInfo(DNET_PvAPI_ErrorInfo errorInfo)
        {
            errorInfo.ErrorLevel = mLastError.ErrorLevel;
            errorInfo.ErrorCode = mLastError.ErrorCode;
            errorInfo.ErrorDetail = mLastError.ErrorDetail;
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_BioAPI_ModuleLoad(byte[] moduleGuid, uint reserved, object appNotifyCallback, object appNotifyCallbackCtx)
        {
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_BioAPI_ModuleUnload(byte[] moduleGuid, object appNotifyCallback, object appNotifyCallbackCtx)
        {
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_PvAPI_GetConnectSensorInfoEx(ref uint sensorNum, DNET_PvAPI_SensorInfoEx[] sensorInfo)
        {
            // Only the count is set; the sensorInfo array is left as passed, where the SDK fills
            // in the sensor details.
            sensorNum = 1;
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_PvAPI_PreSetProfile(uint key, uint value, uint reserved, object reserved2)
        {
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_BioAPI_ModuleAttach(byte[] moduleGuid, object version, object memoryFuncs,
            uint deviceId, uint reserved1, uint reserved2, uint reserved3, object functionTable,
            uint numFunctions, object reserved4, ref uint moduleHandle)
        {
            moduleHandle = 1;
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_BioAPI_ModuleDetach(uint moduleHandle)
        {
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_BioAPI_SetGUICallbacks(uint moduleHandle, object streamingCallback,
            object streamingCallbackCtx, DNET_BioAPI_GUI_STATE_CALLBACK stateCallback, object stateCallbackCtx)
        {
            mStateCallback = stateCallback;
            mStateCallbackCtx = stateCallbackCtx;
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_PvAPI_GetLibraryInfo(DNET_PvAPI_LBINFO libraryInfo)
        {
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_PvAPI_SetProfile(uint moduleHandle, uint key, uint value, uint reserved1, uint reserved2)
        {
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        /// <summary>Captures the hand as a new template; a purpose that is not an enroll purpose is refused.</summary>
        public uint DNET_BioAPI_Enroll(uint moduleHandle, byte purpose, object storedTemplate,
            ref int newTemplate, object payload, int timeout, ref int auditData)
        {
            if (purpose != PalmSecureConstant.DNET_BioAPI_PURPOSE_ENROLL_FOR_IDENTIFICATION_ONLY)
            {
                return Fail(2, 2, 0x02000005);
            }
            var palm = Capture();
            if (palm == null)
            {
                return Failed;
            }
            lock (mHandles)
            {
                newTemplate = ++mLastHandle;
                mHandles[newTemplate] = palm;
            }
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_BioAPI_GetBIRFromHandle(uint moduleHandle, int handle, DNET_BioAPI_BIR bir)
        {
            lock (mHandles)
            {
                bir.BiometricData = mHandles[handle];
            }
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        public uint DNET_BioAPI_FreeBIRHandle(uint moduleHandle, int handle)
        {
            lock (mHandles)
            {
                mHandles.Remove(handle);
            }
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        /// <summary>Captures the hand and reports the first member of the population it matches.</summary>
        public uint DNET_BioAPI_Identify(uint moduleHandle, ref int maxFARRequested, ref int farRequested,
            ref uint maxFMRRequested, DNET_BioAPI_IDENTIFY_POPULATION population, ref uint isCaching,
            uint maxNumberOfResults, ref uint numberOfResults, DNET_BioAPI_CANDIDATE[] candidates,
            int timeout, ref int auditData)
        {
            var palm = Capture();
            if (palm == null)
            {
                return Failed;
            }
            numberOfResults = 0;
            var members = population.BIRArray.Members;
            for (int i = 0; i < population.BIRArray.NumberOfMembers && numberOfResults < maxNumberOfResults; i++)
            {
                // A match here is exact byte equality with the hand file, and the FAR and FMR
                // arguments are ignored, unlike the SDK, which scores vein features against a
                // threshold.
                if (members[i].BiometricData.SequenceEqual(palm))
                {
                    candidates[numberOfResults++] = new DNET_BioAPI_CANDIDATE() { BIRInArray = (uint)i };
                }
            }
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        /// <summary>Ends a capture that is waiting for a hand, which then fails with error level 1.</summary>
        public uint DNET_PvAPI_Cancel(uint moduleHandle, DNET_PvAPI_ErrorInfo errorInfo)
        {
            mCanceled = true;
            return PalmSecureConstant.DNET_BioAPI_OK;
        }

        /// <summary>
        /// Waits for the hand, sending the "no hands" guide notification about every 100 ms; returns
        /// its bytes, or null once cancelled.
        /// </summary>
        private byte[] Capture()
        {
            mCanceled = false;
            while (true)
            {
                var path = Environment.GetEnvironmentVariable("PALMSECURE_HAND");
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
                if (mCanceled)
                {
                    Fail(1, 1, 0);
                    return null;
                }
                if (mStateCallback != null)
                {
                    byte response = 0;
                    mStateCallback(mStateCallbackCtx, PalmSecureConstant.DNET_BioAPI_MESSAGE_PROVIDED, ref response,
                        PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_NO_HANDS, 0, null);
                }
                Thread.Sleep(100);
            }
        }

        private uint Fail(uint level, uint code, uint detail)
        {
            mLastError = new DNET_PvAPI_ErrorInfo() { ErrorLevel = level, ErrorCode = code, ErrorDetail = detail };
            return Failed;
        }
    }
}
