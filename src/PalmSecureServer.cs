/*
 * Hosts the palm-vein scanner behind a pair of anonymous pipes. The constructor opens both client
 * ends from handle strings, Start runs a background loop that handles one request after another
 * with one shared context, and Initialize creates the scanner and loads the stored templates. Run
 * wires these together from the command line, waits for the loop to end, and then releases
 * everything. mMutex guards both the loop start and the relayed callback message.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        /// <summary>
        /// mLoop is set once by Start under mMutex, so repeated Start calls leave the running loop
        /// alone.
        /// </summary>
        private Task mLoop;
        private AnonymousPipeClientStream mReadPipe = null;
        private AnonymousPipeClientStream mWritePipe = null;
        private VeinList mVeinList = null;
        private PalmSecure mPalmSecure = null;
        /// <summary>
        /// mPalmSecureCallbackMessage holds the latest enroll-callback text, which identify and
        /// enroll replies relay. The callback writes it under mMutex.
        /// </summary>
        private string mPalmSecureCallbackMessage;
        private object mMutex = new object();
        private object mFlagMutex = new object();
        /// <summary>
        /// When set, this form is closed on its own thread once the request loop ends.
        /// </summary>
        private Form mDummyForm;

        /* Command Line Constructor */
        public PalmSecureServer(
            Form form,
            string readHandle,
            string writeHandle)
        {
            // If either handle string is missing, both pipes stay null, but the object is still
            // created.
            if (string.IsNullOrWhiteSpace(readHandle) ||
                string.IsNullOrWhiteSpace(writeHandle))
            {
                return;
            }
            mReadPipe = new AnonymousPipeClientStream(
                PipeDirection.In, readHandle);
            mReadPipe.ReadMode = PipeTransmissionMode.Byte;

            mWritePipe = new AnonymousPipeClientStream(
                PipeDirection.Out, writeHandle);
            mWritePipe.ReadMode = PipeTransmissionMode.Byte;

            mDummyForm = form;
        }

        /* サーバループ */
        public static void Run(string[] args)
        {
            // The client passes the pipe this server writes to first and the one it reads from
            // second.
            var readHandle = args[1];
            var writeHandle = args[0];
            // Run passes no form, so nothing is closed when the loop ends. Run returns only after
            // the loop has ended and its resources are released.
            var svr = new PalmSecureServer(null, readHandle, writeHandle);
            svr.Start();
            svr.WaitForServerLoop();
            svr.DisposeHandle();
            return;
        }
        /// <summary>
        /// One instance lives for the whole loop and carries pending scan tasks from one request to
        /// the next.
        /// </summary>
        private class ServerContext
        {
            /* 実行中のID確認処理 */
            public Task<PalmSecure.IdentifyResult> identityTask;
            /* 実行中の登録処理 */
            public Task<PalmSecure.EnrollResult> enrollTask;
        }

        public void Start()
        {
            lock (mMutex)
            {
                if (mLoop != null)
                {
                    return;
                }
                mLoop = Task.Run(() =>
                {
                    try
                    {
                        try
                        {
                            var context = new ServerContext();
                            // Requests are served until an exception escapes ProcessRequest, such
                            // as a read from a closed pipe.
                            while (true)
                            {
                                this.ProcessRequest(context);
                            }
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("error");
                        }
                    }
                    finally
                    {
                        if (mDummyForm != null)
                        {
                            // Invoke runs Close on the form's UI thread, as WinForms requires, and
                            // blocks the loop task until it has run.
                            mDummyForm.Invoke(new MethodInvoker(() =>
                            {
                                mDummyForm.Close();
                            }));
                        }
                    }
                });
            }
        }

        public void Initialize(
            string loginCompanyCode,
            string preSharedKey,
            string veinPath
            )
        {
            if (mPalmSecure != null)
            {
                throw new InvalidOperationException();
            }
            // Initialize may succeed only once; a call after a success throws before touching the
            // scanner or template list, while a failed one leaves mPalmSecure null for a retry.
            var palmSecure = new PalmSecure(AppPalmSecureCallback);
            palmSecure.Initialize();

            mVeinList = new VeinList(loginCompanyCode, preSharedKey);
            mVeinList.SetSaveDirectory(veinPath);
            mVeinList.LoadAllData();
            mPalmSecure = palmSecure;
        }

        public int[] GetStaffIdList()
        {
            return mVeinList.GetStaffIdList();
        }

        public void DeleteStaff(int staffId)
        {
            // This does nothing before Initialize has loaded the template list.
            if (mVeinList == null)
            {
                return;
            }
            mVeinList.Delete(staffId);
        }
        /// <summary>
        /// The numeric values are the wire codes; the members count up from 0, so kIdentityRequest
        /// is 2 and kCancelOperationRequest is 6.
        /// </summary>
        public enum PServerRequestType
        {
            kInitializeRequest = 0,
            kDeinitializeRequest = 1,
            kIdentityRequest,               //識別呼び出し
            kEnrollRequest,                 //登録呼び出し
            kDeleteStaffRequest,            //従業員IDの情報を削除
            kQueryStaffIdListRequest,       //登録済みの全従業員IDを取得
            kCancelOperationRequest,       //いずれかの操作をキャンセル操作
        }

        /// <summary>
        /// These values are sent as identity_status.
        /// </summary>
        public enum PServerIdentityStatus
        {
            kIdentiting = 0,    //識別実行中
            kIdentityFinished = 1, //識別完了
            kIdentityCanceled = 2, //識別がキャンセルされて終わった
            kIdentityError = 3  //識別処理にてエラーが発生して終わった
        }


        /// <summary>
        /// These values are sent as enroll_status, counting from kEnrolling 0 to kEnrollError 3.
        /// </summary>
        public enum PServerEnrollStatus
        {
            kEnrolling,//登録実行中
            kEnrollFinished, //登録完了
            kEnrollCanceled, //登録がキャンセルされて終わった
            kEnrollError, //登録処理にてエラーが発生して終わった
        }
    }
}
