using System.Resources;
using Microsoft.VisualBasic.Devices;

namespace DalbeTia.Licensing.My
{
    internal static class MyProject
    {
        internal static readonly Computer Computer = new Computer();
    }
}

namespace DalbeTia.Licensing.My.Resources
{
    // Reads My\Resources.restext. DefaultKey and DefaultFederalKey are the maker's built-in license keys,
    // which this project does not have: both are blank.
    internal static class Resources
    {
        private static readonly ResourceManager _resourceManager = new ResourceManager(typeof(Resources));

        internal static string FederalEdition
        {
            get { return _resourceManager.GetString("FederalEdition"); }
        }

        internal static string DefaultKey
        {
            get { return _resourceManager.GetString("DefaultKey"); }
        }

        internal static string DefaultFederalKey
        {
            get { return _resourceManager.GetString("DefaultFederalKey"); }
        }
    }
}
