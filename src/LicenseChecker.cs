/*
 * Keeps a product's activation state in HKEY_LOCAL_MACHINE and judges whether it is valid. One
 * fixed install subkey holds the serial number, the product ID, a usage counter and an undo key.
 * Two more subkeys hold the certification ID and the license key, each with a marker value and a
 * counter; their names are joined at run time from the four KeyPart classes. GetLicenseStatus
 * reads these values through the Get* readers and passes them to CheckCertificationID, which
 * derives the expected certification ID from the license key one digit at a time with GetNo. The
 * Write* methods, AddCount and RegistryRemove write or delete the same values, and in each Encode*
 * method the decode branch undoes the encode branch.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TBAuth
{
    /// <summary>
    /// 認証クラス  
    /// </summary>
    public class LicenseChecker
    {
        // シフトJIS変換用 
        private static System.Text.Encoding sjisEnc = System.Text.Encoding.GetEncoding("Shift_JIS");
        #region 暗号化用
        /// <summary>
        /// Each KeyPart class returns one fragment for every name. The getters below join the
        /// fragments of KeyPart1 to KeyPart4 in that order, so changing a fragment here changes the
        /// subkey or value name that every reader and writer of that entry uses.
        /// </summary>
        private class KeyPart1
        {
            internal static string getCertKey() { return "Wi"; }
            internal static string getCertVal() { return "Lo"; }
            internal static string getLicKey() { return "Odb"; }
            internal static string getLicVal() { return "Dl"; }
            internal static string getCertNum() { return "WinP"; }
            internal static string getLicNum() { return "Odb"; }
            internal static string getCertNextKey() { return "M"; }
            internal static string getCertNextVal() { return "C"; }
            internal static string getLicNextKey() { return "Us"; }
            internal static string getLicNextVal() { return "DER"; }
        }
        /// <summary>
        /// Second fragment of each name, joined after KeyPart1's.
        /// </summary>
        private class KeyPart2
        {
            internal static string getCertKey() { return "nPr"; }
            internal static string getCertVal() { return "w_D"; }
            internal static string getLicKey() { return "aQu"; }
            internal static string getLicVal() { return "lLo"; }
            internal static string getCertNum() { return "rop"; }
            internal static string getLicNum() { return "aClea"; }
            internal static string getCertNextKey() { return "yAP"; }
            internal static string getCertNextVal() { return "O-RE"; }
            internal static string getLicNextKey() { return "erS"; }
            internal static string getLicNextVal() { return "EC-D"; }
        }
        /// <summary>
        /// Third fragment of each name, joined after KeyPart2's.
        /// </summary>
        private class KeyPart3
        {
            internal static string getCertKey() { return "opT"; }
            internal static string getCertVal() { return "efi"; }
            internal static string getLicKey() { return "ryM"; }
            internal static string getLicVal() { return "adI"; }
            internal static string getCertNum() { return "Ty"; }
            internal static string getLicNum() { return "rTi"; }
            internal static string getCertNextKey() { return "PD"; }
            internal static string getCertNextVal() { return "CT-S"; }
            internal static string getLicNextKey() { return "i"; }
            internal static string getLicNextVal() { return "RET-AS"; }
        }
        /// <summary>
        /// Last fragment of each name, joined after KeyPart3's.
        /// </summary>
        private class KeyPart4
        {
            internal static string getCertKey() { return "ec"; }
            internal static string getCertVal() { return "ned"; }
            internal static string getLicKey() { return "C"; }
            internal static string getLicVal() { return "D"; }
            internal static string getCertNum() { return "peNum"; }
            internal static string getLicNum() { return "me"; }
            internal static string getCertNextKey() { return "ef"; }
            internal static string getCertNextVal() { return "IGN"; }
            internal static string getLicNextKey() { return "gn"; }
            internal static string getLicNextVal() { return "ER-KNBA"; }
        }
        /// <summary>
        /// Subkey under HKLM\Software shared by GetCertificationID, AddCount, WriteCertificationID
        /// and RegistryRemove. The four parts are joined with no separator.
        /// </summary>
        internal static string getCertKey() { return KeyPart1.getCertKey() + KeyPart2.getCertKey() + KeyPart3.getCertKey() + KeyPart4.getCertKey(); }
        /// <summary>
        /// Value name that holds the certification ID inside the subkey from getCertKey.
        /// </summary>
        internal static string getCertVal() { return KeyPart1.getCertVal() + KeyPart2.getCertVal() + KeyPart3.getCertVal() + KeyPart4.getCertVal(); }
        /// <summary>
        /// Subkey under HKLM\Software used for the license key by GetLicenseKey, AddCount,
        /// WriteLicenseKey and RegistryRemove.
        /// </summary>
        internal static string getLicKey() { return KeyPart1.getLicKey() + KeyPart2.getLicKey() + KeyPart3.getLicKey() + KeyPart4.getLicKey(); }
        internal static string getLicVal() { return KeyPart1.getLicVal() + KeyPart2.getLicVal() + KeyPart3.getLicVal() + KeyPart4.getLicVal(); }
        /// <summary>
        /// Counter value name in the certification subkey, which AddCount raises by 17 on each
        /// call.
        /// </summary>
        internal static string getCertNum() { return KeyPart1.getCertNum() + KeyPart2.getCertNum() + KeyPart3.getCertNum() + KeyPart4.getCertNum(); }
        /// <summary>
        /// Counter value name in the license subkey, which AddCount raises by 19 on each call.
        /// </summary>
        internal static string getLicNum() { return KeyPart1.getLicNum() + KeyPart2.getLicNum() + KeyPart3.getLicNum() + KeyPart4.getLicNum(); }
        /// <summary>
        /// Name and data of the marker value that WriteCertificationID writes next to the
        /// certification ID. RegistryRemove deletes it by this name.
        /// </summary>
        internal static string getCertNextKey() { return KeyPart1.getCertNextKey() + KeyPart2.getCertNextKey() + KeyPart3.getCertNextKey() + KeyPart4.getCertNextKey(); }
        internal static string getCertNextVal() { return KeyPart1.getCertNextVal() + KeyPart2.getCertNextVal() + KeyPart3.getCertNextVal() + KeyPart4.getCertNextVal(); }
        /// <summary>
        /// Name and data of the marker value that WriteLicenseKey writes next to the license key.
        /// RegistryRemove deletes it by this name.
        /// </summary>
        internal static string getLicNextKey() { return KeyPart1.getLicNextKey() + KeyPart2.getLicNextKey() + KeyPart3.getLicNextKey() + KeyPart4.getLicNextKey(); }
        internal static string getLicNextVal() { return KeyPart1.getLicNextVal() + KeyPart2.getLicNextVal() + KeyPart3.getLicNextVal() + KeyPart4.getLicNextVal(); }
        #endregion
        /// <summary> 製品ライセンス認証状態を返す </summary>
        /// <remarks>
        /// 現在インストールされている指定伝票の認証状態を返す。 
        /// 戻り値は以下の通り。
        /// <LIST>
        /// <ITEM>0 未認証（未インストールを含む）</ITEM>
        /// <ITEM>1 認証済み</ITEM>
        /// <ITEM>2 認証解除及び、再インストールを行っていない</ITEM>
        /// <ITEM>4 認証不正</ITEM>
        /// </LIST>
        /// 戻り値<b>2</b>の場合、認証解除処理をおこなっており
        /// 再インストールしなければ、認証することはできない。 
        /// </remarks>
        public static int GetLicenseStatus()
        {
            // Reads the stored license key with no transform. An empty result means the value or
            // its subkey is missing.
            string encode_license = GetLicenseKey(false);
            if (encode_license == "")
            {
                // With no license stored, the LicID value written by WriteCanceldLicenseKey
                // decides the result: 0 if it is empty, 2 if it has any content.
                encode_license = GetUndoLicenseKey();
                if (encode_license == "")
                {
                    return 0;
                }
                return 2;
            }
            else
            {
                // All four values are passed as they are stored, so the raw certification ID is
                // compared with one derived from the raw license key. Any value that is too short
                // or that does not match yields 4.
                string serial = GetSerial();
                string productid = GetProductID();
                string encode_certify = GetCertificationID(false);
                if (CheckCertificationID(serial, productid, encode_certify, encode_license))
                {
                    return 1;
                }
                return 4;
            }
        }
        /// <summary> インストールされているシリアルナンバーを返す </summary>
        /// <remarks>指定伝票CD1枚に含まれている<br/>商品IDの個数分の認証処理が可能だが<br/>
        /// シリアルナンバーはかぶらないようになっている </remarks>
        public static string GetSerial()
        {
            #region シリアル読み出し処理
            string serial = "";
            // HKEY_LOCAL_MACHINE\Software下の指定したサブキーを開く
            RegistryKey regk = Registry.LocalMachine;
            // Opened read-only. A missing subkey leaves serial empty, and the method returns ""
            // rather than throwing.
            regk = regk.OpenSubKey("Software\\SELREREX\\DourakuV\\ShiteiV", false);
            if (regk != null)
            {
                // 重複セットを避けるようセットアップEXE側が配慮しているので、
                // どちらに格納されているかを意識せず、ともかく読み出す。
                serial = (string)regk.GetValue("CertSerialNo", "");
                // CertSerialNo, written by WriteSerialNoAndProductID, takes priority. SERIAL is
                // read only when CertSerialNo is missing or empty.
                if (serial == "")
                {
                    serial = (string)regk.GetValue("SERIAL", "");
                }
                regk.Close();
            }
            #endregion

            return serial;
        }

        /// <summary> インストールされている商品IDを返す </summary>
        /// <remarks>商品IDはセットアップ処理でしかセットしないし
        /// セットアップ処理で、重複処理が起きないので、こちらはString変数で良い</remarks>
        public static string GetProductID()
        {
            #region 商品ID読み出し処理
            string productid = "";
            // HKEY_LOCAL_MACHINE\Software下の指定したサブキーを開く
            RegistryKey regk = Registry.LocalMachine;
            // Same install subkey as GetSerial. Returns "" when the subkey or CertProductID is
            // missing.
            regk = regk.OpenSubKey("Software\\SELREREX\\DourakuV\\ShiteiV", false);
            if (regk != null)
            {
                productid = (string)regk.GetValue("CertProductID", "");
                regk.Close();
            }
            #endregion

            return productid;
        }

        /// <summary> 認証キーを取得して返す </summary>
        /// <remarks>
        /// 必要な場合のみ暗号化して
        /// レジストリからデータを取得する
        /// </remarks>
        /// <param name="bEncode">暗号化あり</param>
        public static string GetCertificationID(bool bEncode)
        {
            string certify = "";
            // HKEY_LOCAL_MACHINE\Software下の指定したサブキーを開く
            RegistryKey regk = Registry.LocalMachine;
            // The path is built from the joined KeyPart fragments, so it finds only what
            // WriteCertificationID wrote using the same fragments.
            regk = regk.OpenSubKey("Software\\" + getCertKey(), false);
            if (regk != null)
            {
                certify = (string)regk.GetValue(getCertVal(), "");
                regk.Close();
            }

            if (certify != "")
            {
                if (bEncode)
                {
                    // EncodeCertID returns "" for a stored value shorter than 11 characters, so
                    // with bEncode such a value also comes back empty.
                    certify = EncodeCertID(certify, true);
                }
            }

            return certify;
        }

        /// <summary> ライセンスキーを取得して返す </summary>
        /// <param name="bEncode">暗号化あり</param>
        public static string GetLicenseKey(bool bEncode)
        {
            string license = "";
            #region レジストリよりキー取得処理
            // HKEY_LOCAL_MACHINE\Software下の指定したサブキーを開く
            RegistryKey regk = Registry.LocalMachine;
            regk = regk.OpenSubKey("Software\\" + getLicKey(), false);
            if (regk != null)
            {
                // Returns "" when the value is missing. The encode step is then skipped, and
                // EncodeLicKey itself returns "" for any input under 15 characters.
                license = (string)regk.GetValue(getLicVal(), "");
                regk.Close();
                if (license != "")
                {
                    if (bEncode)
                    {
                        license = EncodeLicKey(license, true);
                    }
                }
            }
            #endregion
            return license;
        }

        /// <summary> インストールされている認証不正発行キーを返す </summary>
        /// <remarks>
        /// 認証不正発行キーはライセンスキーを暗号化したデータ。
        /// </remarks>
        public static string GetUndoLicenseKey()
        {
            #region インストールされている認証不正発行キーを読み出し
            string undolic = ""; //認証不正発行用ライセンスキー
            // HKEY_LOCAL_MACHINE\Software下の指定したサブキーを開く
            RegistryKey regk = Registry.LocalMachine;
            regk = regk.OpenSubKey("Software\\SELREREX\\DourakuV\\ShiteiV", false);
            if (regk != null)
            {
                // LicID is written by WriteCanceldLicenseKey. GetLicenseStatus only tests whether
                // it is empty, so its content is never checked.
                undolic = (string)regk.GetValue("LicID", "");
                regk.Close();
            }
            #endregion

            return undolic;
        }

        /// <summary> 認証の使用数を加算する </summary>
        /// <remarks>
        /// 認証処理を行った時に呼び出す。<br/>
        /// 使用数はユーザーには見えないように隠しパラメータ<br/>
        /// として保存してある。<br/>
        /// </remarks>
        public static bool AddCount()
        {
            try
            {
                #region 使用数の加算処理
                // HKEY_LOCAL_MACHINE\Software下の指定したサブキーを開く
                RegistryKey regk = Registry.LocalMachine;
                // Opened with query and set rights because each counter is read, incremented and
                // written back.
                regk = regk.OpenSubKey("Software\\SELREREX\\DourakuV\\ShiteiV",
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue);
                int Count = 0;
                // A missing install subkey shows a warning and returns before any counter changes.
                if (regk == null)
                {
                    MessageBox.Show("指定伝票がインストールされていません\n" +
                    "インストールしてから認証してください",
                    "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                    return false;
                }
                // The (int) cast expects a DWORD value. A value of another type throws
                // InvalidCastException, which the last catch turns into false. On a first call the
                // value is missing, so 0 + 1 = 1 is stored.
                Count = (int)regk.GetValue("CertAppCount", 0);
                Count = Count + 1;
                regk.SetValue("CertAppCount", Count);
                regk.Close();

                regk = Registry.LocalMachine;
                // The three counters are updated one after another with no rollback. If this
                // subkey is missing, the CertAppCount increment above has already been saved.
                regk = regk.OpenSubKey("Software\\" + getCertKey(),
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue);
                Count = 100;
                if (regk == null)
                {
                    MessageBox.Show("指定伝票がインストールされていません\n" +
                    "インストールしてから認証してください",
                    "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                    return false;
                }
                // Raised by 17 per call: a missing value gives 0 + 17 = 17, and the next call
                // gives 34.
                Count = (int)regk.GetValue(getCertNum(), 0);
                Count = Count + 17;
                regk.SetValue(getCertNum(), Count);
                regk.Close();

                regk = Registry.LocalMachine;
                regk = regk.OpenSubKey("Software\\" + getLicKey(),
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues | System.Security.AccessControl.RegistryRights.SetValue);
                Count = 1000;
                if (regk == null)
                {
                    MessageBox.Show("指定伝票がインストールされていません\n" +
                    "インストールしてから認証してください",
                    "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                    return false;
                }
                // Raised by 19 per call: the stored value is 19 after one call and 38 after two.
                Count = (int)regk.GetValue(getLicNum(), 0);
                Count = Count + 19;
                regk.SetValue(getLicNum(), Count);
                regk.Close();
                #endregion

                return true;
            }
            catch (System.Security.SecurityException se)
            {
                // Every catch shows the exception message in the same warning box and returns
                // false. The specific catches behave exactly like the general one.
                MessageBox.Show(se.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            catch (System.ObjectDisposedException oe)
            {
                MessageBox.Show(oe.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            catch (System.IO.IOException ie)
            {
                MessageBox.Show(ie.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            catch (System.UnauthorizedAccessException ue)
            {
                MessageBox.Show(ue.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary> 認証キーを暗号化・復号化して返す </summary>
        /// <param name="bEncode">暗号化するか、復号化するか</param>
        public static string EncodeCertID(string p_CertificationID, bool bEncode)
        {
            #region 権利認証キーを暗号化する。
            // Only characters 0 to 10 are read. Position 5 is never read and is always written
            // back as '-'. The other ten positions are each read as c - '0'.
            if (p_CertificationID.Length < 11 || p_CertificationID == "")
            {
                return "";
            }
            if (bEncode)
            {
                // Each output digit is one input digit shifted and wrapped by GetNo. Output 0 is
                // input 7 minus 2, output 1 is input 4 plus 4, and so on. Example: "01234-56789"
                // encodes to "48852-51778".
                char[] cpar = new char[11];
                string certkey = p_CertificationID;
                cpar[0] = GetNo(Convert.ToInt16(certkey[7] - '0'), -2);
                cpar[1] = GetNo(Convert.ToInt16(certkey[4] - '0'), +4);
                cpar[2] = GetNo(Convert.ToInt16(certkey[10] - '0'), -1);
                cpar[3] = GetNo(Convert.ToInt16(certkey[2] - '0'), +3);
                cpar[4] = GetNo(Convert.ToInt16(certkey[8] - '0'), -5);
                cpar[5] = '-';
                cpar[6] = GetNo(Convert.ToInt16(certkey[9] - '0'), -3);
                cpar[7] = GetNo(Convert.ToInt16(certkey[0] - '0'), +1);
                cpar[8] = GetNo(Convert.ToInt16(certkey[6] - '0'), +2);
                cpar[9] = GetNo(Convert.ToInt16(certkey[1] - '0'), -4);
                cpar[10] = GetNo(Convert.ToInt16(certkey[3] - '0'), +5);
                string encodekey = new string(cpar);
                return encodekey;
            }
            else
            {
                // Exact inverse of the encode branch: output 0 is encoded 7 minus 1, which undoes
                // input 0 plus 1, and likewise for the rest. "48852-51778" decodes back to
                // "01234-56789". WriteCertificationID uses this branch when bDecode is true.
                char[] cpar = new char[11];
                string certkey = p_CertificationID;
                cpar[0] = GetNo(Convert.ToInt16(certkey[7] - '0'), -1);
                cpar[1] = GetNo(Convert.ToInt16(certkey[9] - '0'), +4);
                cpar[2] = GetNo(Convert.ToInt16(certkey[3] - '0'), -3);
                cpar[3] = GetNo(Convert.ToInt16(certkey[10] - '0'), -5);
                cpar[4] = GetNo(Convert.ToInt16(certkey[1] - '0'), -4);
                cpar[5] = '-';
                cpar[6] = GetNo(Convert.ToInt16(certkey[8] - '0'), -2);
                cpar[7] = GetNo(Convert.ToInt16(certkey[0] - '0'), +2);
                cpar[8] = GetNo(Convert.ToInt16(certkey[4] - '0'), +5);
                cpar[9] = GetNo(Convert.ToInt16(certkey[6] - '0'), +3);
                cpar[10] = GetNo(Convert.ToInt16(certkey[2] - '0'), +1);
                string decodekey = new string(cpar);
                return decodekey;
            }
            #endregion
        }

        /// <summary> 認証キーを暗号化して返す(2) </summary>
        /// <param name="bEncode">暗号化するか、復号化するか</param>
        public static string Encode2CertID(string p_CertificationID, bool bEncode)
        {
            #region 権利認証キーを暗号化する(2)
            // Same 11-character minimum as EncodeCertID, but with a different scatter table.
            if (p_CertificationID.Length < 11 || p_CertificationID == "")
            {
                return "";
            }
            if (bEncode)
            {
                // Example: "01234-56789" gives "11605-20802" from these eleven assignments, before
                // the random suffix is added.
                char[] cpar = new char[11];
                string certkey = p_CertificationID;
                cpar[0] = GetNo(Convert.ToInt16(certkey[8] - '0'), +4);
                cpar[1] = GetNo(Convert.ToInt16(certkey[4] - '0'), -3);
                cpar[2] = GetNo(Convert.ToInt16(certkey[6] - '0'), +1);
                cpar[3] = GetNo(Convert.ToInt16(certkey[2] - '0'), -2);
                cpar[4] = GetNo(Convert.ToInt16(certkey[0] - '0'), +5);
                cpar[5] = '-';
                cpar[6] = GetNo(Convert.ToInt16(certkey[10] - '0'), +3);
                cpar[7] = GetNo(Convert.ToInt16(certkey[9] - '0'), +2);
                cpar[8] = GetNo(Convert.ToInt16(certkey[3] - '0'), -5);
                cpar[9] = GetNo(Convert.ToInt16(certkey[1] - '0'), -1);
                cpar[10] = GetNo(Convert.ToInt16(certkey[7] - '0'), -4);
                // 暗号キー復号化時の毎回使用文字列を作成する。
                System.Random rand = new Random();
                // Next(99999) returns 0 to 99998, and "D5" pads it to five digits (42 becomes
                // "00042"). The encoded result is therefore always 16 characters long and can
                // differ between calls for the same input.
                string rpar = rand.Next(99999).ToString("D5");
                string encodekey = new string(cpar);
                encodekey = encodekey + rpar;
                return encodekey;
            }
            else
            {
                // Reads only positions 0 to 10, so the five random digits added by encode are
                // ignored. "11605-20802" followed by any five digits decodes to "01234-56789".
                char[] cpar = new char[11];
                string certkey = p_CertificationID;
                cpar[0] = GetNo(Convert.ToInt16(certkey[4] - '0'), -5);
                cpar[1] = GetNo(Convert.ToInt16(certkey[9] - '0'), +1);
                cpar[2] = GetNo(Convert.ToInt16(certkey[3] - '0'), +2);
                cpar[3] = GetNo(Convert.ToInt16(certkey[8] - '0'), +5);
                cpar[4] = GetNo(Convert.ToInt16(certkey[1] - '0'), +3);
                cpar[5] = '-';
                cpar[6] = GetNo(Convert.ToInt16(certkey[2] - '0'), -1);
                cpar[7] = GetNo(Convert.ToInt16(certkey[10] - '0'), +4);
                cpar[8] = GetNo(Convert.ToInt16(certkey[0] - '0'), -4);
                cpar[9] = GetNo(Convert.ToInt16(certkey[7] - '0'), -2);
                cpar[10] = GetNo(Convert.ToInt16(certkey[6] - '0'), -3);
                string decodekey = new string(cpar);
                return decodekey;
            }
            #endregion
        }

        /// <summary> ライセンスキーを暗号化・復号化して返す </summary>
        /// <param name="bEncode">暗号化するか、復号化するか</param>
        public static string EncodeLicKey(string p_LicenseKey, bool bEncode)
        {
            #region ライセンスキーを暗号化する ほとんど認証キー暗号と同じ
            // Needs at least 15 characters. Unlike the certification transforms, all 15 positions
            // are shifted and none is fixed to '-'.
            if (p_LicenseKey.Length < 15 || p_LicenseKey == "")
            {
                return "";
            }
            if (bEncode)
            {
                // Outputs 0–4 and 6–10 use the same table as EncodeCertID's encode branch. Outputs
                // 5 and 11–14 shift positions 12, 13, 11, 14 and 5 by ±3. Example:
                // "012345678901234" encodes to "589535618780418".
                char[] cpar = new char[15];
                string ch = p_LicenseKey;
                cpar[0] = GetNo(Convert.ToInt16(ch[7] - '0'), -2);
                cpar[1] = GetNo(Convert.ToInt16(ch[4] - '0'), +4);
                cpar[2] = GetNo(Convert.ToInt16(ch[10] - '0'), -1);
                cpar[3] = GetNo(Convert.ToInt16(ch[2] - '0'), +3);
                cpar[4] = GetNo(Convert.ToInt16(ch[8] - '0'), -5);
                cpar[5] = GetNo(Convert.ToInt16(ch[12] - '0'), +3);
                cpar[6] = GetNo(Convert.ToInt16(ch[9] - '0'), -3);
                cpar[7] = GetNo(Convert.ToInt16(ch[0] - '0'), +1);
                cpar[8] = GetNo(Convert.ToInt16(ch[6] - '0'), +2);
                cpar[9] = GetNo(Convert.ToInt16(ch[1] - '0'), -4);
                cpar[10] = GetNo(Convert.ToInt16(ch[3] - '0'), +5);
                cpar[11] = GetNo(Convert.ToInt16(ch[13] - '0'), -3);
                cpar[12] = GetNo(Convert.ToInt16(ch[11] - '0'), +3);
                cpar[13] = GetNo(Convert.ToInt16(ch[14] - '0'), -3);
                cpar[14] = GetNo(Convert.ToInt16(ch[5] - '0'), +3);
                string encodekey = new string(cpar);
                return encodekey;
            }
            else
            {
                // Inverse of the encode branch: "589535618780418" decodes to "012345678901234".
                // GetLicenseKey(true) applies the encode branch, and WriteLicenseKey with bDecode
                // applies this one.
                char[] cpar = new char[15];
                string ch = p_LicenseKey;
                cpar[0] = GetNo(Convert.ToInt16(ch[7] - '0'), -1);
                cpar[1] = GetNo(Convert.ToInt16(ch[9] - '0'), +4);
                cpar[2] = GetNo(Convert.ToInt16(ch[3] - '0'), -3);
                cpar[3] = GetNo(Convert.ToInt16(ch[10] - '0'), -5);
                cpar[4] = GetNo(Convert.ToInt16(ch[1] - '0'), -4);
                cpar[5] = GetNo(Convert.ToInt16(ch[14] - '0'), -3);
                cpar[6] = GetNo(Convert.ToInt16(ch[8] - '0'), -2);
                cpar[7] = GetNo(Convert.ToInt16(ch[0] - '0'), +2);
                cpar[8] = GetNo(Convert.ToInt16(ch[4] - '0'), +5);
                cpar[9] = GetNo(Convert.ToInt16(ch[6] - '0'), +3);
                cpar[10] = GetNo(Convert.ToInt16(ch[2] - '0'), +1);
                cpar[11] = GetNo(Convert.ToInt16(ch[12] - '0'), -3);
                cpar[12] = GetNo(Convert.ToInt16(ch[5] - '0'), -3);
                cpar[13] = GetNo(Convert.ToInt16(ch[11] - '0'), +3);
                cpar[14] = GetNo(Convert.ToInt16(ch[13] - '0'), +3);
                string decodekey = new string(cpar);
                return decodekey;
            }
            #endregion
        }

        /// <summary> シリアルナンバーと 商品IDを書き出す </summary>
        /// <param name="p_SerialNo">シリアルナンバー</param>
        /// <param name="p_ProductID">商品ID</param>
        public static bool WriteSerialNoAndProductID(string p_SerialNo, string p_ProductID)
        {
            #region シリアルナンバーと 商品IDの書き出し処理

            RegistryKey regk = Registry.LocalMachine;
            try
            {
                // Opens the existing install subkey for writing without creating it, so a missing
                // subkey makes the method return false.
                regk = regk.OpenSubKey("Software\\SELREREX\\DourakuV\\ShiteiV",
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    (System.Security.AccessControl.RegistryRights.QueryValues |
                    System.Security.AccessControl.RegistryRights.SetValue));
                if (regk != null)
                {
                    // CertSerialNo takes priority over SERIAL in GetSerial, and CertProductID is
                    // the only value GetProductID reads.
                    regk.SetValue("CertProductID", p_ProductID);
                    regk.SetValue("CertSerialNo", p_SerialNo);
                    regk.Close();
                    return true;
                }
            }
            catch (System.Security.SecurityException se)
            {
                // Only SecurityException is caught. Other exceptions from opening or writing, such
                // as UnauthorizedAccessException, pass to the caller.
                MessageBox.Show(se.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            return false;
            #endregion
        }

        /// <summary> 認証キーを書き換える </summary>
        /// <remarks>
        /// 認証解除の場合は暗号化キーを元に戻して書き換える
        /// 書き換えと同時に次の暗号化キーを書き込む
        /// </remarks>
        public static bool WriteCertificationID(string p_CertificationID, bool bDecode)
        {
            #region レジストリに認証キーを書く
            RegistryKey regk = Registry.LocalMachine;
            try
            {
                // Same subkey that GetCertificationID reads. It must already exist, because
                // OpenSubKey does not create it.
                regk = regk.OpenSubKey("Software\\" + getCertKey(),
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    (System.Security.AccessControl.RegistryRights.QueryValues |
                    System.Security.AccessControl.RegistryRights.SetValue));
                if (regk != null)
                {
                    // With bDecode the caller passes an encoded ID and the plain form is stored.
                    // An input under 11 characters would store "" through EncodeCertID.
                    if (bDecode)
                    {
                        // 認証キーを復号化して書く
                        regk.SetValue(getCertVal(), EncodeCertID(p_CertificationID, false));
                    }
                    else
                    {
                        regk.SetValue(getCertVal(), p_CertificationID);
                    }
                    // The marker value is written on both branches after the ID. RegistryRemove
                    // deletes it together with the ID.
                    regk.SetValue(getCertNextKey(), getCertNextVal());

                    regk.Close();
                    return true;
                }
            }
            catch (System.Security.SecurityException se)
            {
                // Only SecurityException is caught here. Other registry exceptions pass to the
                // caller.
                MessageBox.Show(se.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            return false;
            #endregion
        }

        /// <summary> ライセンスキーを書き換える </summary>
        /// <remarks>
        /// 認証解除の場合は、暗号化キーを元に戻して書き換える
        /// 書き換えと同時に次の暗号化キーを書き込む。
        /// </remarks>
        public static bool WriteLicenseKey(string p_LicenseKey, bool bDecode)
        {
            #region レジストリにライセンスキーをセット
            RegistryKey regk = Registry.LocalMachine;
            try
            {
                // Same subkey that GetLicenseKey reads. It must already exist.
                regk = regk.OpenSubKey("Software\\" + getLicKey(),
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues |
                    System.Security.AccessControl.RegistryRights.SetValue);
                if (regk != null)
                {
                    // With bDecode the encoded key is turned back to plain form by EncodeLicKey's
                    // decode branch. An input under 15 characters would store "".
                    if (bDecode)
                    {
                        // 復号化して保存する
                        regk.SetValue(getLicVal(), EncodeLicKey(p_LicenseKey, false));
                    }
                    else
                    {
                        regk.SetValue(getLicVal(), p_LicenseKey);
                    }
                    // The marker value is written on both branches after the key. RegistryRemove
                    // deletes it together with the key.
                    regk.SetValue(getLicNextKey(), getLicNextVal());
                    regk.Close();
                    return true;
                }
            }
            catch (System.Security.SecurityException se)
            {
                MessageBox.Show(se.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            return false;
            #endregion
        }

        /// <summary> 認証不正発行キーを書き換える </summary>
        /// <param name="Encoded_LicenseKey">暗号化済みのライセンスキー</param>
        public static bool WriteCanceldLicenseKey(string Encoded_LicenseKey)
        {
            #region 認証不正発行用キーを書く
            RegistryKey regk = Registry.LocalMachine;
            try
            {
                // Stores the given text as LicID with no transform. Once it is non-empty,
                // GetLicenseStatus returns 2 whenever the license value is missing.
                regk = regk.OpenSubKey("Software\\SELREREX\\DourakuV\\ShiteiV",
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues |
                    System.Security.AccessControl.RegistryRights.SetValue);
                if (regk != null)
                {
                    regk.SetValue("LicID", Encoded_LicenseKey);
                    regk.Close();
                    return true;
                }
            }
            catch (System.Security.SecurityException se)
            {
                MessageBox.Show(se.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            return false;
            #endregion
        }

        /// <summary> 認証キーを削除する </summary>
        public static bool RegistryRemove()
        {
            #region レジストリを削除
            RegistryKey regk = Registry.LocalMachine;
            RegistryKey regk2 = Registry.LocalMachine;
            try
            {
                // The certification subkey is opened with write rights. The false argument to
                // DeleteValue means a value that is already missing raises no error.
                regk = regk.OpenSubKey("Software\\" + getCertKey(),
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues |
                    System.Security.AccessControl.RegistryRights.SetValue);
                regk.DeleteValue(getCertVal(), false);
                regk.DeleteValue(getCertNextKey(), false);
                // The license values are deleted only after both certification values. A
                // SecurityException between the two steps leaves the license entries in place.
                regk2 = regk2.OpenSubKey("Software\\" + getLicKey(),
                    RegistryKeyPermissionCheck.ReadWriteSubTree,
                    System.Security.AccessControl.RegistryRights.QueryValues |
                    System.Security.AccessControl.RegistryRights.SetValue);
                regk2.DeleteValue(getLicVal(), false);
                regk2.DeleteValue(getLicNextKey(), false);

                return true;
            }
            catch (System.Security.SecurityException se)
            {
                MessageBox.Show(se.Message, "指定伝票　認証", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                // The finally block closes both keys whether the method returns true or the
                // SecurityException catch returns false.
                if (regk != null)
                {
                    regk.Close();
                }
                if (regk2 != null)
                {
                    regk2.Close();
                }
            }
            #endregion
        }

        /// <summary>
        /// 各アルゴリズムで使用する文字数文の
        /// 文字列以上を持っているか。
        /// </summary>
        /// <param name="p_ProductID">プロダクトID</param>
        /// <param name="p_SerialNo">シリアルナンバー</param>
        /// <returns>持っていればtrue</returns>
        public static bool Data_Check(string p_ProductID,
            string p_SerialNo)
        {
            // The product ID must be at least 13 characters, and its first 13 must all be ASCII
            // digits. The serial only needs 12 characters of any kind.
            if (p_ProductID.Length < 13)
            {
                return false;
            }

            // 最初の13文字目までを解析し、値が数値かどうかを判断する
            for (int ix = 0; ix <= 12; ix++)
            {
                // Characters after index 12 are not examined.
                if (numeric_check(p_ProductID[ix]) == false)
                {
                    return false;
                }
            }

            if (p_SerialNo.Length < 12)
            {
                return false;
            }
            return true;
        }

        /// <summary> 値が数値かどうかを判断する </summary>
        public static bool numeric_check(char n)
        {
            // Only ASCII '0' to '9' pass. Full-width digits and other Unicode digits return false.
            bool rv = true;
            if (n < '0' || n > '9')
            {
                rv = false;
            }
            return rv;
        }

        /// <summary> シリアルナンバー、プロダクトID、認証キー、ライセンスキー</summary>
        public static bool CheckCertificationID(string p_SerialNo, string p_ProductID,
            string p_CertificationID, string p_LicenseKey)
        {
            #region 各キーチェック
            // Each length check returns false rather than throwing. This also covers the fixed
            // indexes read below: license positions up to 14, and a serial index taken from one
            // license digit, which is 0 to 9 when that character is a digit.
            if (p_CertificationID.Length < 11)
            {
                return false;
            }
            if (p_LicenseKey.Length < 15)
            {
                return false;
            }
            if (p_SerialNo.Length < 13)
            {
                return false;
            }
            if (p_ProductID.Length < 12)
            {
                return false;
            }
            // The expected certification ID comes from the license key. License digits 10–14,
            // shifted by −1 to −5, give the first five characters, then '-', then digits 4–8
            // shifted by +5 to +1. Example: license "012345678901234" gives "99999-99999", because
            // each digit plus its shift wraps to 9.
            char[] cpar = new char[11];
            string keylic = p_LicenseKey;
            cpar[0] = GetNo(Convert.ToInt16(keylic[10] - '0'), -1);
            cpar[1] = GetNo(Convert.ToInt16(keylic[11] - '0'), -2);
            cpar[2] = GetNo(Convert.ToInt16(keylic[12] - '0'), -3);
            cpar[3] = GetNo(Convert.ToInt16(keylic[13] - '0'), -4);
            cpar[4] = GetNo(Convert.ToInt16(keylic[14] - '0'), -5);
            cpar[5] = '-';
            cpar[6] = GetNo(Convert.ToInt16(keylic[4] - '0'), +5);
            cpar[7] = GetNo(Convert.ToInt16(keylic[5] - '0'), +4);
            cpar[8] = GetNo(Convert.ToInt16(keylic[6] - '0'), +3);
            cpar[9] = GetNo(Convert.ToInt16(keylic[7] - '0'), +2);
            cpar[10] = GetNo(Convert.ToInt16(keylic[8] - '0'), +1);
            string calccert = new string(cpar);

            // The comparison is exact, so the stored ID must have '-' at position 5. Then license
            // digit 3 must equal the serial character at the index given by license digit 2, and
            // license digit 9 must equal the first digit in the product ID. For the example
            // license, serial[2] must be '3' and the product ID's first digit must be '9'.
            if (p_CertificationID == calccert)
            {
                // 追加チェック
                if (p_LicenseKey[3] ==
                    p_SerialNo[Convert.ToInt16(p_LicenseKey[2] - '0')] &&
                    p_LicenseKey[9] == GetFirstNumChar(p_ProductID))
                {
                    return true;
                }

                return false;
            }
            else
            {
                return false;
            }
            #endregion
        }

        /// <summary> 暗号化・復号化処理 </summary>
        private static char GetNo(int digit, int shift)
        {
            // Wraps digit + shift into 0–9 by adding or subtracting 10 once. That is enough while
            // the digit is 0–9 and the shift is within −5..+5, as it is at every call site.
            // Examples: 7 + 4 = 11 becomes '1', and 2 − 5 = −3 becomes '7'.
            int rv = digit + shift;
            if (rv >= 10)
            {
                rv = rv - 10;
            }
            if (rv < 0) { rv = rv + 10; }

            // For a wrapped value of 0 to 9, this is its single digit character.
            string rvs = rv.ToString();
            return (rvs[0]);
        }

        /// <summary> 指定文字列から一番最初に数値が現れる文字を取得 </summary>
        private static char GetFirstNumChar(string strData)
        {
            // Scans left to right for the first ASCII digit. If there is none it returns '0', so
            // CheckCertificationID then needs license digit 9 to be '0'.
            int strLen = strData.Length;
            for (int ix = 0; ix < strLen; ix++)
            {
                if (strData[ix] >= '0' && strData[ix] <= '9')
                {
                    return strData[ix];
                }
            }
            // 一つも数値でなかった
            return '0';
        }

        /// <summary>半角かどうか調べる</summary>
        public static bool IsHankaku(string strData)
        {
            // If every character encodes to exactly one Shift_JIS byte, the byte count equals the
            // character count. Any double-byte character makes the count larger, so the result is
            // false.
            int i = sjisEnc.GetByteCount(strData);
            return i == strData.Length;
        }
        /// <summary>
        /// Encode inserts productno minus its first two characters after keyval's first two
        /// characters, and productver minus its first two characters before keyval's last two.
        /// Decode checks these inserts and strips them. Example: keyval "ABCDEFGHI", productno
        /// "P012" and productver "V105" encode to "AB12CDEFG05HI", which decodes back to
        /// "ABCDEFGHI".
        /// </summary>
        public static string KeySetNoVer(bool bEncode, string keyval, string productno,
            string productver)
        {
            // An empty argument, or a keyval under 9 characters, returns "" on both branches.
            if (keyval == "" || productno == "" || productver == "")
            {
                return "";
            }

            if (keyval.Length < 9)
            {
                return "";
            }

            if (bEncode == true)
            {
                // 最初から二文字
                string first2 = keyval.Substring(0, 2);
                string decodestr = keyval.Substring(2);
                // 最後から2文字削除
                string decodestr2 = decodestr.Substring(0, decodestr.Length - 2);
                string lastword2 = decodestr.Substring(decodestr.Length - 2);
                string result = first2 + productno.Substring(2) + decodestr2
                    + productver.Substring(2) + lastword2;
                return result;
            }
            else
            {
                // 最初から二文字
                string first2 = keyval.Substring(0, 2);
                // Characters 2–3 are compared with productno minus its first two characters. This
                // can only match when productno is exactly four characters long, so any other
                // length returns "".
                string second2 = keyval.Substring(2, 2);
                if (second2 != productno.Substring(2))
                {
                    return "";
                }

                // The last four characters of the remainder are two version characters followed by
                // keyval's original last two. The version pair must equal productver minus its
                // first two characters, so productver must also be four characters long.
                string nextstr = keyval.Substring(4);
                string encodestr2 = nextstr.Substring(0, nextstr.Length - 4);
                string encode3 = nextstr.Substring(nextstr.Length - 4);
                if (productver.Substring(2) != encode3.Substring(0, 2))
                {
                    return "";
                }
                // Rebuilds the original key; in the example this is "AB" + "CDEFG" + "HI".
                string result = first2 + encodestr2 + encode3.Substring(2);
                return result;
            }
        }
    }
}
