// Does the host's part: regasm's (register, unregister) and the spreadsheet's (formulas over a sheet's cells).
// Usage: Example.exe register | unregister | SHEET.csv URI KEY FUNCTION...
using System;
using System.IO;
using System.Linq;
using AzureMLPrediction;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The key path is the class GUID, upper-cased and wrapped in braces, under CLSID in
            // HKEY_CLASSES_ROOT; both branches below use it to check what the hooks wrote.
            string clsid = @"CLSID\{" + typeof(AzureMLPredict).GUID.ToString().ToUpper() + @"}\";
            if (args[0] == "register")
            {
                // regasm creates InprocServer32 before it calls the register function
                Registry.ClassesRoot.CreateSubKey(clsid + "InprocServer32").Close();
                AzureMLPredict.RegisterFunction(typeof(AzureMLPredict));
                // Prints the full name of the Programmable key that RegisterFunction is expected
                // to create.
                Console.WriteLine(Registry.ClassesRoot.OpenSubKey(clsid + "Programmable").Name);
                // Prints InprocServer32's default value, which RegistrationTests expects to end in
                // mscoree.dll.
                Console.WriteLine("InprocServer32: " + Registry.ClassesRoot.OpenSubKey(clsid + "InprocServer32").GetValue(""));
                return;
            }
            if (args[0] == "unregister")
            {
                AzureMLPredict.UnregisterFunction(typeof(AzureMLPredict));
                // After unregistering, this should print False.
                Console.WriteLine("Programmable key still there: " + (Registry.ClassesRoot.OpenSubKey(clsid + "Programmable") != null));
                return;
            }
            // Splitting is on every comma, with no quoting, and each cell keeps its text; nothing
            // is parsed as a number.
            string[][] lines = File.ReadAllLines(args[0]).Select(l => l.Split(',')).ToArray();
            // The width comes from the first line, so every later line needs at least that many
            // fields.
            object[,] cells = new object[lines.Length, lines[0].Length];
            for (int r = 0; r < lines.Length; r++)
            {
                for (int c = 0; c < lines[0].Length; c++)
                {
                    cells[r, c] = lines[r][c];
                }
            }
            // The range covers the whole sheet, with the file's first line as row 1.
            Range range = new Range(cells);
            string uri = args[1];
            string key = args[2];
            // One predictor serves every function in order, so values stored by an earlier call,
            // such as getJson's schema, address and key, reach later ones: "getJson
            // azureFastPredict" works where "azureFastPredict" alone has nothing stored.
            AzureMLPredict predictor = new AzureMLPredict();
            foreach (string function in args.Skip(3))
            {
                string result = Evaluate(predictor, function, range, uri, key);
                // An unknown name prints the usage line and the loop goes on with the next name.
                Console.WriteLine(result == null ? "usage: Example.exe register | unregister | SHEET.csv URI KEY FUNCTION..." : function + ": " + result);
            }
        }

        // The formula's result, or null for a name that is no formula
        private static string Evaluate(AzureMLPredict predictor, string function, Range range, string uri, string key)
        {
            switch (function)
            {
                case "getJson": return predictor.getJson(uri, key);
                // The sheet's column count is passed as the fourth argument, as the tests pass 2
                // for a two-column sheet.
                case "azurePredict": return predictor.azurePredict(range, uri, key, range.Columns.Count);
                // An empty schema with -1 makes the fast functions rely on what an earlier getJson
                // stored.
                case "azureFastPredict": return predictor.azureFastPredict(range, -1, "", uri, key);
                case "vAzureFastPredict": return predictor.vAzureFastPredict(range, -1, "", uri, key);
                case "hAzureFastPredict": return predictor.hAzureFastPredict(range, -1, "", uri, key);
                // This call takes no address or key, so it runs only on values an earlier call
                // left behind.
                case "azureFastPredictMultiRow": return predictor.azureFastPredictMultiRow(range);
                default: return null;
            }
        }
    }
}
