/*
 * Runs the COM registration hooks against the real HKEY_CLASSES_ROOT, at the key path that the
 * class GUID gives, and checks the keys they leave.
 */
using AzureMLPrediction;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class RegistrationTests
    {
        private readonly string clsid = @"CLSID\{" + typeof(AzureMLPredict).GUID.ToString().ToUpper() + @"}\";

        [Fact]
        public void RegisterFunctionMarksTheClassProgrammable()
        {
            // InprocServer32 is made first, as regasm does, and its default value must end in
            // mscoree.dll afterwards.
            Registry.ClassesRoot.CreateSubKey(clsid + "InprocServer32").Close();
            AzureMLPredict.RegisterFunction(typeof(AzureMLPredict));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(clsid + "Programmable"));
            Assert.EndsWith("mscoree.dll", (string)Registry.ClassesRoot.OpenSubKey(clsid + "InprocServer32").GetValue(""));
        }

        [Fact]
        public void UnregisterFunctionRemovesProgrammableOnce()
        {
            // The key is made here, so this test does not depend on the register test.
            Registry.ClassesRoot.CreateSubKey(clsid + "Programmable").Close();
            AzureMLPredict.UnregisterFunction(typeof(AzureMLPredict));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid + "Programmable"));
            // A second call, with the key already gone, must not throw.
            AzureMLPredict.UnregisterFunction(typeof(AzureMLPredict));
        }
    }
}
