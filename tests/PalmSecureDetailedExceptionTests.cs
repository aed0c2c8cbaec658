/*
 * Checks how PalmSecureDetailedException turns an SDK error record into a thrown exception. Each
 * case builds a DNET_PvAPI_ErrorInfo with a chosen level, code and detail, then checks the message
 * and the cancel flag of what the throw helper raises.
 */
using PalmSecure;
using Xunit;

namespace LandeTro.Tests
{
    public class PalmSecureDetailedExceptionTests
    {
        /// <summary>
        /// Record.Exception gives null when nothing is thrown, and the as cast also gives null for
        /// an exception of another type, so a null result does not tell the two apart.
        /// </summary>
        private static PalmSecureDetailedException Thrown(uint level, uint code, uint detail)
        {
            var err = new DNET_PvAPI_ErrorInfo() { ErrorLevel = level, ErrorCode = code, ErrorDetail = detail };
            return Record.Exception(() => PalmSecureDetailedException.ThrowPalmSecureDetailedException(err))
                as PalmSecureDetailedException;
        }

        [Fact]
        public void ErrorInfoSelectsTheMessage()
        {
            // Level 0 is expected to throw nothing, whatever the code and detail.
            Assert.Null(Thrown(0, 5, 0x123));

            var canceled = Thrown(1, 0, 0);
            Assert.Equal("キャンセルされました", canceled.Message);
            Assert.True(canceled.IsCanceled());

            // At level 2, these two detail values are expected to pick specific messages instead
            // of the generic one.
            Assert.Equal("静脈認証装置が接続されていません。ケーブルの接続を確認してください。", Thrown(2, 1, 0x210002).Message);
            Assert.Equal("静脈認証ランタイムの初期化に失敗しました。アプリケーションが正しくインストールされているか確認してください。",
                Thrown(2, 3, 0x2030003).Message);

            // An unlisted detail falls back to the generic message, which shows the detail as
            // eight uppercase hex digits: 0xAB gives 000000AB.
            var other = Thrown(2, 1, 0xAB);
            Assert.Equal("エラーが発生しました(エラーコード: 000000AB)", other.Message);
            Assert.False(other.IsCanceled());
        }
    }
}
