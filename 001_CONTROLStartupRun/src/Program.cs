/*
 * Registers an executable to start at Windows logon and then launches it, but only when the
 * process already runs with a fully elevated token. Main first asks GetTokenElevationType for the
 * token's elevation type and exits silently unless it is Full. It then checks that the target file
 * exists and writes a value under the machine-wide Run key. Only after that write succeeds does it
 * try to start the file. Each path after the elevation check ends with a message box, and every
 * path returns 0.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace CONTROL_StartupRun
{
    internal class Program
    {
        // TokenInformationClass列挙
        public enum TOKEN_INFORMATION_CLASS
        {
            /// <summary>
            /// Numbering starts at 1 so each member keeps its Win32 value, which makes
            /// TokenElevationType equal 18; inserting or reordering members would send the wrong
            /// class to GetTokenInformation.
            /// </summary>
            TokenUser = 1,  //ユーザー情報
            TokenGroups,  //グループ情報
            TokenPrivileges,  //特権情報
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin,
            TokenElevationType,  //UACの状態情報
            TokenLinkedToken,  //リンクトークン
            TokenElevation,  //昇格情報
            TokenHasRestrictions,  //UAC有効かどうか
            TokenAccessInformation,  //アクセス許可情報
            TokenVirtualizationAllowed,
            TokenVirtualizationEnabled,
            TokenIntegrityLevel,  //整合性レベル
            TokenUIAccess,
            TokenMandatoryPolicy,
            TokenLogonSid,
            MaxTokenInfoClass
        }

        /// <summary>
        /// Values 1 to 3 match the integer that GetTokenInformation writes for TokenElevationType,
        /// so the raw value read in GetTokenElevationType can be cast directly.
        /// </summary>
        public enum TOKEN_ELEVATION_TYPE
        {
            TokenElevationTypeDefault = 1,  //標準
            TokenElevationTypeFull,  //昇格済
            TokenElevationTypeLimited //制限付
        }

        // 管理者かどうか
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(
            IntPtr TokenHandle,
            TOKEN_INFORMATION_CLASS TokenInformationClass,
            IntPtr TokenInformation,
            uint TokenInformationLength,
            out uint ReturnLength
        );

        static int Main()
        {
            TOKEN_ELEVATION_TYPE type = GetTokenElevationType();
            bool ret;
            // Both Default and Limited lead to a silent exit, so a token that reports no split
            // elevation still stops here.
            if (type == TOKEN_ELEVATION_TYPE.TokenElevationTypeFull)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }

            if (!ret)
            {
                return 0;
            }

            //ファイルの存在チェック
            string filepath = @"C:\Program Files\NordeRex\CONTROL\CONTROLwatch\CONTROLwatch.exe";
            if (!File.Exists(filepath))
            {
                MessageBox.Show("スタートアップ用の実行ファイルがありません。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }

            //レジストリの編集
            try
            {
                string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                string name = "CONTROLwatch StartUp";
                // The key is opened writable under HKEY_LOCAL_MACHINE, which needs the elevated
                // token checked above; a null result means the key could not be opened.
                using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(subkey, true))
                {
                    if (rkey == null)
                    {
                        MessageBox.Show("設定に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return 0;
                    }
                    // SetValue replaces any existing value with this name, so running the program
                    // again overwrites the old entry instead of adding a duplicate.
                    rkey.SetValue(name, filepath);
                }
            }
            catch
            {
                MessageBox.Show("設定に失敗しました。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }

            //プロセスの実行
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = filepath,
                    Arguments = "",  //コマンドラインから渡したいのならここ
                    UseShellExecute = true,
                    CreateNoWindow = true  //ウィンドウ隠し
                };

                Process process = Process.Start(processStartInfo);
            }
            catch
            {
                // The registry entry has already been written at this point, so only the immediate
                // launch failed and the entry still takes effect at the next sign-in.
                MessageBox.Show("正常に設定されましたが、プロセスの実行には失敗しました。\r\n再起動するか一度、サインアウトしてください。", "成功", MessageBoxButtons.OK, MessageBoxIcon.None);
                return 0;
            }

            MessageBox.Show("正常に設定されました。", "成功", MessageBoxButtons.OK, MessageBoxIcon.None);
            return 0;
        }

        public static TOKEN_ELEVATION_TYPE GetTokenElevationType()
        {
            // Default is returned unchanged on systems older than major version 6, where the
            // elevation type cannot be queried.
            TOKEN_ELEVATION_TYPE rtn = TOKEN_ELEVATION_TYPE.TokenElevationTypeDefault;

            //OSがVista(6.0)より小さい時は取得不可
            if (Environment.OSVersion.Platform != PlatformID.Win32NT ||
                Environment.OSVersion.Version.Major < 6)
            {
                return rtn;
            }

            TOKEN_ELEVATION_TYPE Result = TOKEN_ELEVATION_TYPE.TokenElevationTypeDefault;
            uint TokenInfoLength = 0;
            // The buffer is sized to one int, 4 bytes, because the TokenElevationType query
            // returns a single 32-bit value.
            uint buf = (uint)Marshal.SizeOf((int)Result);
            IntPtr intPtr = Marshal.AllocHGlobal((int)buf);

            try
            {
                // If the call fails, Result keeps Default, so Main treats the process as not
                // elevated.
                if (GetTokenInformation(
                    WindowsIdentity.GetCurrent().Token,
                    TOKEN_INFORMATION_CLASS.TokenElevationType,
                    intPtr,
                    buf,
                    out TokenInfoLength))
                {
                    Result = (TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(intPtr);
                }
            }
            finally
            {
                // The finally block frees the unmanaged buffer even when the query or
                // WindowsIdentity.GetCurrent throws.
                Marshal.FreeHGlobal(intPtr);
            }
            return Result;
        }
    }
}
