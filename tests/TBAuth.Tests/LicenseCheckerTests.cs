/*
 * Exercises LicenseChecker in two groups: one reads and writes the HKEY_LOCAL_MACHINE keys the
 * library uses, and the other checks its string and character helpers. The registry group rebuilds
 * its three setup keys before each test and deletes them afterwards, so each test starts from
 * empty keys. Each registry test calls the library's write methods first, then its read, status or
 * counter methods, and sometimes reads raw values straight from the registry.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace TBAuth.Tests
{
    /// <summary>
    /// Every test that touches the registry stays in this class, so xunit runs them one at a time.
    /// Each test first does the part of the product's setup program: it creates the keys that
    /// the library opens. Run with MONO_REGISTRY_PATH set to a fresh folder.
    /// </summary>
    public class LicenseCheckerRegistryTests : IDisposable
    {
        private const string InstallKey = "Software\\SELREREX\\DourakuV\\ShiteiV";
        /// <summary>
        /// The subkey names come from the library itself, so these paths follow whatever keys it
        /// opens under Software.
        /// </summary>
        private static readonly string CertKey = "Software\\" + LicenseChecker.getCertKey();
        private static readonly string LicKey = "Software\\" + LicenseChecker.getLicKey();
        private static readonly string[] SetupKeys = { InstallKey, CertKey, LicKey };

        /// <summary>
        /// xunit builds a new instance for each test, so deleting before creating clears whatever
        /// an earlier aborted run left behind.
        /// </summary>
        public LicenseCheckerRegistryTests()
        {
            DeleteKeys();
            CreateKeys();
        }

        public void Dispose()
        {
            DeleteKeys();
        }

        private static void CreateKeys()
        {
            foreach (string key in SetupKeys)
            {
                // CreateSubKey returns an open key; only its existence matters here, so the handle
                // is closed at once.
                Registry.LocalMachine.CreateSubKey(key).Close();
            }
        }

        private static void DeleteKeys()
        {
            foreach (string key in SetupKeys)
            {
                // Passing false stops DeleteSubKeyTree from throwing when the key is absent, so
                // this runs safely on a clean registry or twice in a row.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        /// <summary>
        /// Callers pass only keys the constructor created; GetValue returns null for a value name
        /// that is missing, which the RegistryRemove test relies on.
        /// </summary>
        private static object ReadValue(string key, string name)
        {
            using (RegistryKey regk = Registry.LocalMachine.OpenSubKey(key))
            {
                return regk.GetValue(name);
            }
        }

        [Fact]
        public void GetLicenseStatus_ReportsNotActivatedInvalidAndRemoved()
        {
            DeleteKeys();
            // With none of the setup keys present, the status is 0.
            Assert.Equal(0, LicenseChecker.GetLicenseStatus());

            CreateKeys();
            Assert.True(LicenseChecker.WriteSerialNoAndProductID("1234567890123", "1234567890123"));
            Assert.True(LicenseChecker.WriteCertificationID("00000-00000", false));
            Assert.True(LicenseChecker.WriteLicenseKey("000000000000000", false));
            // These inputs are the same ones CheckCertificationID refuses, so the stored
            // combination does not validate and the status becomes 4.
            Assert.Equal(4, LicenseChecker.GetLicenseStatus());

            string cancelled = LicenseChecker.GetLicenseKey(true);
            // The encoded license key is recorded as cancelled before removal, because it must
            // still be readable once RegistryRemove has cleared the active keys.
            Assert.True(LicenseChecker.WriteCanceldLicenseKey(cancelled));
            Assert.True(LicenseChecker.RegistryRemove());
            Assert.Equal(2, LicenseChecker.GetLicenseStatus());
            // The cancelled key comes back exactly as it was written, and the status is now 2.
            Assert.Equal(cancelled, LicenseChecker.GetUndoLicenseKey());
        }

        [Fact]
        public void SerialAndProductID_AreWrittenAndRead()
        {
            Assert.True(LicenseChecker.WriteSerialNoAndProductID("SN1234567890", "4901234567890"));
            Assert.Equal("SN1234567890", LicenseChecker.GetSerial());
            Assert.Equal("4901234567890", LicenseChecker.GetProductID());
        }

        [Fact]
        public void GetSerial_FallsBackToSerialValue_AndWriteFailsWithoutInstallKey()
        {
            using (RegistryKey regk = Registry.LocalMachine.OpenSubKey(InstallKey, true))
            {
                // Writes SERIAL directly, as setup would, so GetSerial can only have found it
                // through its fallback.
                regk.SetValue("SERIAL", "SETUP0000001");
            }
            Assert.Equal("SETUP0000001", LicenseChecker.GetSerial());

            Registry.LocalMachine.DeleteSubKeyTree(InstallKey);
            // Without the install key the write reports false instead of throwing, and GetSerial
            // returns an empty string.
            Assert.False(LicenseChecker.WriteSerialNoAndProductID("SN1234567890", "4901234567890"));
            Assert.Equal("", LicenseChecker.GetSerial());
        }

        [Fact]
        public void WriteKeys_StoreAsGivenOrDecoded_AndGetReturnsEncodedForm()
        {
            Assert.True(LicenseChecker.WriteCertificationID("01234-56789", false));
            // With false the value is stored and returned as plain text; with true, Write decodes
            // its input and Get returns the encoded form.
            Assert.Equal("01234-56789", LicenseChecker.GetCertificationID(false));
            Assert.Equal(LicenseChecker.EncodeCertID("01234-56789", true), LicenseChecker.GetCertificationID(true));
            Assert.True(LicenseChecker.WriteCertificationID(LicenseChecker.EncodeCertID("13579-02468", true), true));
            // Worked case: the encoded form of 13579-02468, written with true, is stored decoded
            // and read back plain.
            Assert.Equal("13579-02468", LicenseChecker.GetCertificationID(false));

            Assert.True(LicenseChecker.WriteLicenseKey("012345678901234", false));
            Assert.Equal("012345678901234", LicenseChecker.GetLicenseKey(false));
            Assert.Equal(LicenseChecker.EncodeLicKey("012345678901234", true), LicenseChecker.GetLicenseKey(true));
            Assert.True(LicenseChecker.WriteLicenseKey(LicenseChecker.EncodeLicKey("987654321098765", true), true));
            Assert.Equal("987654321098765", LicenseChecker.GetLicenseKey(false));
        }

        [Fact]
        public void WriteKeys_ReturnFalseWhenKeyIsMissing()
        {
            DeleteKeys();
            // With the keys missing, each write returns false and each read returns an empty
            // string rather than throwing.
            Assert.False(LicenseChecker.WriteCertificationID("01234-56789", false));
            Assert.False(LicenseChecker.WriteLicenseKey("012345678901234", false));
            Assert.False(LicenseChecker.WriteCanceldLicenseKey("012345678901234"));
            Assert.Equal("", LicenseChecker.GetCertificationID(true));
            Assert.Equal("", LicenseChecker.GetLicenseKey(true));
        }

        [Fact]
        public void AddCount_RaisesTheThreeCountersByTheirOwnSteps()
        {
            Assert.True(LicenseChecker.AddCount());
            Assert.True(LicenseChecker.AddCount());
            // After two calls on fresh keys the counters read 2, 34 and 38; a boxed int matches
            // only if each is stored as a 32-bit integer.
            Assert.Equal(2, ReadValue(InstallKey, "CertAppCount"));
            Assert.Equal(34, ReadValue(CertKey, LicenseChecker.getCertNum()));
            Assert.Equal(38, ReadValue(LicKey, LicenseChecker.getLicNum()));
        }

        [Fact]
        public void RegistryRemove_DeletesStoredKeys_AndCanRunTwice()
        {
            LicenseChecker.WriteCertificationID("01234-56789", false);
            LicenseChecker.WriteLicenseKey("012345678901234", false);
            Assert.True(LicenseChecker.RegistryRemove());
            Assert.Equal("", LicenseChecker.GetCertificationID(false));
            Assert.Equal("", LicenseChecker.GetLicenseKey(false));
            // Beyond the stored IDs, RegistryRemove also deletes the values named by
            // getCertNextKey and getLicNextKey.
            Assert.Null(ReadValue(CertKey, LicenseChecker.getCertNextKey()));
            Assert.Null(ReadValue(LicKey, LicenseChecker.getLicNextKey()));
            // Removing again when nothing is left still returns true.
            Assert.True(LicenseChecker.RegistryRemove());
        }
    }

    /// <summary>
    /// These tests use only string and character helpers and need none of the setup keys.
    /// </summary>
    public class LicenseCheckerKeyTests
    {
        [Fact]
        public void CheckCertificationID_RefusesMismatchedAndShortInputs()
        {
            // The first call has correct lengths but inputs that do not match; each of the others
            // shortens one argument by a single character.
            Assert.False(LicenseChecker.CheckCertificationID("1234567890123", "1234567890123", "00000-00000", "000000000000000"));
            Assert.False(LicenseChecker.CheckCertificationID("1234567890123", "1234567890123", "00000-0000", "000000000000000"));
            Assert.False(LicenseChecker.CheckCertificationID("1234567890123", "1234567890123", "00000-00000", "00000000000000"));
            Assert.False(LicenseChecker.CheckCertificationID("123456789012", "1234567890123", "00000-00000", "000000000000000"));
            Assert.False(LicenseChecker.CheckCertificationID("1234567890123", "12345678901", "00000-00000", "000000000000000"));
        }

        [Fact]
        public void Ciphers_DecodeWhatTheyEncode_AndRefuseShortInput()
        {
            string cert = LicenseChecker.EncodeCertID("01234-56789", true);
            Assert.NotEqual("01234-56789", cert);
            Assert.Equal("01234-56789", LicenseChecker.EncodeCertID(cert, false));

            string cert2 = LicenseChecker.Encode2CertID("01234-56789", true);
            // Encode2CertID turns the 11-character ID into 16 characters, and decoding reads it
            // back to the original.
            Assert.Equal(16, cert2.Length);
            Assert.NotEqual("01234-56789", cert2.Substring(0, 11));
            Assert.Equal("01234-56789", LicenseChecker.Encode2CertID(cert2, false));

            string lic = LicenseChecker.EncodeLicKey("012345678901234", true);
            Assert.NotEqual("012345678901234", lic);
            Assert.Equal("012345678901234", LicenseChecker.EncodeLicKey(lic, false));

            // Inputs one character too short are refused with an empty string, not an exception.
            Assert.Equal("", LicenseChecker.EncodeCertID("0123-56789", true));
            Assert.Equal("", LicenseChecker.Encode2CertID("0123-56789", true));
            Assert.Equal("", LicenseChecker.EncodeLicKey("01234567890123", true));
        }

        [Fact]
        public void InputChecks_AcceptOnlyDigitsAndHalfWidth()
        {
            // The first argument must be exactly 13 digits and the second 12 characters; one short
            // string or one letter among the digits fails.
            Assert.True(LicenseChecker.Data_Check("4901234567890", "SN1234567890"));
            Assert.False(LicenseChecker.Data_Check("490123456789", "SN1234567890"));
            Assert.False(LicenseChecker.Data_Check("490123456789X", "SN1234567890"));
            Assert.False(LicenseChecker.Data_Check("4901234567890", "SN123456789"));

            Assert.True(LicenseChecker.numeric_check('9'));
            // Only ASCII digits pass; the full-width nine and the slash, the character just below
            // '0', are refused.
            Assert.False(LicenseChecker.numeric_check('９'));
            Assert.False(LicenseChecker.numeric_check('/'));

            // ASCII and half-width katakana pass, while full-width kanji fail.
            Assert.True(LicenseChecker.IsHankaku("ABC123ｱｲｳ"));
            Assert.False(LicenseChecker.IsHankaku("ABC全角"));
        }

        [Fact]
        public void KeySetNoVer_InsertsAndRemovesProductNumberAndVersion()
        {
            // Worked case: the last two characters of each number, 12 and 34, go in after the
            // second and seventh letters, giving 13 characters from 9.
            Assert.Equal("AB12CDEFG34HI", LicenseChecker.KeySetNoVer(true, "ABCDEFGHI", "0112", "0134"));
            Assert.Equal("ABCDEFGHI", LicenseChecker.KeySetNoVer(false, "AB12CDEFG34HI", "0112", "0134"));
            // Removal checks that the embedded digits match; a different number or version, input
            // too short, or an empty number gives an empty string.
            Assert.Equal("", LicenseChecker.KeySetNoVer(false, "AB12CDEFG34HI", "0199", "0134"));
            Assert.Equal("", LicenseChecker.KeySetNoVer(false, "AB12CDEFG34HI", "0112", "0199"));
            Assert.Equal("", LicenseChecker.KeySetNoVer(true, "ABCDEFGH", "0112", "0134"));
            Assert.Equal("", LicenseChecker.KeySetNoVer(true, "ABCDEFGHI", "", "0134"));
        }
    }
}
