using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MessagePack;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandeTro.Tests
{
    /// <summary>
    /// The client application's ends of the two in-process pipes that a server reads and writes.
    /// </summary>
    class Client : IDisposable
    {
        private readonly AnonymousPipeServerStream mRequests = new AnonymousPipeServerStream(PipeDirection.Out);
        private readonly AnonymousPipeServerStream mReplies = new AnonymousPipeServerStream(PipeDirection.In);

        /// <summary>The two handles in the order the client application passes them to the program.</summary>
        public string[] Args
        {
            get { return new[] { mReplies.GetClientHandleAsString(), mRequests.GetClientHandleAsString() }; }
        }

        /// <summary>A server on these pipes, joined as PalmSecureServer.Run joins them.</summary>
        public PalmSecureServer Connect(Form form = null)
        {
            return new PalmSecureServer(form, Args[1], Args[0]);
        }

        /// <summary>
        /// A started server in the state a successful Initialize leaves. The SDK stand-in refuses
        /// the application key, so the jobs behind that licence check are reached only this way.
        /// </summary>
        public PalmSecureServer ConnectBehindLicenceCheck(string veinPath, string companyCode, string key, Form form = null)
        {
            var server = Connect(form);
            var palmSecure = new PalmSecure((PalmSecure.PalmSecureCallback)Delegate.CreateDelegate(
                typeof(PalmSecure.PalmSecureCallback), server, "AppPalmSecureCallback"));
            var sdk = (global::PalmSecure.PalmSecureIf)Field(typeof(PalmSecure), "mPalmSecureIf").GetValue(palmSecure);
            sdk.DNET_BioAPI_SetGUICallbacks(0, null, null, (global::PalmSecure.DNET_BioAPI_GUI_STATE_CALLBACK)Delegate.CreateDelegate(
                typeof(global::PalmSecure.DNET_BioAPI_GUI_STATE_CALLBACK), palmSecure, "StateCallback"), palmSecure);
            var veinList = new VeinList(companyCode, key);
            veinList.SetSaveDirectory(veinPath);
            veinList.LoadAllData();
            Field(typeof(PalmSecureServer), "mPalmSecure").SetValue(server, palmSecure);
            Field(typeof(PalmSecureServer), "mVeinList").SetValue(server, veinList);
            server.Start();
            return server;
        }

        /// <summary>Sends one request and returns the body of its reply.</summary>
        public Dictionary<object, object> Send(int requestType, object body = null)
        {
            var request = MessagePackSerializer.Serialize(new Dictionary<string, object>()
            {
                { "request_type", requestType },
                { "body", body ?? new Dictionary<string, object>() },
            });
            mRequests.Write(request, 0, request.Length);
            mRequests.Flush();
            // A server that stops answering fails the test instead of hanging it.
            var read = Task.Run(() => (Dictionary<object, object>)MessagePackSerializer.Deserialize<object>(mReplies, true));
            Assert.True(read.Wait(10000), "no reply");
            var reply = read.Result;
            Assert.Equal(requestType, Convert.ToInt32(reply["response_type"]));
            return (Dictionary<object, object>)reply["body"];
        }

        /// <summary>Repeats a request, a bounded number of times, until its reply is done.</summary>
        public Dictionary<object, object> Poll(int requestType, object body, Func<Dictionary<object, object>, bool> done)
        {
            for (var i = 0; i < 100; i++)
            {
                var reply = Send(requestType, body);
                if (done(reply))
                {
                    return reply;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException();
        }

        public void Dispose()
        {
            mRequests.Dispose();
            mReplies.Dispose();
        }

        private static FieldInfo Field(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }
    }
}
