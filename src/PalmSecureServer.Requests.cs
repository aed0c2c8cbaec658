/*
 * Builds the reply for each request type as a MessagePack map whose response_type matches the
 * request and whose body carries the result fields. Scans are polled. The first identify or enroll
 * request starts a task kept in the shared ServerContext, and later requests of the same type
 * report its progress and the scanner's latest callback message. The request that finds the task
 * finished reports the outcome and clears it, so the next request starts afresh. Delete is refused
 * while either task is pending, and cancel ends both before its reply is written.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        /* MessagePack Request Processing */
        private byte[] ProcessInitializeRequest(ServerContext context, dynamic request)
        {
            // A missing body or key throws here, and that, like any failure in Initialize, reaches
            // ProcessRequest and becomes a fatal_error reply. The success reply below is therefore
            // reached only after initialization has completed.
            var body = request["body"];
            var loginCompanyCode = (string)body["login_company_code"];
            var veinPath = (string)body["vein_path"];
            var preSharedKey = (string)body["pre_shared_key"];

            /* Initialize動作 */
            bool isSuccess = true;
            string message = "";
            // Initialize throws InvalidOperationException if the scanner object already exists, so
            // an initialize request after a successful one gets a fatal_error reply rather than
            // this success reply.
            this.Initialize(loginCompanyCode, preSharedKey, veinPath);

            // The nested object dictionaries serialize as plain maps that the client reads by
            // string key.
            var responseBuffer = MessagePack.MessagePackSerializer.Serialize(
                new Dictionary<object, object>()
                {
                    { "response_type", (int)PServerRequestType.kInitializeRequest },
                    { "body",
                        new Dictionary<object, object>()
                        {
                            { "success", isSuccess },
                            { "message", message }
                        }
                    }
                });

            return responseBuffer;
        }

        /// <summary>
        /// Replies success false to every deinitialize request and changes no state.
        /// </summary>
        private byte[] ProcessDeinitializeRequest(ServerContext context, dynamic request)
        {
            var requestType = Convert.ToInt32(request["request_type"]);
            byte[] responseBuffer;
            var dict = new Dictionary<object, object>();
            dict.Add("response_type", requestType);
            dict.Add("body", new Dictionary<object, object>()
            {
                { "success", false }
            });
            responseBuffer = MessagePack.MessagePackSerializer.Serialize(dict);
            return responseBuffer;
        }

        private byte[] ProcessIdentityRequest(ServerContext context, dynamic request)
        {
            var isSuccess = false;
            int? staffId = null;
            // This stays kIdentiting unless a finished task is found below. With no stored
            // templates, no scan starts and the reply is success false with this status.
            var mode = PServerIdentityStatus.kIdentiting;

            Task<PalmSecure.IdentifyResult> task;
            var hasTask = true;
            if (!mVeinList.IsEmpty())
            {
                if (context.identityTask == null)
                {
                    // Clearing the relayed message before a new scan keeps text from the previous
                    // operation out of this scan's replies.
                    mPalmSecureCallbackMessage = "";
                    context.identityTask = IdentityInternal();
                }
                task = context.identityTask;
            }
            else
            {
                task = null;
                hasTask = false;
            }

            if (hasTask)
            {
                if (task.IsCompleted)
                {
                    /* finished */
                    try
                    {
                        // Result rethrows a faulted task's exception as AggregateException. The
                        // finally still clears the task so the next identify request starts a new
                        // scan, and ProcessRequest turns the exception into a fatal_error reply.
                        var result = task.Result;
                        isSuccess = result.IsSuccess;
                        // StaffId stays null unless IdentityInternal matched an index, so a
                        // finished scan without a match sends a null staff_id.
                        staffId = result.StaffId;
                        if (result.IsCanceled)
                        {
                            mode = PServerIdentityStatus.kIdentityCanceled;
                        }
                        else
                        {
                            mode = PServerIdentityStatus.kIdentityFinished;
                        }
                    }
                    finally
                    {
                        /* 後片づけ */
                        try
                        {
                            task.Dispose();
                        }
                        catch
                        {
                        }
                        context.identityTask = null;
                    }
                }
            }
            var message = "";
            // The callback sets this field under mMutex, so it is read under the same lock.
            lock (mMutex)
            {
                if (!string.IsNullOrEmpty(mPalmSecureCallbackMessage))
                {
                    message = mPalmSecureCallbackMessage;
                }
            }

            /* 返却 */
            var requestType = Convert.ToInt32(request["request_type"]);
            var res = new Dictionary<object, object>();
            res.Add("response_type", requestType);
            res.Add("body",
                new Dictionary<object, object>()
                {
                    { "success", isSuccess },
                    { "staff_id", staffId },
                    { "identity_status", (int)mode },
                    { "message", message }
                });
            var responseBuffer = MessagePack.MessagePackSerializer.Serialize(res);
            return responseBuffer;
        }

        private byte[] ProcessEnrollRequest(ServerContext context, dynamic request)
        {
            var mode = PServerEnrollStatus.kEnrolling;
            var message = "";

            var body = request["body"];
            // staff_id is converted on every poll but used only by the request that starts the
            // task. Later polls continue the enrollment already running, whatever ID they send.
            int staffId = Convert.ToInt32(body["staff_id"]);

            /* Enroll準備 */
            if (context.enrollTask == null)
            {
                mPalmSecureCallbackMessage = "";
                context.enrollTask = EnrollInternal(staffId);
            }

            // Polling does not block: while the task runs, mode stays kEnrolling and the reply
            // only relays progress text.
            if (context.enrollTask.IsCompleted)
            {
                /* finished */
                try
                {
                    try
                    {
                        // An unsuccessful scan result reports kEnrollError. A successful one has
                        // already passed through EnrollInternal, which saved the data whenever
                        // vein data came back.
                        var result = context.enrollTask.Result;
                        context.enrollTask.Dispose();
                        context.enrollTask = null;
                        if (result.IsSuccess)
                        {
                            mode = PServerEnrollStatus.kEnrollFinished;
                        }
                        else
                        {
                            mode = PServerEnrollStatus.kEnrollError;
                        }
                    }
                    catch (AggregateException ae)
                    {
                        // A save failure inside EnrollInternal faults the task. File-system and
                        // permission exceptions become a kEnrollError reply with a save-failure
                        // message, and any other exception is rethrown and becomes a fatal_error
                        // reply in ProcessRequest.
                        Exception e = ae.InnerException;
                        if (e is System.IO.IOException ||
                            e is UnauthorizedAccessException ||
                            e is System.Security.SecurityException ||
                            e is System.IO.DirectoryNotFoundException)
                        {
                            //保存エラー
                            message = "保存に失敗しました。";
                            mode = PServerEnrollStatus.kEnrollError;
                        }
                        else
                        {
                            throw e;
                        }
                    }
                }
                finally
                {
                    // This runs on every path, so a faulted enroll task is also dropped and the
                    // next enroll request starts a fresh scan.
                    try
                    {
                        context.enrollTask.Dispose();
                    }
                    catch
                    {
                    }
                    context.enrollTask = null;
                }
            }

            var replyMessage = "";
            // The save-failure text takes precedence over the scanner's callback message.
            if (string.IsNullOrEmpty(message))
            {
                lock (mMutex)
                {
                    if (!string.IsNullOrEmpty(mPalmSecureCallbackMessage))
                    {
                        replyMessage = mPalmSecureCallbackMessage;
                    }
                }
            }
            else
            {
                replyMessage = message;
            }


            /* 返却 */
            var requestType = Convert.ToInt32(request["request_type"]);
            var res = new Dictionary<object, object>();
            res.Add("response_type", requestType);
            res.Add("body",
                new Dictionary<object, object>() {
                    { "message", replyMessage },
                    { "enroll_status", (int)mode }
                });
            var responseBuffer = MessagePack.MessagePackSerializer.Serialize(res);
            return responseBuffer;
        }

        private byte[] ProcessDeleteStaffRequest(ServerContext context, dynamic request)
        {
            var requestType = Convert.ToInt32(request["request_type"]);
            var body = request["body"];
            var staffId = Convert.ToInt32(body["staff_id"]);

            /* Enroll/Identity実行中でなければ */
            var isSuccess = false;
            // Deleting is refused while an enroll or identify task is pending in the context. Any
            // exception from Delete also yields success false.
            if (context.enrollTask == null && context.identityTask == null)
            {
                try
                {
                    mVeinList.Delete(staffId);
                    isSuccess = true;
                }
                catch (Exception)
                {
                    /* no care */
                }
            }

            /* 返却 */
            byte[] responseBuffer;
            var dict = new Dictionary<object, object>();
            dict.Add("response_type", requestType);
            dict.Add("body",
                new Dictionary<object, object>()
                {
                    { "success", isSuccess }
                });
            responseBuffer = MessagePack.MessagePackSerializer.Serialize(dict);
            return responseBuffer;
        }

        private byte[] ProcessQueryStaffIdListRequest(ServerContext context, dynamic request)
        {
            // Before Initialize the template list is null, so this call throws and ProcessRequest
            // replies fatal_error instead.
            var staffIdList = mVeinList.GetStaffIdList();

            /* 返却 */
            var requestType = Convert.ToInt32(request["request_type"]);
            var res = new Dictionary<object, object>();
            res.Add("response_type", requestType);
            res.Add("body",
                new Dictionary<object, object>()
                {
                    {"success", true },
                    {"staff_id_list", staffIdList }
                });
            var responseBuffer = MessagePack.MessagePackSerializer.Serialize(res);
            return responseBuffer;
        }

        private byte[] ProcessCancelOperationRequest(ServerContext context, dynamic request)
        {
            var requestType = Convert.ToInt32(request["request_type"]);
            var res = new Dictionary<object, object>();
            res.Add("response_type", requestType);
            res.Add("body",
                new Dictionary<object, object>()
                {
                    {"success", true }
                });
            // The reply is built first, but ProcessRequest writes it only after both tasks below
            // have ended, so the client sees it once cancellation is complete.
            byte[] responseBuffer = MessagePack.MessagePackSerializer.Serialize(res);

            CancelTaskAndWait(context.enrollTask);
            CancelTaskAndWait(context.identityTask);

            // Clearing the context lets the next identify or enroll request start a new scan
            // instead of reporting the cancelled one.
            context.enrollTask = null;
            context.identityTask = null;


            return responseBuffer;
        }

        private byte[] ProcessUnknownRequest(ServerContext context, dynamic request)
        {
            // Unknown request types get success false, with the request's own type number sent
            // back.
            var requestType = Convert.ToInt32(request["request_type"]);
            byte[] responseBuffer;
            var dict = new Dictionary<object, object>();
            dict.Add("response_type", requestType);
            dict.Add("body", new Dictionary<object, object>()
            {
                { "success", false }
            });
            responseBuffer = MessagePack.MessagePackSerializer.Serialize(dict);
            return responseBuffer;
        }

        /// <summary>
        /// Only this reply carries fatal_error, which lets the client tell a handler exception from
        /// an ordinary failed result.
        /// </summary>
        private byte[] ProcessInternalError(ServerContext context, dynamic request, string message)
        {
            var requestType = Convert.ToInt32(request["request_type"]);
            byte[] responseBuffer;
            var dict = new Dictionary<object, object>();
            dict.Add("response_type", requestType);
            dict.Add("body", new Dictionary<object, object>()
            {
                { "success", false },
                { "fatal_error", true },
                { "message", message }
            });
            responseBuffer = MessagePack.MessagePackSerializer.Serialize(dict);
            return responseBuffer;
        }
    }
}
