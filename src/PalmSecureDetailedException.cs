/*
 * Turns library error info into an exception carrying a Japanese user message, and keeps the info
 * so callers can tell a cancel (ErrorLevel 1) from other failures.
 */
using System;

namespace LandeTro
{
    class PalmSecureDetailedException : Exception
    {
        private global::PalmSecure.DNET_PvAPI_ErrorInfo mErrorInfo;
        /// <summary>
        /// ErrorLevel 0 returns without throwing. Otherwise, level 1 gives the cancel message, two
        /// specific code and detail pairs get dedicated messages, and anything else shows
        /// ErrorDetail as eight hex digits, for example 0x1A becomes 0000001A.
        /// </summary>
        public static void ThrowPalmSecureDetailedException(global::PalmSecure.DNET_PvAPI_ErrorInfo err)
        {
            var message = "";

            if (err.ErrorLevel == 0)
            {
                return;
            }
            else if (err.ErrorLevel == 1)
            {
                // Canceledのlevel。
                message = "キャンセルされました";
            }
            else if (err.ErrorCode == 1 && err.ErrorDetail == 0x210002)
            {
                message = "静脈認証装置が接続されていません。ケーブルの接続を確認してください。";
            }
            else if (err.ErrorCode == 3 && err.ErrorDetail == 0x2030003)
            {
                message = "静脈認証ランタイムの初期化に失敗しました。アプリケーションが正しくインストールされているか確認してください。";
            }
            else
            {
                message = string.Format("エラーが発生しました(エラーコード: {0,0:X8})", err.ErrorDetail);
            }

            var ex = new PalmSecureDetailedException(message, err);
            throw ex;
        }

        public PalmSecureDetailedException(string message, global::PalmSecure.DNET_PvAPI_ErrorInfo err) : base(message)
        {
            mErrorInfo = err;
        }

        public bool IsCanceled()
        {
            // 06-10「ErrorLevel」はキャンセルエラーが発生すると「0x00000001」が入る。
            return mErrorInfo.ErrorLevel == 1;      
        }
    }
}
