using System.Runtime.CompilerServices;
using Xmltv;

// the grabber keeps its run in static fields (Grabber.Config, configFolder, Totals ...): one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LorveTro.Tests
{
    /// <summary>
    /// The licensed state the tests begin behind: built in the test's own code, never through a file, setting or key.
    /// </summary>
    internal static class Licensed
    {
        internal static LicenseManager Manager()
        {
            var license = (LicenseManager)RuntimeHelpers.GetUninitializedObject(typeof(LicenseManager));
            typeof(LicenseManager).GetField("benefits", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(license, new LicenseManager.BenefitSet("classic"));
            return license;
        }
    }
}
