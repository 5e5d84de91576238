using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Xmltv;

// the grabber keeps its run in static fields (Grabber.Config, configFolder, Totals ...): one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LorveTro.Tests
{
    /// <summary>
    /// The licensed state the tests begin behind, in this test process only: LicenseManager's constructor is replaced by one
    /// that sets the program's own "classic" benefit set. No file, setting or key; the product's check stays whole.
    /// </summary>
    internal static class Licensed
    {
        [ModuleInitializer]
        internal static void BeginBehindTheLicence() =>
            new Harmony("LorveTro.Tests").Patch(typeof(LicenseManager).GetConstructors()[0], prefix: new HarmonyMethod(typeof(Licensed), nameof(Classic)));

        static bool Classic(LicenseManager __instance)
        {
            typeof(LicenseManager).GetField("benefits", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(__instance, new LicenseManager.BenefitSet("classic"));
            return false;
        }
    }
}
