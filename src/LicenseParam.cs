/*
 * Holds one name/value pair read from a license's Param element. Both values are fixed at
 * construction, and either is empty when its attribute was missing.
 */
namespace DalbeTia.Licensing
{
    // One <Param Name="…" Value="…"/> of a license.
    public class LicenseParam
    {
        private readonly string _name;
        private readonly string _value;

        public LicenseParam(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public string GetName()
        {
            return _name;
        }

        public string GetValue()
        {
            return _value;
        }
    }
}
