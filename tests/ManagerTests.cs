/*
 * Drives VelocityLicenseManager against a SQL connection and the machine registry. Each test
 * starts from cleared tables and a removed registry key, seeds rows through Sql, then checks what
 * the manager reports or stores. Tests run one at a time because they all share one database and
 * one registry.
 */
using System;
using System.Data.SqlClient;
using DalbeTia.Encryption;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalbeTia.Licensing.Tests
{
    // Runs under stubs/sqlserver.sh: each test starts a VelocityLicenseManager against the SQL Server stand-in.
    public class ManagerTests
    {
        /// <summary>
        /// The tests use this RC4 key to encrypt the values they place in MiscProperties and to
        /// build a deactivated string for the manager to read back.
        /// </summary>
        private const string RegistryRc4Key = "<REGISTRY_RC4_KEY>";
        private const string HiddenKey = @"System\CurrentControlSet\Services\vlm";

        /// <summary>
        /// xUnit builds a new instance per test, so this cleanup runs before each test. ResourceID
        /// 3812 is kept because GrsPrefersValueToDefaultValue reads its text, and DeleteSubKeyTree
        /// with false does not throw when the key is absent.
        /// </summary>
        public ManagerTests()
        {
            Sql("DELETE FROM Licenses; DELETE FROM MiscProperties; DELETE FROM Servers; DELETE FROM Workstations; DELETE FROM ResourceStrings WHERE ResourceID <> 3812");
            Registry.LocalMachine.DeleteSubKeyTree(HiddenKey, false);
        }

        private static object Sql(string text, params object[] values)
        {
            // Pooling is off, so every call opens its own connection. Values bind as @p0, @p1… in
            // order, and ExecuteScalar gives the first column of the first row, or null when there
            // are no rows.
            string server = (string)Registry.LocalMachine.OpenSubKey(@"Software\Torvodor Electronics\Velocity\Client").GetValue("SQL Server");
            using (SqlConnection connection = new SqlConnection("Integrated Security=SSPI;Pooling=False;Server=" + server))
            {
                connection.Open();
                SqlCommand command = new SqlCommand(text, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void ServerIdIsTheFingerprintOnTheServerAndTheStoredIdOnAWorkstation()
        {
            // With this machine listed as both a workstation and the server, the manager is
            // expected to report the machine fingerprint.
            Sql("INSERT INTO Workstations (WorkstationName, SiteID) VALUES (@p0, 1)", Environment.MachineName);
            Sql("INSERT INTO Servers (Server_Name, Site_ID) VALUES (@p0, 1)", Environment.MachineName);
            using (VelocityLicenseManager manager = new VelocityLicenseManager())
            {
                Assert.Equal(FingerPrint.Value(), manager.GetUniqueServerId());
            }

            // Once the server is another machine, the test expects the ID stored RC4-encrypted
            // under ServerId, returned decrypted.
            Sql("UPDATE Servers SET Server_Name = 'ANOTHER-MACHINE'");
            Sql("INSERT INTO MiscProperties (Name, Value) VALUES ('ServerId', @p0)", RC4.Encrypt("8F77-C3DA-3F56-4306", RegistryRc4Key));
            using (VelocityLicenseManager manager = new VelocityLicenseManager())
            {
                Assert.Equal("8F77-C3DA-3F56-4306", manager.GetUniqueServerId());
            }
        }

        [Fact]
        public void GrsPrefersValueToDefaultValue()
        {
            Sql("INSERT INTO ResourceStrings (ResourceID, DefaultValue, Value) VALUES (9001, 'Doors', 'Portes'), (9002, 'Readers', NULL)");
            using (VelocityLicenseManager manager = new VelocityLicenseManager())
            {
                // Value wins when present, DefaultValue is used when Value is NULL, and an unknown
                // ID gives string.Empty.
                Assert.Equal("Portes", manager.GRS(9001));
                Assert.Equal("Readers", manager.GRS(9002));
                Assert.Equal(string.Empty, manager.GRS(9003));
                Assert.StartsWith("This system uses %x doors", manager.GRS(3812));
            }
        }

        [Fact]
        public void RegisterLicenseRefusesAKeyThatDoesNotOpen()
        {
            using (VelocityLicenseManager manager = new VelocityLicenseManager())
            {
                Assert.Equal(StatusCode.STATUS_BAD_DECRYPT, manager.RegisterLicense(EncryptionTests.UnopenedKey));
                // The key wrapped in start and end marker lines gets the same STATUS_BAD_DECRYPT
                // as the bare key.
                Assert.Equal(StatusCode.STATUS_BAD_DECRYPT, manager.RegisterLicense("-- License Key Start --\r\n" + EncryptionTests.UnopenedKey + "\r\n-- License Key End --"));
            }
            // Neither refused key may leave a Licenses row behind.
            Assert.Equal(0L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM Licenses")));
        }

        [Fact]
        public void StoredKeysThatDoNotOpenAreNoLicenses()
        {
            Sql("INSERT INTO Licenses (License) VALUES (@p0)", EncryptionTests.UnopenedKey);
            using (VelocityLicenseManager manager = new VelocityLicenseManager())
            {
                // A stored key that fails to decrypt yields no license and no details for its
                // component.
                Assert.Empty(manager.GetLicenses(true));
                Assert.Null(manager.GetLicenseDetails("Velocity"));
            }
        }

        [Fact]
        public void DeactivatingAComponentWithoutALicenseWritesNothing()
        {
            using (VelocityLicenseManager manager = new VelocityLicenseManager())
            {
                Assert.Equal(string.Empty, manager.DeactivateLicense("Velocity"));
            }
            // DeactivateLicense must write neither the Control property nor the Security registry
            // value. Because GetValue is called directly on the opened key, the test also needs
            // that key to exist after the manager has run.
            Assert.Null(Sql("SELECT Value FROM MiscProperties WHERE Name = 'Control'"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(HiddenKey).GetValue("Security"));
        }

        [Fact]
        public void DeactivationKeyAndDeactivatedString()
        {
            VelocityLicenseManager manager = new VelocityLicenseManager(true);
            // Input with surrounding spaces and a trailing line break must still yield this
            // grouped 16-digit key.
            Assert.Equal("8F77-C3DA-3F56-4306", manager.GetDeactivationKey(" abc\r\n"));
            // DecryptDeactivatedString must undo RC4.Encrypt done with RegistryRc4Key.
            Assert.Equal("DA:8F77-C3DA-3F56-4306", manager.DecryptDeactivatedString(RC4.Encrypt("DA:8F77-C3DA-3F56-4306", RegistryRc4Key)));
        }

        [Fact]
        public void OfflineManagerUsesTheFingerprintAndRefusesKeysThatDoNotOpen()
        {
            VelocityLicenseManager manager = new VelocityLicenseManager(true);
            // A manager built with true is expected to report the fingerprint from
            // GetUniqueServerIdExt and STATUS_BAD_DECRYPT for a key that does not open.
            Assert.Equal(FingerPrint.Value(), manager.GetUniqueServerIdExt());
            Assert.Equal(StatusCode.STATUS_BAD_DECRYPT, manager.GetLicense(EncryptionTests.UnopenedKey).StatusCode);
        }
    }
}
