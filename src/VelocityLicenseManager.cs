/*
 * Loads, validates, registers and deactivates encrypted license keys for one machine, keeping an
 * in-memory list of parsed licenses backed by a SQL Server Licenses table and a hidden registry
 * key under the services hive. The parameterless constructor reads connection details from the
 * registry, opens a non-pooled connection with an application role, decides whether this computer
 * is the server, derives the server ID, loads resource strings and the installation date, then
 * loads all licenses. That order matters because each step reads fields set by the earlier ones.
 * Every key is decrypted by RSANet.DecryptLicense, parsed as XML, and kept only when its server ID
 * matches this machine's or it is a demo license. Deactivation records a compressed SHA hash of
 * the key in an RC4-encrypted list stored both in the registry and in MiscProperties, and both
 * copies are checked when licenses are loaded or registered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

using DalbeTia.Encryption;

namespace DalbeTia.Licensing
{
    /// <summary>
    /// One instance owns its connection, license cache and identity fields; only the logger is
    /// static and shared across instances.
    /// </summary>
    public sealed class VelocityLicenseManager:IDisposable
    {
        /// <summary>
        /// Replaced by a new connection whenever OpenDatabaseConnection finds it not open; Dispose
        /// closes it.
        /// </summary>
        private SqlConnection _objConnection;
        /// <summary>
        /// Identity that licenses must carry to be accepted; set once in a constructor from
        /// GetUniqueServerId or GetUniqueServerIdExt.
        /// </summary>
        private String _uniqueServerId;
        private string _connectionString;
        /// <summary>
        /// Application-role password, read RC4-encrypted from the client registry key and decrypted
        /// in SetAppRole.
        /// </summary>
        private string _appRole;
        /// <summary>
        /// Cache behind GetUniqueServerId and GetUniqueServerIdExt; while it is empty, both methods
        /// recompute it on every call.
        /// </summary>
        private String _serverID;
        /// <summary>
        /// Parsed from the InstallationDateV35 row; stays at its default DateTime value when no row
        /// parses, and is compared with the registry demo date on the server machine.
        /// </summary>
        private DateTime _installationDate;
        private bool _psgLicense;
        /// <summary>
        /// Cache of accepted licenses; cleared and refilled by LoadAllLicenses and changed in place
        /// by RegisterLicense and DeactivateLicense.
        /// </summary>
        private List<License> _licenses;
        private RSANet _rsa;
        /// <summary>
        /// Set true only after the parameterless constructor has opened the connection; any
        /// exception during construction sets it false, and RegisterLicense then refuses keys with
        /// STATUS_DATABASE_ERROR.
        /// </summary>
        private bool _dbConnectionValid;
        /// <summary>
        /// Set once a load pass has read the table, so GetLicenses skips reloading unless asked to
        /// expire the cache.
        /// </summary>
        private bool _licensesLoaded;
        /// <summary>
        /// True when the Servers row for this workstation's site names this computer; selects
        /// fingerprint versus stored server ID and how demo dates are applied.
        /// </summary>
        private bool _isServerMachine;
        /// <summary>
        /// Resource ID to display text, filled by LoadResourceStrings and read through GRS.
        /// </summary>
        private Dictionary<int, string> _resourceStrings;
        /// <summary>
        /// Set by RegisterLicense when more doors are in use than licensed; RegisterLicense does
        /// not clear it on later successful calls.
        /// </summary>
        private String _warningMessage;

        public string WarningMessage
        {
            get { return _warningMessage; }
            set { _warningMessage = value; }
        }

        const string SubKey = @"Software\Torvodor Electronics\Velocity\Client";
        /// <summary>
        /// Parent of ServerRegistryKey; CreateHiddenRegistry opens it writable and creates the vlm
        /// child beneath it.
        /// </summary>
        const string ServerRegistryKeyLight = @"System\CurrentControlSet\Services";
        const string ServerRegistryKey = @"System\CurrentControlSet\Services\vlm";
        /// <summary>
        /// Shared RC4 key for every obscured value this class reads or writes in the registry and
        /// in MiscProperties; anything written with it must be read back with the same key.
        /// </summary>
        const string mKey = "<REGISTRY_RC4_KEY>";// Used for obscured keys in the registry
        internal const int MAX_DEMO_DAYS = 90;
        /// <summary>
        /// Registry value name that holds the demo data read by GetDemoStartDate; as a
        /// MiscProperties name it also holds the database copy of the deactivation list.
        /// </summary>
        const string DEMO_REGISTRY_KEY = "Control";
        /// <summary>
        /// Registry value name holding the RC4-encrypted list of deactivation keys.
        /// </summary>
        const string DEACTIVATED_LICENSE_REGISTRY_KEY = "Security";
        /// <summary>
        /// Registry value name holding the RC4-encrypted server ID that workstations read first.
        /// </summary>
        const string SERVER_ID_REGISTRY_KEY = "Application";
        const string DEACTIVATION_PREPEND_STRING = "DEACTIVATE:";
        /// <summary>
        /// While false, DeactivateLicense only records and flags a key and leaves its Licenses row
        /// in place.
        /// </summary>
        const bool DELETE_DEACTIVATED_LICENSES = false;
        /// <summary>
        /// Assigned by the parameterless constructor; every instance logs through whichever logger
        /// was assigned last.
        /// </summary>
        public static ILog logger;

        /// <summary>
        /// Lightweight setup with no database access: the server ID comes straight from the machine
        /// fingerprint, and the connection, resource strings and license list are not created.
        /// </summary>
        public VelocityLicenseManager(bool psg)
        {
            _rsa = new RSANet();
            _dbConnectionValid = false;
            _licensesLoaded = false;
            _psgLicense = psg;
            _uniqueServerId = GetUniqueServerIdExt();
            _isServerMachine = false;
        }

        public VelocityLicenseManager()
        {
            _rsa = new RSANet();
            _dbConnectionValid = false;
            _licensesLoaded = false;

            // Any failure in the sequence below is logged and sets _dbConnectionValid false; steps
            // after the failing one do not run.
            try
            {
                _serverID = string.Empty;
                string Database = ReadRegValue(SubKey, "Database");
                string SQLServer = ReadRegValue(SubKey, "SQL Server");
                logger = LogManager.GetLogger("VelocityLicenseManager");
                // Integrated Security connects with the process's Windows identity; the
                // application role is applied afterwards by SetAppRole. Example: SQL Server "HOST"
                // and Database "Main" give Server=HOST;Initial Catalog=Main.
                _connectionString = "Integrated Security=SSPI;Persist Security Info=False;Server=" + SQLServer + ";Initial Catalog=" + Database
                                    + ";Pooling=False;";//Do not enable connection pooling.  We need to make sure that licensing checks are immediate
                logger.Info("Connection string = " + _connectionString);
                // Blocks until the server accepts a connection, so construction can wait
                // indefinitely while the database is unreachable.
                RetryOpenDatabaseConnection();
                _dbConnectionValid = true;
                logger.Info("_dbConnectionValid = " + _dbConnectionValid);
                logger.Info("Checking install type");
                // Must precede GetUniqueServerId, which branches on _isServerMachine.
                CheckInstallType();
                _uniqueServerId = GetUniqueServerId();
                logger.Info("Loading resource strings");
                // Loaded before licenses so GRS has text when RegisterLicense builds its warning.
                LoadResourceStrings();
                logger.Info("Loading all licenses into memory");
                // Created here because LoadAllLicenses clears the list without checking for null.
                _licenses = new List<License>();
                // Must run before LoadAllLicenses, which compares demo start dates against
                // _installationDate.
                GetInstallationDate();
                LoadAllLicenses();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                _dbConnectionValid = false;
            }
        }

        /// <summary>
        /// Rebuilds _resourceStrings from the ResourceStrings table, preferring Value and falling
        /// back to DefaultValue when Value is empty. Rows where both are empty, or whose ID is not
        /// a positive integer, are skipped.
        /// </summary>
        private void LoadResourceStrings()
        {
            string strsql = string.Empty;

            if (_resourceStrings == null)
            {
                _resourceStrings = new Dictionary<int, string>();
            }
            else
            {
                _resourceStrings.Clear();
            }

            logger.Info("Loading Global Resource string");
            RetryOpenDatabaseConnection();
            // NOLOCK reads without taking shared locks, so rows from uncommitted transactions can
            // appear.
            strsql = "SELECT [ResourceID], [DefaultValue], [Value] FROM [ResourceStrings] (NOLOCK)";
            try
            {
                SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                objCmd.CommandType = CommandType.Text;
                objCmd.CommandText = strsql;
                SqlDataReader objReader = objCmd.ExecuteReader();
                if (objReader.HasRows)
                {
                    while (objReader.Read())
                    {
                        string value = objReader["Value"].ToString();
                        if (string.IsNullOrEmpty(value))
                        {
                            value = objReader["DefaultValue"].ToString();
                        }
                        if (!string.IsNullOrEmpty(value))
                        {
                            int resourceID = 0;
                            // TryParse leaves resourceID at 0 on failure, which the > 0 test below
                            // then drops.
                            int.TryParse(objReader["ResourceID"].ToString(), out resourceID);
                            if (resourceID > 0)
                            {
                                // Dictionary.Add throws on a duplicate ID; the catch then stops
                                // the load with only the rows read so far.
                                _resourceStrings.Add(resourceID, value);
                            }
                        }
                    }
                }

                objReader.Close();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the loaded text for id, or an empty string (with an info log) when the ID is
        /// absent; callers then run their replacements on the empty string.
        /// </summary>
        public string GRS(int id)
        {
            string retString = string.Empty;
            if (_resourceStrings.ContainsKey(id))
            {
                retString = _resourceStrings[id];
            }
            else
            {
                logger.Info("GRS Resource ID = " + id.ToString() + " does not exist");
            }

            return retString;
        }

        /// <summary>
        /// Decides whether this computer is the server by looking up the server name of the site
        /// its workstation row belongs to. No row, or any query error, leaves serverName empty, so
        /// the machine counts as a workstation. The match ignores case: server "host1" and computer
        /// "HOST1" count as the server.
        /// </summary>
        private void CheckInstallType()
        {
            string strsql = string.Empty;
            string serverName = string.Empty;
            strsql = "SELECT Server_Name FROM Servers (NOLOCK) WHERE Site_ID=(Select SiteID FROM Workstations WHERE WorkstationName=@WorkstationName)";
            RetryOpenDatabaseConnection();
            try
            {
                SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                objCmd.CommandType = CommandType.Text;
                objCmd.CommandText = strsql;
                // The local computer name is both the lookup key here and the value compared
                // against at the end.
                objCmd.Parameters.AddWithValue("@WorkstationName", My.MyProject.Computer.Name);
                SqlDataReader objReader = objCmd.ExecuteReader();
                if (objReader.HasRows && objReader.Read())
                {
                    serverName = objReader["Server_Name"].ToString();
                }

                objReader.Close();
            }
            catch (Exception ex)
            {
                serverName = string.Empty;
            }

            _isServerMachine = serverName.Equals(My.MyProject.Computer.Name, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Decrypts and parses one key without touching the database or the cache. StatusCode
        /// reports the first failing step (decrypt, parse, then server ID), and only a fully valid
        /// license gets the encrypted text attached to it.
        /// </summary>
        public License GetLicense(String encryptedLicense)
        {
            bool decryptSuccess = false;
            License retLicense = new License();
            retLicense.StatusCode = StatusCode.STATUS_NO_ERROR;
            try
            {
                string decryptedLicense = _rsa.DecryptLicense(encryptedLicense);
                if (!string.IsNullOrEmpty(decryptedLicense))
                {
                    decryptSuccess = retLicense.ParseLicenseXml(decryptedLicense);
                    if (!decryptSuccess)
                    {
                        retLicense.StatusCode = StatusCode.STATUS_BAD_PARSE;
                    }
                }
                else
                {
                    retLicense.StatusCode = StatusCode.STATUS_BAD_DECRYPT;
                }
                if (retLicense.StatusCode == StatusCode.STATUS_NO_ERROR)
                {
                    // Ordinal, case-sensitive comparison; demo licenses get no exception at this
                    // step.
                    if (retLicense.GetServerId() == _uniqueServerId)
                    {
                        retLicense.SetEncryptedLicense(encryptedLicense);
                    }
                    else
                    {
                        retLicense.StatusCode = StatusCode.STATUS_SERVERID_MISMATCH;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from decryption or parsing becomes STATUS_LICENSE_UNKNOWN_ERROR
                // instead of propagating to the caller.
                retLicense.StatusCode = StatusCode.STATUS_LICENSE_UNKNOWN_ERROR;
            }
            return retLicense;
        }

        /// <summary>
        /// Resolves and caches the identity that licenses must match. The server machine uses
        /// FingerPrint.Value(); a workstation reads the encrypted ID from the hidden registry,
        /// falls back to the ServerId row in MiscProperties that RegisterLicense writes, and
        /// RC4-decrypts whichever it found. An empty result is not cached, so the next call tries
        /// again. _isServerMachine must already be set.
        /// </summary>
        public string GetUniqueServerId()
        {
            if (string.IsNullOrEmpty(_serverID))
            {
                logger.Info("ServerMachine = " + _isServerMachine.ToString());
                if (_isServerMachine)
                {
                    _serverID = FingerPrint.Value();

                    if (logger.IsInfoEnabled)
                    {
                        // The raw fingerprint is computed and logged only when info logging is on.
                        logger.Info("Fingerprint = " + FingerPrint.RawValue());
                    }
                }
                else
                {
                    string tempServerId = GetHiddenRegistry(SERVER_ID_REGISTRY_KEY);
                    logger.Info("Server ID from Registry = " + tempServerId);
                    //If it was NOT in the registry find it in the DB
                    if (tempServerId == string.Empty)
                    {
                        // Uses _objConnection as it stands, relying on the connection opened
                        // earlier during construction.
                        SqlCommand objCommand = new SqlCommand(string.Empty, _objConnection);
                        objCommand.CommandType = CommandType.Text;
                        objCommand.CommandText = "SELECT [Value] FROM [MiscProperties] (NOLOCK) WHERE [Name]='ServerId'";
                        objCommand.Parameters.Clear();
                        SqlDataReader objReader = objCommand.ExecuteReader();
                        if (objReader.HasRows)
                        {
                            if (objReader.Read())
                            {
                                tempServerId = objReader["Value"].ToString();
                            }
                        }

                        objReader.Close();
                        logger.Info("Server ID from Database = " + tempServerId);
                    }

                    // Both sources hold RC4-encrypted text (RegisterLicense writes the database
                    // copy with mKey), so the value is decrypted whichever source supplied it.
                    if (tempServerId != string.Empty)
                    {
                        tempServerId = RC4.Decrypt(tempServerId, mKey);
                    }

                    _serverID = tempServerId;
                }

                logger.Info("Server ID = " + _serverID);
            }

            return _serverID;
        }

        /// <summary>
        /// Fingerprint-only variant used by the psg constructor; it never reads the registry or the
        /// database, and it shares the _serverID cache with GetUniqueServerId.
        /// </summary>
        public string GetUniqueServerIdExt()
        {
            if (string.IsNullOrEmpty(_serverID))
            {
                _serverID = FingerPrint.Value();
            }
            return _serverID;
        }

        /// <summary>
        /// Validates a pasted key and stores it. The first failing check sets the status, in this
        /// order: database, decrypt, parse, server ID, expiry, deactivation, then a reload of the
        /// cache. A valid key either replaces the cached license of the same component, keeping its
        /// LicenseId and returning STATUS_LICENSE_UPDATED, or is added as new with STATUS_NO_ERROR.
        /// The second block writes it through sp_InsertLicense, resets operator expiry warnings,
        /// compares door counts, and saves the server ID and demo date in MiscProperties.
        /// </summary>
        public StatusCode RegisterLicense(String encryptedLicense)
        {
            StatusCode retStatus = StatusCode.STATUS_NO_ERROR;
            bool parseValid = false;
            bool updateRegistry = false;
            License decryptedLicense = new License();
            int indexToRemove = 0;
            DateTime installationDate = DateTime.MinValue;

            // Strips the banner lines so a key pasted with its delimiters still decrypts; Trim
            // removes the remaining surrounding whitespace and line breaks before decryption only.
            encryptedLicense = encryptedLicense.Replace("-- License Key Start --","");
            encryptedLicense = encryptedLicense.Replace("-- License Key End --", "");

            string xmlLicense = _rsa.DecryptLicense(encryptedLicense.Trim());
            if (!string.IsNullOrEmpty(xmlLicense))
            {
                parseValid = decryptedLicense.ParseLicenseXml(xmlLicense);
            }

            RetryOpenDatabaseConnection();
            bool insertIntoRegistry = false;
            // For a demo key the expiry is set from the start date in the hidden registry; with no
            // recorded date the license keeps the expiry it was parsed with.
            if (Conversions.ToBoolean(decryptedLicense.IsDemoLicense()))
            {
                //Get installation date
                installationDate = GetDemoStartDate();
                if (DateTime.Compare(installationDate, DateTime.MinValue) != 0)
                {
                    decryptedLicense.SetDemoExpiration(installationDate);
                }
                else
                {
                    insertIntoRegistry = false;
                }
            }
            try
            {
                // Checks are ordered so that the cheapest and most basic failures are reported
                // before any database lookups.
                if (_dbConnectionValid.Equals(false))
                {
                    retStatus = StatusCode.STATUS_DATABASE_ERROR;
                }

                else if (string.IsNullOrEmpty(xmlLicense))
                {
                    retStatus = StatusCode.STATUS_BAD_DECRYPT;
                }

                else if (!parseValid)
                {
                    retStatus = StatusCode.STATUS_BAD_PARSE;
                }

                else if (_uniqueServerId.Equals(decryptedLicense.GetServerId(), StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    retStatus = StatusCode.STATUS_SERVERID_MISMATCH;
                }

                else if (DateTime.Compare(decryptedLicense.GetExpirationDate(), DateAndTime.Now.Date) <= 0)
                {
                    retStatus = StatusCode.STATUS_INVALID_EXPIRY;
                }

                else if (HasKeyBeenDeactivated(encryptedLicense))
                {
                    retStatus = StatusCode.STATUS_LICENSE_DEACTIVATED;
                }

                else if (LoadAllLicenses())
                {
                    bool matched = false;
                    int iterPos = 0;
                    foreach (License license in _licenses)
                    {
                        //Velocity can have multiple licenses but we should only allow ome version of eash component
                        if (license.GetComponent().Equals(decryptedLicense.GetComponent(), StringComparison.CurrentCultureIgnoreCase) & (license.GetServerId().Equals(decryptedLicense.GetServerId(), StringComparison.CurrentCultureIgnoreCase) | Conversions.ToBoolean(license.IsDemoLicense())))
                        {
                            matched = true;
                            decryptedLicense.SetEncryptedLicense(encryptedLicense);
                            updateRegistry = true;
                            insertIntoRegistry = true;
                            decryptedLicense.SetLicenseId(license.GetLicenseId());
                            retStatus = StatusCode.STATUS_LICENSE_UPDATED;
                            // The index is kept so the stale entry can be removed before the new
                            // license is appended in the write block.
                            indexToRemove = iterPos;
                            break;
                        }

                        iterPos += 1;
                    }

                    if (!matched)
                    {
                        insertIntoRegistry = true;
                    }
                }
                else
                {
                    retStatus = StatusCode.STATUS_DATABASE_ERROR;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by the checks becomes STATUS_INVALID_LICENSE.
                retStatus = StatusCode.STATUS_INVALID_LICENSE;
                logger.Error("Exception at VelocityLicenseManager.RegisterLicense [1]\r\n" + ex.ToString());
            }
            try
            {
                // Set only for a key that passed every check; the writes below go to the database
                // and the cache.
                if (insertIntoRegistry)
                {
                    SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                    objCmd.CommandType = CommandType.StoredProcedure;
                    objCmd.Parameters.AddWithValue("@License", encryptedLicense);
                    objCmd.CommandText = "sp_InsertLicense";
                    // Passing the matched row's LicenseId ties the insert to the existing license;
                    // the stale cached entry is dropped so the list keeps one license per
                    // component.
                    if (updateRegistry)
                    {
                        objCmd.Parameters.AddWithValue("@LicenseId", decryptedLicense.GetLicenseId());
                        _licenses.RemoveAt(indexToRemove);
                    }
                    objCmd.ExecuteNonQuery();
                    objCmd.Parameters.Clear();
                    objCmd.CommandType = CommandType.Text;
                    // Resets every operator's LastExpiryWarning to 0 once a key has been stored.
                    objCmd.CommandText = "UPDATE [Operators] SET [LastExpiryWarning]=0";
                    objCmd.ExecuteNonQuery();
                    objCmd.Parameters.Clear();
                    _licenses.Add(decryptedLicense);
                    int numDoorsLic = 0;
                    int numDoorsUsed = 0;
                    // The door check runs only when the key carries a NumDoors parameter; an
                    // unparsable value leaves numDoorsLic at 0.
                    LicenseParam lParam = decryptedLicense.GetLicenseParamByName("NumDoors");
                    if (lParam != null)
                    {
                        int.TryParse(lParam.GetValue(), out numDoorsLic);
                        objCmd.CommandType = CommandType.Text;
                        // Doors in use are the doors on installed modules plus the visible doors,
                        // summed in one scalar query.
                        objCmd.CommandText = "SELECT (SELECT Count(DoorId) FROM [DTII_Doors] D, [DTII_Modules] M WHERE D.[ModuleID] = M.[ID] AND M.[Installed]=1) + (SELECT Count(DoorId) FROM [Doors] WHERE [Visible]=1) As [NumDoors]";
                        objCmd.Parameters.Clear();
                        SqlDataReader objReader = objCmd.ExecuteReader();
                        if (objReader.HasRows && objReader.Read())
                        {
                            numDoorsUsed = Conversions.ToInteger(objReader["NumDoors"]);
                        }
                        objReader.Close();
                        // Over-use still stores the key but changes the status and fills
                        // WarningMessage from resource 3812, with %x replaced by doors used and %y
                        // by doors licensed. Example: 120 used and 100 licensed gives
                        // STATUS_LICENSE_UPDATED_WITH_WARNING.
                        if (numDoorsUsed > numDoorsLic)
                        {
                            retStatus = StatusCode.STATUS_LICENSE_UPDATED_WITH_WARNING;
                            _warningMessage = GRS(3812).Replace("%x", numDoorsUsed.ToString()).Replace("%y", numDoorsLic.ToString());
                        }
                    }

                    // Stores the key's server ID RC4-encrypted under ServerId, the row that
                    // GetUniqueServerId reads on workstations when the registry holds no ID.
                    if (!string.IsNullOrEmpty(decryptedLicense.GetServerId()))
                    {
                        objCmd.Parameters.Clear();
                        objCmd.CommandType = CommandType.StoredProcedure;
                        objCmd.Parameters.AddWithValue("@Name", "ServerId");
                        objCmd.Parameters.AddWithValue("@Value", DalbeTia.Encryption.RC4.Encrypt(decryptedLicense.GetServerId(), mKey));
                        objCmd.CommandText = "km_InsertMiscProperties";
                        objCmd.ExecuteNonQuery();
                    }

                    if (Conversions.ToBoolean(decryptedLicense.IsDemoLicense()))
                    {
                        //We know it is valid
                        string installationDateString = installationDate.ToString("MM/dd/yyyy");
                        objCmd.Parameters.Clear();
                        objCmd.CommandType = CommandType.StoredProcedure;
                        objCmd.Parameters.AddWithValue("@Name", "InstallationDateV35");
                        objCmd.Parameters.AddWithValue("@Value", installationDateString);
                        objCmd.CommandText = "km_InsertMiscProperties";
                        objCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the writes overrides the earlier status with
                // STATUS_DATABASE_ERROR.
                retStatus = StatusCode.STATUS_DATABASE_ERROR;
                logger.Error("Exception at VelocityLicenseManager.RegisterLicense [2]\r\n" + ex.ToString());
            }

            // The status is logged as its integer value.
            logger.Info("Register License returned status = " + ((int)retStatus).ToString());
            return retStatus;
        }

        /// <summary>
        /// Returns the cached list itself, not a copy, so callers see later changes made by this
        /// manager. It reloads only when nothing has been loaded yet or expireCache is true.
        /// </summary>
        public List<License> GetLicenses(bool expireCache = false)
        {
            logger.Info("Licenses already loaded into cache = " + _licensesLoaded + ", expireCache = " + expireCache);
            //Get the locally stored licenses store in the _licenses list unless it has not yet been loaded or we are force it to refresh
            if (!_licensesLoaded || expireCache)
            {
                LoadAllLicenses();
            }

            return _licenses;
        }

        /// <summary>
        /// Returns the last cached license whose component matches case-insensitively, because the
        /// loop does not break on a match; returns null when there is no match or loading throws.
        /// </summary>
        public License GetLicenseDetails(string componentName)
        {
            License retLicense = null;
            try
            {
                logger.Info("Getting details for component = " + componentName);
                var licenseList = GetLicenses(false);
                logger.Info("GetLicenses returned = " + licenseList.Count + " licenses");
                // Iterates _licenses, the same list that GetLicenses just returned.
                foreach (var license in _licenses)
                {
                    logger.Info("Comparing " + license.GetComponent() + " vs " + componentName);
                    if (license.GetComponent().Equals(componentName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        retLicense = license;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception at VelocityLicenseManager.SetAppRole\r\n" + ex.ToString());
            }
            return retLicense;
        }

        /// <summary>
        /// Deactivates the first cached license for the component and returns its deactivation key,
        /// a compressed SHA hash of the trimmed encrypted key; an empty return means no match or a
        /// failure. The key is appended to the RC4-encrypted list in the hidden registry, the same
        /// list is copied to MiscProperties, and the cached license is then flagged.
        /// </summary>
        public string DeactivateLicense(string componentName)
        {
            string deactivateKey = string.Empty;
            int deactivationLicenseId = 0;
            try
            {
                RetryOpenDatabaseConnection();
                // Loads the cache only if it is empty or not yet loaded; this does not force a
                // refresh.
                GetLicenses();//Make sure licenses are in the cache
                foreach (License license in _licenses)
                {
                    if (license.GetComponent().Equals(componentName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        string key = license.GetEncryptedLicense();
                        string hash = HashFunctions.GetShaHash(key.Trim());
                        deactivateKey = HashFunctions.CompressHash(hash);
                        deactivationLicenseId = license.GetLicenseId();
                        break;
                    }
                }
                if (deactivateKey != string.Empty)
                {
                    //Add the key that will be deactivated
                    string currentData = GetHiddenRegistry(DEACTIVATED_LICENSE_REGISTRY_KEY);
                    // The first entry starts the list with a "DA:" prefix; later entries are
                    // decrypted, appended with a comma and re-encrypted. Example: existing "DA:k1"
                    // plus k2 becomes "DA:k1,k2".
                    if (currentData == string.Empty)
                    {
                        currentData = RC4.Encrypt("DA:" + deactivateKey, mKey);
                    }
                    else
                    {
                        currentData = RC4.Decrypt(currentData, mKey);
                        currentData = RC4.Encrypt(currentData + "," + deactivateKey, mKey);
                    }
                    // The database copy is written next whatever this call returns, so either
                    // store alone can still mark the key.
                    WriteHiddenRegistry(DEACTIVATED_LICENSE_REGISTRY_KEY, currentData);

                    SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                    objCmd.CommandType = CommandType.StoredProcedure;
                    // The MiscProperties row named by DEMO_REGISTRY_KEY is the copy
                    // HasKeyBeenDeactivated checks first.
                    objCmd.Parameters.AddWithValue("@Name", DEMO_REGISTRY_KEY);
                    objCmd.Parameters.AddWithValue("@Value", currentData);
                    objCmd.CommandText = "km_InsertMiscProperties";
                    objCmd.ExecuteNonQuery();
                    objCmd.Parameters.Clear();
                    if (DELETE_DEACTIVATED_LICENSES & (deactivationLicenseId > 0))
                    {
                        objCmd.Parameters.AddWithValue("@LicenseId", deactivationLicenseId);
                        objCmd.CommandText = "sp_DeleteLicense";
                        objCmd.ExecuteNonQuery();
                    }

                    //set the license as deactivated
                    foreach (License license in _licenses)
                    {
                        // Flags the in-memory copy so callers see the change without a reload;
                        // LoadAllLicenses sets the same flag from the stored lists.
                        if (license.GetComponent().Equals(componentName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            license.SetDeactivated(true);
                            license.SetDeactivationKey(deactivateKey);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure returns an empty key, even when the registry or database write has
                // already happened.
                logger.Error("Exception at VelocityLicenseManager.DeactivateLicense\r\n" + ex.ToString());
                deactivateKey = string.Empty;
            }

            return deactivateKey;
        }

        /// <summary>
        /// Looks for the key's hash in the MiscProperties list first and then in the hidden
        /// registry list. An exception in either lookup counts as deactivated, so a key passes only
        /// when both lookups succeed and neither list contains it.
        /// </summary>
        private bool HasKeyBeenDeactivated(String encryptedLicense)
        {
            bool retVal = false;
            DataSet DATA = new DataSet();
            // Runs km_GetMiscPropertyValue as command text and reads its Value column; no row
            // leaves the string empty, which CheckDeactivationString treats as not deactivated.
            string strSQL = "EXEC km_GetMiscPropertyValue @Name='" + DEMO_REGISTRY_KEY + "'";
            RetryOpenDatabaseConnection();
            try
            {
                SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                objCmd.CommandType = CommandType.Text;
                objCmd.CommandText = strSQL;
                SqlDataReader objReader = objCmd.ExecuteReader();
                string registryString = string.Empty;

                if (objReader.HasRows && objReader.Read())
                {
                    registryString = objReader["Value"].ToString();
                }

                objReader.Close();
                retVal = CheckDeactivationString(registryString, encryptedLicense);
            }
            catch (Exception ex)
            {
                logger.Error("Exception at VelocityLicenseManager.HasKeyBeenDeactivated [1]\r\n" + ex.ToString());
                retVal = true;
            }

            if (!retVal)
            {
                try
                {
                    string deactivatedString = string.Empty;
                    deactivatedString = GetHiddenRegistry(DEACTIVATED_LICENSE_REGISTRY_KEY);
                    retVal = CheckDeactivationString(deactivatedString, encryptedLicense);
                }
                catch (Exception ex)
                {
                    logger.Error("Exception at VelocityLicenseManager.HasKeyBeenDeactivated [2]\r\n" + ex.ToString());
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Decrypts the stored list and tests whether the key's compressed hash appears anywhere in
        /// it as a substring; an empty list gives false and any exception gives true.
        /// </summary>
        private bool CheckDeactivationString(string encryptedDeactivationString,string encryptedLicense)
        {
            bool retVal = false;
            try
            {
                if (encryptedDeactivationString != string.Empty)
                {
                    string registryString = RC4.Decrypt(encryptedDeactivationString, mKey);
                    string deactivateKey = HashFunctions.GetShaHash(encryptedLicense.Trim());
                    deactivateKey = HashFunctions.CompressHash(deactivateKey);
                    //Check the deactivation string for the key.
                    retVal = registryString.Contains(deactivateKey);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception at VelocityLicenseManager.CheckDeactivationString\r\n" + ex.ToString());
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Ensures the vlm key exists and then reads the value; a missing key or value yields an
        /// empty string from ReadRegValue.
        /// </summary>
        private string GetHiddenRegistry(string Key)
        {

            //First make sure the key exists
            CreateHiddenRegistry();
            string ret = ReadRegValue(ServerRegistryKey, Key);
            string retString = ret;

            return retString;
        }

        /// <summary>
        /// Returns false, with a log entry, when the key cannot be opened for writing or the write
        /// fails; a null key from OpenSubKey makes SetValue throw, and the catch handles it.
        /// </summary>
        private bool WriteHiddenRegistry(string Key, string Value)
        {
            bool ret = true;
            try
            {
                CreateHiddenRegistry();
                RegistryKey key = Registry.LocalMachine.OpenSubKey(ServerRegistryKey, true);
                key.SetValue(Key, Value);
            }
            catch (Exception ex)
            {
                ret = false;
                logger.Error("Exception at VelocityLicenseManager.WriteHiddenRegistryKey\r\n" + ex.ToString());
            }

            return ret;
        }

        /// <summary>
        /// CreateSubKey opens vlm when it already exists, so repeated calls leave it unchanged; any
        /// failure, such as no write access to the parent, only returns false.
        /// </summary>
        private bool CreateHiddenRegistry()
        {
            bool ret = true;
            try
            {
                Registry.LocalMachine.OpenSubKey(ServerRegistryKeyLight, true).CreateSubKey("vlm");
            }
            catch (Exception ex)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Decrypts the demo value from the hidden registry, splits it into comma-separated
        /// key=value pairs and returns the first pair keyed "S" whose date, parsed as MM/dd/yyyy,
        /// is later than DateTime.MinValue. When the value is absent, or a pair fails to split or
        /// parse, the result is DateTime.MinValue, which callers test for.
        /// </summary>
        private DateTime GetDemoStartDate()
        {
            // new DateTime() equals DateTime.MinValue, the "no date" result that callers compare
            // against.
            DateTime retDate = new DateTime();
            try
            {
                string demoString = GetHiddenRegistry(DEMO_REGISTRY_KEY);
                if (demoString != string.Empty)
                {
                    demoString = RC4.Decrypt(demoString, mKey);
                    string[] stringList = demoString.Trim().Split(',');
                    foreach (string dataString in stringList)
                    {
                        string[] kvp = dataString.Split('=');
                        if (kvp[0].Equals("S",StringComparison.CurrentCultureIgnoreCase))
                        {
                            DateTime dateData = DateTime.ParseExact(kvp[1], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                            if (DateTime.Compare(dateData,retDate) > 0)
                            {
                                retDate = dateData;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception at VelocityLicenseManager.GetDemoStartDate" + "\r\n" + ex.ToString());
            }
            return retDate;
        }

        /// <summary>
        /// Activates the named application role through SQL Server's sp_setAppRole, using the
        /// password decrypted from the client registry key. Activation lasts for one connection, so
        /// OpenDatabaseConnection calls this after every new Open; a false return makes
        /// RetryOpenDatabaseConnection try again.
        /// </summary>
        private bool SetAppRole()
        {
            bool retVal = true;
            try
            {
                _appRole = ReadRegValue(SubKey, "ApplicationRole");
                _appRole = RC4.Decrypt(_appRole, mKey);
                if (_objConnection.State == ConnectionState.Open)
                {
                    SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                    objCmd.CommandType = CommandType.StoredProcedure;
                    objCmd.Parameters.AddWithValue("@RoleName", "Velocity Users");
                    objCmd.Parameters.AddWithValue("@Password", _appRole);
                    objCmd.CommandText = "sp_setAppRole";
                    objCmd.ExecuteNonQuery();
                    objCmd.Parameters.Clear();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception at VelocityLicenseManager.SetAppRole\r\n" + ex.ToString());
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Reads a string from HKEY_LOCAL_MACHINE without write access; a missing key or value
        /// gives an empty string, and errors are logged and also give an empty string. The SubKey
        /// parameter hides the class constant of the same name within this method.
        /// </summary>
        private string ReadRegValue(string SubKey, string KeyName)
        {
            string RetVal = string.Empty;

            try
            {

                RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(SubKey, false);
                if (softwareKey!=null)
                {
                    RetVal = Conversions.ToString(softwareKey.GetValue(KeyName,string.Empty));
                }
        }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            return RetVal;

        }

        /// <summary>
        /// Decrypts any text stored with the class's RC4 key, such as a deactivation list read from
        /// the registry or the database.
        /// </summary>
        public String DecryptDeactivatedString(string deactivatedString)
        {
            string retString = RC4.Decrypt(deactivatedString, mKey);
            return retString;
        }

        /// <summary>
        /// Computes the same compressed hash that DeactivateLicense records, so a caller can derive
        /// a key's deactivation code from its encrypted text alone.
        /// </summary>
        public string GetDeactivationKey(String encryptedKey)
        {
            String deactivateKey;
            string hash = DalbeTia.Encryption.HashFunctions.GetShaHash(encryptedKey.Trim());
            deactivateKey = HashFunctions.CompressHash(hash);

            return deactivateKey;
        }

        /// <summary>
        /// Reads InstallationDateV35 from MiscProperties into _installationDate, trying up to three
        /// times and stopping at the first success. A missing row leaves retVal false, so all three
        /// attempts run and _installationDate keeps its default value.
        /// </summary>
        private bool GetInstallationDate()
        {
            bool retVal;
            int Iter;
            String strSQL = "SELECT * FROM [MiscProperties] (NOLOCK) WHERE [Name] = 'InstallationDateV35'";
            retVal = false;
            Iter = 1;
            RetryOpenDatabaseConnection();
            // Attempts run with Iter at 1, 2 and 3; after the third failure Iter becomes 4 and the
            // loop ends.
            while (!(retVal | Iter > 3))
            {
                SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                objCmd.CommandType = CommandType.Text;
                objCmd.CommandText = strSQL;
                try
                {
                    SqlDataReader objReader = objCmd.ExecuteReader();
                    if (objReader != null & objReader.HasRows)
                    {
                        objReader.Read();
                        string datestring = Conversions.ToString(objReader["Value"]);

                        //Truncate the datetiem section. We do nto care about it as the install date is a date.
                        if (datestring.Length > 10)
                        {
                            // Keeps the first ten characters, exactly the length of an MM/dd/yyyy
                            // date, dropping any time part stored after it.
                            datestring = datestring.Substring(0, 10);
                        }

                        // ParseExact throws on any other layout, and the catch counts that as a
                        // failed attempt.
                        _installationDate = DateTime.ParseExact(datestring, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        retVal = true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.ToString());
                    retVal = false;
                }

                Iter += 1;
            }

            return retVal;
        }

        /// <summary>
        /// Turns one stored key into a License, or null when it does not decrypt or parse, belongs
        /// to another server, or is a demo whose date check fails. Demo keys are also accepted when
        /// their server ID is "N/A" or empty. On the server machine a demo keeps its registry start
        /// date only when that date equals _installationDate; on a workstation the database
        /// installation date is used; otherwise the demo is dropped.
        /// </summary>
        private License GetLicenseFromEncryted(ref String encryptedLicense, int licenseId)
        {
            License newLicense = null;
            try
            {
                newLicense = new License();
                string xmlLicense = _rsa.DecryptLicense(encryptedLicense);
                bool licParseValid = false;
                logger.Info("LoadAllLicenses - decryptedLicenseXml = " + xmlLicense);
                if (!string.IsNullOrEmpty(xmlLicense))
                {
                    licParseValid = newLicense.ParseLicenseXml(xmlLicense);
                }
                logger.Info("LoadAllLicenses - parseValid = " + licParseValid);
                if (licParseValid)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("LoadAllLicenses - GetServerId = " + newLicense.GetServerId());
                        logger.Info("LoadAllLicenses - NewServerId = " + _uniqueServerId);
                    }

                    var demoLicenseShouldBeLoaded = Conversions.ToBoolean(newLicense.IsDemoLicense()) && (newLicense.GetServerId().Equals("N/A", StringComparison.CurrentCultureIgnoreCase) || string.IsNullOrEmpty(newLicense.GetServerId()));
                    // Ordinal, case-sensitive server ID comparison.
                    if (demoLicenseShouldBeLoaded || newLicense.GetServerId() == _uniqueServerId)
                    {
                        newLicense.SetLicenseId(licenseId);
                        newLicense.SetEncryptedLicense(encryptedLicense);
                        bool shouldCache = true;
                        //Try and read the demo expiration date from the registry
                        if (Conversions.ToBoolean(newLicense.IsDemoLicense()))
                        {
                            DateTime registryDate = GetDemoStartDate();
                            // Example: on the server machine, a registry date whose day equals the
                            // installation day sets the expiry; a differing day drops the license.
                            if (DateTime.Compare(registryDate,DateTime.MinValue) != 0
                                && DateTime.Compare(registryDate.Date,_installationDate.Date) == 0
                                && _isServerMachine)//Only set it on the server machine!
                            {
                                newLicense.SetDemoExpiration(registryDate);
                            }
                            else if (!_isServerMachine) //This is a workstation so we read from the DB
                            {
                                newLicense.SetDemoExpiration(_installationDate);
                            }
                            else //The date not match so we should ignore this License
                            {
                                shouldCache = false;
                            }
                        }
                        if (!shouldCache)
                        {
                            newLicense = null;
                        }
                    }
                    else
                    {
                        newLicense = null;
                    }
                }
                else
                {
                    newLicense = null;
                }
            }
            catch (Exception ex)
            {
                newLicense = null;
            }

            return newLicense;
        }

        /// <summary>
        /// Rebuilds _licenses from the Licenses table, trying the query up to three times. Each row
        /// goes through GetLicenseFromEncryted; a license for the component compared by name below
        /// whose name lacks "Unlimited" is replaced by the built-in default key (federal or
        /// standard), keeping the stored LicenseId, SEN and purchase date. If no such license, or
        /// no license at all, remains, the default key is added with LicenseId 0. Finally every
        /// license is flagged by HasKeyBeenDeactivated. Returns false only when processing the rows
        /// throws.
        /// </summary>
        private bool LoadAllLicenses()
        {
            string strsql;
            int iter;
            bool retVal;
            DataSet DATA = new DataSet();
            bool loadSuccessful = true;
            int velocityLicenseCount = 0;
            strsql = "SELECT * FROM [Licenses] (NOLOCK)";
            retVal = false;
            iter = 1;
            RetryOpenDatabaseConnection();
            // Cleared before querying, so a failed load leaves the cache empty rather than holding
            // the previous set.
            _licenses.Clear();
            SqlDataReader objReader = null;
            // After three failed attempts objReader stays null; the HasRows access below then
            // throws, and the catch turns that into a false return.
            while (retVal == false & iter <= 3)
            {
                SqlCommand objCmd = new SqlCommand(string.Empty, _objConnection);
                objCmd.CommandType = CommandType.Text;
                objCmd.CommandText = strsql;

                try
                {
                    logger.Info("LoadAllLicenses - connection = " + _objConnection.ConnectionString);
                    objReader = objCmd.ExecuteReader();

                    if (objReader!=null)
                    {
                        logger.Info("LoadAllLicenses - reader executed succesfully.");
                        retVal = true;
                    }
                    else
                    {
                        logger.Info("LoadAllLicenses - reader is null.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.ToString());
                    retVal = false;
                }

                if (!retVal)
                {
                    logger.Info("LoadAllLicenses - Execute failed.  Attempting to re-establish connection.  Attempt: " + iter.ToString());
                    iter = iter + 1;
                    // Waits 100 ms, closes the connection and reopens it, blocking, before the
                    // next attempt.
                    System.Threading.Thread.Sleep(100);
                    _objConnection.Close();
                    RetryOpenDatabaseConnection();
                }
            }

            try
            {
                // Resource flag; the text "1" makes the federal default key the one used for
                // replacements and fallbacks.
                var defaultToFederal = My.Resources.Resources.FederalEdition.Equals("1");
                License newLicense = null;
                string encryptedLicense = null;
                logger.Info("LoadAllLicenses - Has rows = " + objReader.HasRows);
                if (objReader.HasRows)
                {
                    while (objReader.Read())
                    {
                        var licenseId = int.Parse(objReader["LicenseId"].ToString());
                        encryptedLicense = objReader["License"].ToString();
                        logger.Info("LoadAllLicenses - encryptedLicense = " + encryptedLicense);
                        newLicense = GetLicenseFromEncryted(ref encryptedLicense, licenseId);
                        // Null results are skipped, and the server-ID-or-demo rule is checked
                        // again, this time case-insensitively.
                        if (newLicense != null && (newLicense.GetServerId().Equals(_uniqueServerId, StringComparison.CurrentCultureIgnoreCase) | Conversions.ToBoolean(newLicense.IsDemoLicense())))
                        {
                            if (newLicense.GetComponent().Equals("Velocity", StringComparison.CurrentCultureIgnoreCase))
                            {
                                velocityLicenseCount += 1;
                                // Example: a stored license for this component whose name lacks
                                // "Unlimited" is replaced by the decrypted default key, so the
                                // cache holds the default's terms under the stored LicenseId, SEN
                                // and purchase date.
                                if (!newLicense.GetName().Contains("Unlimited"))
                                {
                                    var previousLicense = newLicense;

                                    if (defaultToFederal || newLicense.GetName().Contains("Federal"))
                                    {
                                        encryptedLicense = My.Resources.Resources.DefaultFederalKey;
                                        newLicense = GetLicenseFromEncryted(ref encryptedLicense, newLicense.GetLicenseId());
                                    }
                                    else
                                    {
                                        encryptedLicense = My.Resources.Resources.DefaultKey;
                                        newLicense = GetLicenseFromEncryted(ref encryptedLicense, newLicense.GetLicenseId());
                                    }

                                    newLicense.SetSEN(previousLicense.GetSEN());
                                    newLicense.SetPurchaseDate(previousLicense.GetPurchaseDate());
                                }
                            }
                            if (newLicense != null)
                            {
                                _licenses.Add(newLicense);
                            }
                        }
                    }
                }

                _licensesLoaded = true;
                objReader.Close();

                // Example: a table holding only other components' licenses leaves
                // velocityLicenseCount at 0, so the default key is added alongside them.
                if (velocityLicenseCount == 0 || _licenses.Count == 0)
                {
                    if (defaultToFederal)
                    {
                        encryptedLicense = My.Resources.Resources.DefaultFederalKey;
                        newLicense = GetLicenseFromEncryted(ref encryptedLicense, 0);
                    }
                    else
                    {
                        encryptedLicense = My.Resources.Resources.DefaultKey;
                        newLicense = GetLicenseFromEncryted(ref encryptedLicense, 0);
                    }
                    if (newLicense != null)
                    {
                        _licenses.Add(newLicense);
                    }
                }
                //Check each license to see if the deactivating key is in the registry
                foreach (License license in _licenses)
                {
                    // Each check queries the database and the registry again, so the cost grows
                    // with the number of licenses; the flag is also reset to false when the key is
                    // not found.
                    if (HasKeyBeenDeactivated(license.GetEncryptedLicense()))
                    {
                        license.SetDeactivated(true);
                        string hash = DalbeTia.Encryption.HashFunctions.GetShaHash(license.GetEncryptedLicense().Trim());
                        string deactivateKey = HashFunctions.CompressHash(hash);
                        license.SetDeactivationKey(deactivateKey);
                        logger.Info("LoadAllLicenses - Key Deactivated!");
                    }
                    else
                    {
                        license.SetDeactivated(false);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                loadSuccessful = false;
            }

            if (!loadSuccessful)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the connection string; an already open connection is kept, because
        /// OpenDatabaseConnection builds a new connection from the string only after the current
        /// one is no longer open.
        /// </summary>
        private void SetConnection(string connStg)
        {
            _connectionString = connStg;
            RetryOpenDatabaseConnection();
        }

        /// <summary>
        /// Closes the connection; a later database call would open a fresh one, since
        /// RetryOpenDatabaseConnection discards a closed connection.
        /// </summary>
        public void Dispose()
        {
            _objConnection.Close();
        }

        /// <summary>
        /// Retries every 2 seconds with no limit, so each caller blocks until the database is
        /// reachable and the application role is set.
        /// </summary>
        private void RetryOpenDatabaseConnection()
        {
            while (OpenDatabaseConnection() == false)
            {
                System.Threading.Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Reuses the connection while it is open; in any other state it discards the connection,
        /// opens a new one and activates the application role. Returns true for a connection that
        /// was already open, or for a new one whose role activation succeeded.
        /// </summary>
        private bool OpenDatabaseConnection()
        {
            bool retVal = false;

            try
            {
                // Example: after LoadAllLicenses closes the connection its State is Closed, so
                // this call builds a fresh connection.
                if (_objConnection != null && _objConnection.State != ConnectionState.Open)
                {
                    _objConnection = null;
                }
                if (_objConnection == null)
                {
                    logger.Info("Opening new database connection");
                    _objConnection = new SqlConnection(_connectionString);
                    _objConnection.Open();
                    if (_objConnection.State == ConnectionState.Open)
                    {
                        retVal = SetAppRole();
                    }
                    else
                    {
                        retVal = false;
                    }
                }
                else
                {
                    retVal = _objConnection.State == ConnectionState.Open;
                }
                logger.Info("OpenDatabaseConnection.State = " + _objConnection.State.ToString());
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                retVal = false;
            }

            return retVal;
        }
    }
}
