using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using RequestType = LandeTro.PalmSecureServer.PServerRequestType;

namespace LandeTro.Tests
{
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder, and
        /// no templates or hand file are shared between tests.
        /// </summary>
        private readonly string mDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string mVeins;
        private readonly string mHand;
        private readonly List<Client> mClients = new List<Client>();

        public ServerTests()
        {
            mVeins = Directory.CreateDirectory(Path.Combine(mDir, "veins")).FullName;
            mHand = Path.Combine(mDir, "hand");
            Environment.SetEnvironmentVariable("PALMSECURE_HAND", mHand);
        }

        public void Dispose()
        {
            mClients.ForEach(c => c.Dispose());
            // The recursive delete also removes the hand file and any templates, and it works even
            // after a test has deleted the veins folder itself.
            Directory.Delete(mDir, true);
        }

        private Client NewClient()
        {
            var client = new Client();
            mClients.Add(client);
            return client;
        }

        /// <summary>
        /// The defaults match InitializeBody. Templates are stored per company code and key, so
        /// only clients made with the same pair see each other's staff.
        /// </summary>
        private Client BehindLicenceCheck(string companyCode = "C001", string key = "secret")
        {
            var client = NewClient();
            client.ConnectBehindLicenceCheck(mVeins, companyCode, key);
            return client;
        }

        private void PresentHand(string palm)
        {
            File.WriteAllText(mHand, palm);
        }

        private void TakeHandAway()
        {
            // File.Delete raises no error when the file is already gone.
            File.Delete(mHand);
        }

        private static Dictionary<string, object> Staff(int staffId)
        {
            return new Dictionary<string, object>() { { "staff_id", staffId } };
        }

        /// <summary>
        /// Enroll runs in the background, and status 0 means it is still waiting. Polling stops at
        /// the first nonzero status, or at a reply without enroll_status, as an error reply for an
        /// invalid staff id may be.
        /// </summary>
        private static Dictionary<object, object> Enroll(Client client, int staffId)
        {
            return client.Poll((int)RequestType.kEnrollRequest, Staff(staffId),
                r => !r.ContainsKey("enroll_status") || Convert.ToInt32(r["enroll_status"]) != 0);
        }

        private static Dictionary<object, object> Identify(Client client)
        {
            // Every reply is expected to carry identity_status, since the dictionary indexer
            // throws KeyNotFoundException when a key is missing.
            return client.Poll((int)RequestType.kIdentityRequest, null, r => Convert.ToInt32(r["identity_status"]) != 0);
        }

        private static int[] StaffIdList(Client client)
        {
            var reply = client.Send((int)RequestType.kQueryStaffIdListRequest);
            // The decoded elements are boxed integers of whatever type the decoder chose, hence
            // Convert.ToInt32. Sorting keeps the comparison independent of the server's order.
            return ((object[])reply["staff_id_list"]).Select(Convert.ToInt32).OrderBy(id => id).ToArray();
        }

        private static Dictionary<string, object> InitializeBody(string veinPath)
        {
            return new Dictionary<string, object>()
            {
                { "login_company_code", "C001" },
                { "vein_path", veinPath },
                { "pre_shared_key", "secret" },
            };
        }

        [Fact]
        public void InitializeIsRefusedByTheLicenceCheck()
        {
            var client = NewClient();
            client.Connect().Start();

            var reply = client.Send((int)RequestType.kInitializeRequest, InitializeBody(mVeins));

            Assert.Equal(false, reply["success"]);
            Assert.Equal(true, reply["fatal_error"]);
            Assert.StartsWith("エラーが発生しました(エラーコード: ", (string)reply["message"]);
            // A failed initialize can be retried, and the retry meets the same check.
            Assert.Equal(reply["message"], client.Send((int)RequestType.kInitializeRequest, InitializeBody(mVeins))["message"]);
        }

        [Fact]
        public void AnswersRequestsInARow()
        {
            var client = NewClient();
            client.Connect().Start();

            // Two requests on one connection show that the server keeps reading after its first
            // reply. Deinitialize without a successful Initialize is expected to fail.
            Assert.Equal(true, client.Send((int)RequestType.kInitializeRequest, InitializeBody(mVeins))["fatal_error"]);
            Assert.Equal(false, client.Send((int)RequestType.kDeinitializeRequest)["success"]);
        }

        [Fact]
        public void EnrollWaitsForAHandThenSavesItsTemplate()
        {
            var client = BehindLicenceCheck();

            var waiting = client.Poll((int)RequestType.kEnrollRequest, Staff(7), r => (string)r["message"] != "");
            Assert.Equal(0, Convert.ToInt32(waiting["enroll_status"]));
            Assert.Equal("手をかざしてください。", waiting["message"]);

            PresentHand("palm of 7");
            Assert.Equal(1, Convert.ToInt32(Enroll(client, 7)["enroll_status"]));
            // One .vei file per enrolled staff is expected; the file name itself is not checked.
            Assert.Single(Directory.GetFiles(mVeins, "*.vei"));
        }

        [Fact]
        public void IdentifyFindsTheStaffWhoseHandIsPresented()
        {
            var client = BehindLicenceCheck();
            // Identify with no enrolled template is expected to fail at once instead of starting a
            // capture.
            Assert.Equal(false, client.Send((int)RequestType.kIdentityRequest)["success"]);

            PresentHand("palm of 1");
            Enroll(client, 1);
            PresentHand("palm of 2");
            Enroll(client, 2);

            var found = Identify(client);
            Assert.Equal(true, found["success"]);
            Assert.Equal(1, Convert.ToInt32(found["identity_status"]));
            Assert.Equal(2, Convert.ToInt32(found["staff_id"]));

            PresentHand("palm of nobody");
            // A hand matching no template still succeeds, but with a null staff_id.
            var unknown = Identify(client);
            Assert.Equal(true, unknown["success"]);
            Assert.Null(unknown["staff_id"]);
        }

        [Fact]
        public void QueryStaffIdListReturnsTheEnrolledIds()
        {
            var client = BehindLicenceCheck();
            PresentHand("palm");
            // Both enrolls capture the same palm, and the server is expected to accept a second
            // staff with an identical template.
            Enroll(client, 3);
            Enroll(client, 5);

            Assert.Equal(new[] { 3, 5 }, StaffIdList(client));
        }

        [Fact]
        public void DeleteStaffRemovesTheIdAndItsFile()
        {
            var client = BehindLicenceCheck();
            PresentHand("palm");
            Enroll(client, 3);
            Enroll(client, 5);

            Assert.Equal(true, client.Send((int)RequestType.kDeleteStaffRequest, Staff(3))["success"]);

            Assert.Equal(new[] { 5 }, StaffIdList(client));
            Assert.Single(Directory.GetFiles(mVeins, "*.vei"));
        }

        [Fact]
        public void CancelEndsAWaitingEnroll()
        {
            var client = BehindLicenceCheck();
            // No hand is present, so this enroll stays waiting. Meanwhile a delete is expected to
            // be refused as a second job.
            Assert.Equal(0, Convert.ToInt32(client.Send((int)RequestType.kEnrollRequest, Staff(4))["enroll_status"]));
            Assert.Equal(false, client.Send((int)RequestType.kDeleteStaffRequest, Staff(4))["success"]);

            Assert.Equal(true, client.Send((int)RequestType.kCancelOperationRequest)["success"]);

            Assert.Equal(true, client.Send((int)RequestType.kDeleteStaffRequest, Staff(4))["success"]);
        }

        [Fact]
        public void TemplatesPersistUnderTheSameCompanyCodeAndKeyOnly()
        {
            var client = BehindLicenceCheck();
            PresentHand("palm");
            Enroll(client, 8);
            Enroll(client, 9);

            // Each new client reloads the folder from disk. Changing either the company code or
            // the key is expected to hide both templates.
            Assert.Equal(new[] { 8, 9 }, StaffIdList(BehindLicenceCheck()));
            Assert.Empty(StaffIdList(BehindLicenceCheck(companyCode: "C002")));
            Assert.Empty(StaffIdList(BehindLicenceCheck(key: "other")));

            client.Send((int)RequestType.kDeleteStaffRequest, Staff(9));
            var kept = Directory.GetFiles(mVeins, "*.vei").Single();
            // After staff 8's file is copied under another name, the list is still expected to
            // hold 8 only once.
            File.Copy(kept, Path.Combine(mVeins, Guid.NewGuid() + ".vei"));
            Assert.Equal(new[] { 8 }, StaffIdList(BehindLicenceCheck()));
        }

        [Fact]
        public void DeinitializeUnknownRequestsAndInternalErrorsFail()
        {
            var client = BehindLicenceCheck();
            Assert.Equal(false, client.Send((int)RequestType.kDeinitializeRequest)["success"]);
            Assert.Equal(false, client.Send(99)["success"]);

            PresentHand("palm");
            // Staff id 0 is expected to be rejected as a fatal error with the message invalid,
            // before any capture.
            var invalid = Enroll(client, 0);
            Assert.Equal(false, invalid["success"]);
            Assert.Equal(true, invalid["fatal_error"]);
            Assert.Equal("invalid", invalid["message"]);

            // Without the veins folder, the save fails: enroll status 3 with the save-failure
            // message.
            Directory.Delete(mVeins, true);
            var unsaved = Enroll(client, 1);
            Assert.Equal(3, Convert.ToInt32(unsaved["enroll_status"]));
            Assert.Equal("保存に失敗しました。", unsaved["message"]);
        }

        [Fact]
        public void RunServesUntilTheClientClosesItsEnds()
        {
            var client = NewClient();
            // Run joins the pipes from the two handle strings and is expected to return once the
            // client closes its ends; the 10 s wait fails the test otherwise.
            var run = Task.Run(() => PalmSecureServer.Run(client.Args));

            Assert.Equal(false, client.Send((int)RequestType.kDeinitializeRequest)["success"]);

            client.Dispose();
            Assert.True(run.Wait(10000));
        }

        [Fact]
        public void FormClosesWhenTheLoopEnds()
        {
            PalmSecureServer server = null;
            // The form runs its own message loop on this thread. Closing the pipes as soon as the
            // form is shown ends the server loop, which is expected to close the form so that
            // Application.Run returns.
            var ui = new Thread(() =>
            {
                var form = new Form();
                var client = NewClient();
                var started = client.ConnectBehindLicenceCheck(mVeins, "C001", "secret", form);
                form.Shown += (sender, e) => client.Dispose();
                Application.Run(form);
                // The server is assigned only after Application.Run returns, so it stays null if
                // the loop never ends.
                server = started;
            });
            ui.Start();

            // If the join times out, the form never closed and the test fails here.
            Assert.True(ui.Join(10000));
            server.Stop();
        }
    }
}
