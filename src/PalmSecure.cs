/*
 * Drives a palm-vein sensor through the PalmSecureIf library: Initialize authenticates, loads and
 * attaches the module and registers StateCallback; Enroll captures one template as bytes; Identify
 * matches a capture against a caller-supplied BIR array; Cancel interrupts a capture; FinalizeLib
 * detaches and unloads. The module handle set by Initialize is the shared state every later call
 * needs. Each library status passes through ErrorCheck, which raises PalmSecureDetailedException.
 * Enroll and Identify run on the thread pool and turn cancel-level errors into results with
 * IsCanceled set. During capture the library calls StateCallback, which forwards mapped guidance
 * prompts to the constructor's delegate.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace LandeTro
{
    /// <summary>
    /// One instance owns one attached module: create it, call Initialize once, and call FinalizeLib
    /// when done.
    /// </summary>
    public class PalmSecure
    {
        /// <summary>
        /// Module identifier passed to ModuleLoad, ModuleAttach and ModuleUnload; the same value
        /// goes to all three so the unload matches what was loaded.
        /// </summary>
        readonly byte[] gModuleGuid = {
            0xE1,0x9A,0x69,0x01,0xB8,0xC2,0x49,0x80,
            0x87,0x7E,0x11,0xD4,0xD8,0xF1,0xBE,0x79,
        };

        /// <summary>
        /// Presented to DNET_PvAPI_ApAuthenticate as the first step of Initialize, before the
        /// module is loaded.
        /// </summary>
        private const string mApplicationKey = "YOUR_APPLICATION_KEY";
        /// <summary>
        /// Filled by ModuleAttach in Initialize and passed to every later library call; it is 0
        /// before Initialize and is reset to 0 by FinalizeLib.
        /// </summary>
        private uint mModuleHandle;

        /// <summary>
        /// Holds the score from the most recent score notification seen by StateCallback; each
        /// notification overwrites it, and nothing clears it between operations.
        /// </summary>
        private uint mNotifiedScore;

        /// <summary>
        /// Created in the constructor; all sensor calls and error lookups go through this one
        /// instance.
        /// </summary>
        private global::PalmSecure.PalmSecureIf mPalmSecureIf = null;
        /// <summary>
        /// Invoked directly from StateCallback, on the thread the library uses for that callback,
        /// with no marshalling to a UI thread.
        /// </summary>
        private PalmSecureCallback mPalmSecureCallback;

        /// <summary>
        /// Maps library notification codes to the prompt text StateCallback sends out.
        /// </summary>
        private Dictionary<uint, string> mCallbackMessageMap;

        /// <summary>
        /// Builds the message map first so it is ready before Initialize registers StateCallback;
        /// no sensor command is issued until Initialize.
        /// </summary>
        public PalmSecure(PalmSecureCallback callback)
        {
            CreateCallbackMessageMap();
            mPalmSecureIf = new global::PalmSecure.PalmSecureIf();
            mPalmSecureCallback = callback;
        }

        /// <summary>
        /// In the shown code obj is the prompt string from the message map, and it is null when a
        /// code has no entry.
        /// </summary>
        public delegate void PalmSecureCallback(PalmSecureCallbackEventType type, object obj);

        public enum PalmSecureCallbackEventType
        {
            Enroll_Finished,
            Enroll_Message,
        }

        /// <summary>
        /// Steps run in a fixed order: authentication, module load, sensor check, preset profile,
        /// attach (which yields mModuleHandle), callback registration, then profile settings that
        /// need the handle. A failing step throws and leaves the steps before it in effect, for
        /// example a module that is loaded but not attached.
        /// </summary>
        public void Initialize()
        {
            UInt32 SensorNum = 0;
            var SensorInfoEX = new global::PalmSecure.DNET_PvAPI_SensorInfoEx[global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_GET_SENSOR_INFO_MAX];
            var LibInfo = new global::PalmSecure.DNET_PvAPI_LBINFO();
            ErrorCheck(this.mPalmSecureIf.DNET_PvAPI_ApAuthenticate(mApplicationKey));
            ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_ModuleLoad(gModuleGuid, 0, null, null));
            // Sets SensorNum and fills SensorInfoEX, which is sized to the library's maximum
            // sensor count.
            ErrorCheck(this.mPalmSecureIf.DNET_PvAPI_GetConnectSensorInfoEx(ref SensorNum, SensorInfoEX));
            // The library call itself reported success here, so the exception is raised directly
            // with no error info.
            if (SensorNum == 0)
            {
                throw new PalmSecureDetailedException("センサーが接続されていません", null);
            }
            // Takes no module handle, so it is applied before ModuleAttach rather than through
            // SetProfile.
            ErrorCheck(this.mPalmSecureIf.DNET_PvAPI_PreSetProfile(
                global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_PRE_PROFILE_G_EXTENDED_MODE,
                global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_PRE_PROFILE_G_EXTENDED_MODE_1, 0, null));
            // Fills mModuleHandle by ref; every call after this one uses it.
            ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_ModuleAttach(gModuleGuid, null, null, 0, 0, 0, 0, null, 0, null, ref this.mModuleHandle));
            // Passes StateCallback and this instance as its context, so capture progress during
            // Enroll and Identify reaches StateCallback.
            ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_SetGUICallbacks(this.mModuleHandle, 
                null, 
                null, 
                StateCallback, 
                this));
            ErrorCheck(this.mPalmSecureIf.DNET_PvAPI_GetLibraryInfo(LibInfo));
            // Switches the attached module to guide mode; it needs mModuleHandle, so it must come
            // after ModuleAttach.
            ErrorCheck(this.mPalmSecureIf.DNET_PvAPI_SetProfile(this.mModuleHandle,
                            global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_PROFILE_GUIDE_MODE,
                            global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_PROFILE_GUIDE_MODE_GUIDE,
                            0,0));

        }

        /// <summary>
        /// Runs the blocking enroll on the thread pool. A normal finish yields IsSuccess with the
        /// template bytes. A cancel yields IsCanceled with VeinData null. Any other exception
        /// faults the returned task.
        /// </summary>
        public Task<EnrollResult> Enroll()
        {
            return Task.Run(() =>
            {
                try
                {
                    Int32 handle = 0;
                    Int32 countryId = 0;

                    // Blocks until capture ends or fails; on success, handle refers to a record
                    // held by the module, which is then fetched and freed.
                    ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_Enroll(
                        this.mModuleHandle,
                        global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_PURPOSE_ENROLL_FOR_IDENTIFICATION_ONLY,
                        null,
                        ref handle,
                        null,
                        0,
                        ref countryId));

                    var enrolledBIR = new global::PalmSecure.DNET_BioAPI_BIR();
                    // Fetches the enrolled record into enrolledBIR while the handle is still
                    // valid.
                    ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_GetBIRFromHandle(this.mModuleHandle, handle, enrolledBIR));

                    // Releases the module-side record once its contents have been fetched.
                    ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_FreeBIRHandle(this.mModuleHandle, handle));

                    var result = new EnrollResult()
                    {
                        IsSuccess = true,
                        IsCanceled = false,
                        VeinData = global::PalmSecure.util.PalmSecureHelper.convertBIRToByte(enrolledBIR),
                    };
                    return result;
                }
                catch (PalmSecureDetailedException ex)
                {
                    // ErrorLevel 1 marks a cancel, which is reported as a result instead of an
                    // exception.
                    if (ex.IsCanceled())
                    {
                        var result = new EnrollResult()
                        {
                            IsSuccess = false,
                            IsCanceled = true,
                        };
                        return result;
                    }
                    else
                    {
                        // Non-cancel errors propagate and fault the task, so awaiting callers see
                        // the exception.
                        throw ex;
                    }
                }
            });
        }

        /// <summary>
        /// The return status is ignored and err is not read afterwards, so a failure here goes
        /// unreported. A running Enroll or Identify learns of a cancel through its own error, which
        /// IsCanceled detects by ErrorLevel 1.
        /// </summary>
        public void Cancel()
        {
            var err = new global::PalmSecure.DNET_PvAPI_ErrorInfo();
            mPalmSecureIf.DNET_PvAPI_Cancel(this.mModuleHandle, err);
        }

        /// <summary>
        /// Reverses Initialize: detach by handle, then unload by module GUID, then clear the
        /// handle. If detach throws, unload is not reached and mModuleHandle keeps its value.
        /// </summary>
        public  void FinalizeLib()
        {
            ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_ModuleDetach(this.mModuleHandle));
            ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_ModuleUnload(gModuleGuid, null, null));
            this.mModuleHandle = 0;
        }

        /// <summary>
        /// A non-OK status fetches the library's last error info and throws from it. If that info
        /// has ErrorLevel 0, ThrowPalmSecureDetailedException returns without throwing, and
        /// execution continues after the failed call.
        /// </summary>
        private void ErrorCheck(uint result)
        {
            if (result != global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_OK)
            {
                var err = new global::PalmSecure.DNET_PvAPI_ErrorInfo();
                mPalmSecureIf.DNET_PvAPI_GetErrorInfo(err);
                PalmSecureDetailedException.ThrowPalmSecureDetailedException(err);
            }
        }

        /// <summary>
        /// Matches one capture against birList and returns the index of the candidate, or a null
        /// index when none comes back. IsSuccess is true in both cases, so it reports that matching
        /// ran, not that a match was found. Score notifications are on only around the library
        /// call. A null birList faults the task at the Length read.
        /// </summary>
        public Task<IdentifyResult> Identify(global::PalmSecure.DNET_BioAPI_BIR[] birList)
        {
            return Task.Run(() =>
            {
                try
                {
                    uint population = (UInt32)birList.Length;
                    Int32 MaxFARRequested = 0;
                    // Matching uses the library's normal matching level.
                    Int32 FARequested = global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_MATCHING_LEVEL_NORMAL;
                    UInt32 MaxFMRRequested = global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_FALSE;
                    UInt32 IsCaching = global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_FALSE;
                    UInt32 NumberOfResults = 0;
                    Int32 AuthComponentID = 0;
                    // Room for a single candidate; its length is passed as the limit, so at most
                    // one match is requested.
                    var Candidates = new global::PalmSecure.DNET_BioAPI_CANDIDATE[1];

                    UInt32 ScoreNotificationKey = global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_PROFILE_SCORE_NOTIFICATIONS;
                    UInt32 ScoreNotificationValue = global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_PROFILE_SCORE_NOTIFICATIONS_ON;
                    // Enables score notifications before identifying, so StateCallback can record
                    // scores in mNotifiedScore during the match.
                    ErrorCheck(this.mPalmSecureIf.DNET_PvAPI_SetProfile(this.mModuleHandle,
                                                            ScoreNotificationKey,
                                                            ScoreNotificationValue,
                                                            0, 0));
                    // NumberOfMembers must agree with Members, which is why population is taken
                    // from birList.Length.
                    var arrayByPopulation = new global::PalmSecure.DNET_BioAPI_BIR_ARRAY_POPULATION();
                    arrayByPopulation.NumberOfMembers = population;
                    arrayByPopulation.Members = birList;

                    var identifyArray = new global::PalmSecure.DNET_BioAPI_IDENTIFY_POPULATION();
                    identifyArray.Type = global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_ARRAY_TYPE;
                    identifyArray.BIRArray = arrayByPopulation;

                    try
                    {
                        // If this call throws, the finally block still runs; if the restore call
                        // there also fails, its exception replaces the one from Identify.
                        ErrorCheck(this.mPalmSecureIf.DNET_BioAPI_Identify(this.mModuleHandle,
                                                                ref MaxFARRequested,
                                                                ref FARequested,
                                                                ref MaxFMRRequested,
                                                                identifyArray,
                                                                ref IsCaching,   
                                                                (UInt32)Candidates.Length,    
                                                                ref NumberOfResults,              
                                                                Candidates,                       
                                                                0,
                                                                ref AuthComponentID));
                    }
                    finally
                    {
                        // Run even when Identify throws, so score notifications are off again
                        // after an error or cancel.
                        ErrorCheck(this.mPalmSecureIf.DNET_PvAPI_SetProfile(this.mModuleHandle,
                                                ScoreNotificationKey,
                                                global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_PROFILE_SCORE_NOTIFICATIONS_OFF,
                                                0, 0));
                    }

                    // Only Candidates[0] is read. BIRInArray is a position in birList, for example
                    // 2 for the third record, which the caller maps back to the owner of that
                    // record.
                    if (NumberOfResults >= 1)
                    {
                        var result = new IdentifyResult()
                        {
                            IsSuccess = true,
                            IndexOfBirArray = (Int32)Candidates[0].BIRInArray,
                        };
                        return result;
                    }
                    else
                    {
                        // No candidate came back: this is still a success, signalled by a null
                        // index.
                        var result = new IdentifyResult()
                        {
                            IsSuccess = true,
                            IndexOfBirArray = null,
                        };
                        return result;
                    }
                }
                catch (PalmSecureDetailedException ex)
                {
                    // Same cancel handling as Enroll; IndexOfBirArray stays null.
                    if (ex.IsCanceled())
                    {
                        var result = new IdentifyResult()
                        {
                            IsSuccess = false,
                            IsCanceled = true,
                        };
                        return result;
                    }
                    else
                    {
                        throw ex;
                    }
                }
            });
        }
        /// <summary>
        /// Called by the library during capture with a state bitmask. Every path returns
        /// DNET_BioAPI_OK. Only message states that are neither score nor capture-start
        /// notifications reach mPalmSecureCallback.
        /// </summary>
        private uint StateCallback(
            object GuiStateCallbackCtx, // (in) Context to calling command
            uint GuiState, // (in) Display status information
            ref byte Response, // (out) Reply action to the BioAPI framework module
            uint Message, // (out) Message to be displayed by the GUI module
            byte Progress, // (out) Progress indication to be displayed
            global::PalmSecure.DNET_BioAPI_GUI_BITMAP SampleBuffer) // (out) Associated BIR image
        {
            // States carrying a sample image are ignored; SampleBuffer is never read.
            if ((GuiState & global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_SAMPLE_AVAILABLE) != 0)
            {
                return global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_OK;
            }

            // Without the message-provided bit, Message carries nothing to act on.
            if ((GuiState & global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_MESSAGE_PROVIDED) == 0)
            {
                return global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_OK;
            }

            // スコア通知
            if ((Message & 0xFF000000u) == global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_REGIST_SCORE)
            {
                // The top byte selects a score notification and the low four bits carry the score;
                // for example, a message whose low byte is 0x37 stores 7.
                mNotifiedScore = Message & 0x0000000Fu;
                return global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_OK;
            }

            // キャプチャ通知
            if ((Message & 0xFFFFFF00u) == global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_START)
            {
                // Capture-start codes share the upper 24 bits and carry two nibbles in the low
                // byte: a low byte of 0x35 gives guidIndex 3 and captureState 5. This notification
                // is not forwarded to the delegate.
                var captureState = (unchecked((int) Message) & 0x0F);
                var guidIndex = ((unchecked((int)Message) & 0xF0) >> 4);

                return global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_OK;
            }

            // TryGetValue sets message to null when Message has no entry, so the delegate receives
            // null for unmapped codes.
            var message = "";
            mCallbackMessageMap.TryGetValue(Message, out message);
            // Every forwarded prompt is tagged Enroll_Message, including prompts raised while
            // Identify runs.
            mPalmSecureCallback(PalmSecureCallbackEventType.Enroll_Message, message);

            return global::PalmSecure.util.PalmSecureConstant.DNET_BioAPI_OK;
        }

        /// <summary>
        /// Several codes share a prompt: lean, both pitch codes and clockwise roll all ask for a
        /// level hand, and moving and both adjust codes all ask the user to hold still. The
        /// initializer calls Add, so two constants with the same value would throw in the
        /// constructor.
        /// </summary>
        private void CreateCallbackMessageMap()
        {
            mCallbackMessageMap = new Dictionary<uint, string>()
            {
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_BADIMAGE,
                    "手を離してください。" // 元メッセージ:手を離してください（「画像が不正」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_MOVING, 
                    "手を止めてください。" // 元メッセージ:手を止めてください（「動画像検出」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_LESSINFO,
                    "指を開いてください。" // 元メッセージ:指を開いてください（「特徴情報不足」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_RIGHT,
                    "手を左にずらしてください。" // 元メッセージ:手を左にずらしてください（「右」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_LEFT,
                    "手を右にずらしてください。" // 元メッセージ:手を右にずらしてください（「左」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_DOWN,
                    "手を奥にずらしてください。" // 元メッセージ:手を奥にずらしてください（「下」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_UP,
                    "手を手前にずらしてください。" // 元メッセージ:手を手前にずらしてください（「上」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_FAR,
                    "手を近づけてください。" // 元メッセージ:手を近づけてください（「遠い」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_NEAR,
                    "手を遠ざけてください。" // 元メッセージ:手を遠ざけてください（「近い」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_CAPTURING,
                    "撮影中です。" // 元メッセージ:撮影中です（「撮影中」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_LEAN, 
                    "手を水平にしてください。" // 元メッセージ:手を水平にしてください（「傾き」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_PITCH_DOWN,
                    "手を水平にしてください。" // 元メッセージ:手を水平にしてください（「ピッチ:下向き」）

                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_PITCH_UP,
                    "手を水平にしてください。" // 元メッセージ:手を水平にしてください（「ピッチ:上向き」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_ROLL_RIGHT,
                    "手を水平にしてください。" // 元メッセージ:手を水平にしてください（「ロール:時計周り」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_ROLL_LEFT,
                    "手を正しくかざしてください。" // 元メッセージ:手を正しくかざしてください（「ロール:反時計周り」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_YAW_RIGHT,
                    "手を正しくかざしてください。" // 元メッセージ:手を正しくかざしてください（「ヨー」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_ADJUST_LIGHT,
                    "手を止めてください。" // 元メッセージ:手を止めてください（「自動照度調整状態ＮＧ」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_ADJUST_NG,
                    "手を止めてください。" // 元メッセージ:手を止めてください（「自動調整状態ＮＧ」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_NO_HANDS,
                    "手をかざしてください。" // 元メッセージ:手をかざしてください（「指非検出」）
                },
                {
                    global::PalmSecure.util.PalmSecureConstant.DNET_PvAPI_NOTIFY_CAP_GUID_ROUND,
                    "手を平にしてください。" // 元メッセージ:手を平にしてください（「丸まり」）
                },
            };
        }

        /// <summary>
        /// Result of Identify: IndexOfBirArray is null when no candidate came back or on cancel;
        /// this class never sets StaffId.
        /// </summary>
        public class IdentifyResult
        {
            public bool IsSuccess { get; set; }
            public int? IndexOfBirArray { get; set; }
            public int? StaffId { get; set; }
            public bool IsCanceled { get; set; }
        }

        /// <summary>
        /// Result of Enroll: VeinData holds the template bytes only when IsSuccess is true.
        /// </summary>
        public class EnrollResult
        {
            public bool IsSuccess { get; set; }
            public bool IsCanceled { get; set; }
            public byte[] VeinData { get; set; }
        }
        
    }
}
