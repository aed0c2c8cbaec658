/*
 * Handles a single request. It reads one MessagePack map from the read pipe, dispatches on its
 * request_type to a handler that returns the serialized reply, and writes that reply to the write
 * pipe. Handler exceptions become a fatal_error reply instead of escaping, so one failed request
 * does not stop the server. A failure while reading or decoding the request happens before the
 * try, escapes to the request loop and ends it.
 */
using System;

namespace LandeTro
{
    public partial class PalmSecureServer
    {
        private void ProcessRequest(ServerContext context)
        {
            /* リクエスト読み取り */
            dynamic request = MessagePack.MessagePackSerializer.Deserialize<object>(mReadPipe, true);
            // The request is a map keyed by strings, and Convert.ToInt32 accepts whichever numeric
            // type the decoder produced for request_type. A value with no enum member falls to the
            // default branch.
            var requestType = (PServerRequestType)Convert.ToInt32(request["request_type"]);

            byte[] responseBuffer = null;
            try
            {
                switch (requestType)
                {
                    case PServerRequestType.kInitializeRequest:
                        responseBuffer = this.ProcessInitializeRequest(context, request);
                        break;
                    case PServerRequestType.kDeinitializeRequest:
                        responseBuffer = this.ProcessDeinitializeRequest(context, request);
                        break;
                    case PServerRequestType.kIdentityRequest:
                        responseBuffer = this.ProcessIdentityRequest(context, request);
                        break;
                    case PServerRequestType.kEnrollRequest:
                        responseBuffer = this.ProcessEnrollRequest(context, request);
                        break;
                    case PServerRequestType.kDeleteStaffRequest:
                        responseBuffer = this.ProcessDeleteStaffRequest(context, request);
                        break;
                    case PServerRequestType.kQueryStaffIdListRequest:
                        responseBuffer = this.ProcessQueryStaffIdListRequest(context, request);
                        break;
                    case PServerRequestType.kCancelOperationRequest:
                        responseBuffer = this.ProcessCancelOperationRequest(context, request);
                        break;
                    default:
                        responseBuffer = this.ProcessUnknownRequest(context, request);
                        break;
                }
            }
            catch (AggregateException ex)
            {
                // Results read from a faulted scan task arrive wrapped in AggregateException, so
                // the inner exception's message is sent rather than the wrapper's generic one.
                responseBuffer =
                    this.ProcessInternalError(context, request, ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                responseBuffer = this.ProcessInternalError(context, request, ex.Message);
            }

            // Every branch above assigns a buffer, so there is always a reply to write.
            mWritePipe.Write(responseBuffer, 0, responseBuffer.Length);
            mWritePipe.Flush();
            // Waiting for drain keeps the server from reading the next request until the client
            // has consumed this reply, where the platform supports it (Mono on Linux does not).
            try
            {
                mWritePipe.WaitForPipeDrain();
            }
            catch (PlatformNotSupportedException)
            {
            }
        }
    }
}
