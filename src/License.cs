/*
 * Holds what one license grants. ParseLicenseXml fills the fields from license XML, and the
 * setters let callers replace or add the id, encrypted key, SEN, purchase date, deactivation state
 * and demo expiry. A missing element leaves an empty string. A missing purchase date leaves
 * MinValue, and a missing expiration leaves MaxValue, the latest possible date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace DalbeTia.Licensing
{
    // The content of one license key:
    // <License><Component/><Name/><ServerId/><SEN/><PurchaseDate/><ExpirationDate/><Demo/><Param Name="" Value=""/>…</License>
    public class License
    {
        private string _component = string.Empty;
        private string _name = string.Empty;
        private string _serverId = string.Empty;
        private string _sen = string.Empty;
        private DateTime _purchaseDate = DateTime.MinValue;
        private DateTime _expirationDate = DateTime.MaxValue;
        private bool _demo;
        private int _licenseId;
        /// <summary>
        /// Unlike the other string fields, this one starts as null rather than empty until
        /// SetEncryptedLicense is called.
        /// </summary>
        private string _encryptedLicense;
        private bool _deactivated;
        private string _deactivationKey = string.Empty;
        private List<LicenseParam> _params = new List<LicenseParam>();

        public StatusCode StatusCode { get; set; }

        /// <summary>
        /// Fields are overwritten in order as they are read. A date that fails to parse therefore
        /// returns false with the earlier fields already replaced, and a false result from the
        /// final check also keeps everything that was read.
        /// </summary>
        public bool ParseLicenseXml(string xml)
        {
            bool retVal = false;
            try
            {
                XmlDocument document = new XmlDocument();
                // Text that is not well-formed XML throws here, and the method returns false.
                document.LoadXml(xml);
                XmlElement root = document.DocumentElement;
                _component = GetElementText(root, "Component");
                _name = GetElementText(root, "Name");
                _serverId = GetElementText(root, "ServerId");
                _sen = GetElementText(root, "SEN");
                _purchaseDate = GetElementDate(root, "PurchaseDate", DateTime.MinValue);
                _expirationDate = GetElementDate(root, "ExpirationDate", DateTime.MaxValue);
                // Only "true", in any letter case, marks a demo license; a missing or different
                // value gives false.
                _demo = GetElementText(root, "Demo").Equals("true", StringComparison.CurrentCultureIgnoreCase);
                _params.Clear();
                // GetElementsByTagName matches Param elements at any depth, not only direct
                // children. A missing Name or Value attribute reads as an empty string.
                foreach (XmlElement param in root.GetElementsByTagName("Param"))
                {
                    _params.Add(new LicenseParam(param.GetAttribute("Name"), param.GetAttribute("Value")));
                }

                // A document counts only when its root is License and Component is non-empty.
                retVal = root.Name == "License" && _component != string.Empty;
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        private static string GetElementText(XmlElement root, string name)
        {
            // The indexer gives the first direct child with that name, so nested elements and
            // repeats after the first are not read.
            XmlElement element = root[name];
            return element == null ? string.Empty : element.InnerText.Trim();
        }

        private static DateTime GetElementDate(XmlElement root, string name, DateTime missing)
        {
            string text = GetElementText(root, name);
            // The date must be month-first in exactly MM/dd/yyyy form, so "01/15/2026" parses. Any
            // other shape throws FormatException, which ParseLicenseXml catches.
            return text == string.Empty ? missing : DateTime.ParseExact(text, "MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        public string GetComponent()
        {
            return _component;
        }

        public string GetName()
        {
            return _name;
        }

        public string GetServerId()
        {
            return _serverId;
        }

        public string GetSEN()
        {
            return _sen;
        }

        public void SetSEN(string sen)
        {
            _sen = sen;
        }

        public DateTime GetPurchaseDate()
        {
            return _purchaseDate;
        }

        public void SetPurchaseDate(DateTime purchaseDate)
        {
            _purchaseDate = purchaseDate;
        }

        public DateTime GetExpirationDate()
        {
            return _expirationDate;
        }

        public bool IsDemoLicense()
        {
            return _demo;
        }

        public void SetDemoExpiration(DateTime start)
        {
            // Counts MAX_DEMO_DAYS from the given start and replaces any parsed expiration. The
            // test's start and expected end lie 90 days apart.
            _expirationDate = start.AddDays(VelocityLicenseManager.MAX_DEMO_DAYS);
        }

        public int GetLicenseId()
        {
            return _licenseId;
        }

        public void SetLicenseId(int licenseId)
        {
            _licenseId = licenseId;
        }

        public string GetEncryptedLicense()
        {
            return _encryptedLicense;
        }

        public void SetEncryptedLicense(string encryptedLicense)
        {
            _encryptedLicense = encryptedLicense;
        }

        public LicenseParam GetLicenseParamByName(string name)
        {
            // Uses an exact, case-sensitive name match. The first match wins, and null means no
            // Param has that name.
            return _params.Find(param => param.GetName() == name);
        }

        public bool IsDeactivated()
        {
            return _deactivated;
        }

        public void SetDeactivated(bool deactivated)
        {
            _deactivated = deactivated;
        }

        public string GetDeactivationKey()
        {
            return _deactivationKey;
        }

        public void SetDeactivationKey(string deactivationKey)
        {
            _deactivationKey = deactivationKey;
        }
    }
}
