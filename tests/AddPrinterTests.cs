using System;
using System.IO;
using System.Runtime.Serialization;
using AddPrinter;
using Microsoft.Win32;
using Xunit;

namespace LantaNixInstaller.Tests
{
    /// <summary>
    /// Install and remove started from Main stop in PrinterGenerator's constructor under Mono (SetAcl
    /// needs Windows ACLs), so these tests run the rest of both jobs in this process, on a generator
    /// made without its constructor. Mono reads MONO_REGISTRY_PATH once, so they share one sandbox
    /// and each uses a product code of its own.
    /// </summary>
    public class AddPrinterTests
    {
        const string Exe = "AddPrinter.exe";
        const string Provider = "Northwind Imaging Group";
        const string PrintUI = "printui.dll,PrintUIEntry";

        static readonly Sandbox shared = new Sandbox();

        static AddPrinterTests()
        {
            foreach (var variable in shared.Environment)
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        }

        public AddPrinterTests()
        {
            File.Delete(shared.Environment["STUBS_LOG"]);
        }

        /// <summary>A generator set up as the constructor does, its INF file written in the install folder.</summary>
        static PrinterGenerator Generator(string productCode, string inf)
        {
            string installDir = Path.Combine(shared.Dir, productCode);
            Directory.CreateDirectory(installDir);
            File.WriteAllText(Path.Combine(installDir, "LantaNix.inf"), inf);

            PrinterGenerator generator = (PrinterGenerator)FormatterServices.GetUninitializedObject(typeof(PrinterGenerator));
            generator.PortPath = Path.Combine(shared.Dir, "NWI", "LantaNix", "LantaNixPort");
            generator.InstallDir = installDir;
            generator.InfPath = installDir + "\\LantaNix.inf";
            generator.Provider = Provider;
            generator.ProductCode = productCode;
            generator.Model = generator.extractModelFromINF();
            return generator;
        }

        static PrinterGenerator Generator()
        {
            return Generator(Guid.NewGuid().ToString("B").ToUpper(), "[Strings]\nPRINTDRIVERNAME=\"LantaNix Printer\"\n");
        }

        /// <summary>The installer's store of the product's printers, one value each.</summary>
        static RegistryKey Store(string productCode)
        {
            return Registry.LocalMachine.CreateSubKey(LantaNixInstallStore.DALDEVIK_HKEY_32 + "\\" + productCode);
        }

        static void SeedStore(string productCode, params string[] printers)
        {
            using (RegistryKey store = Store(productCode))
                foreach (string printer in printers)
                    store.SetValue(printer, printer);
        }

        [Fact]
        public void WrongArgumentCount_LogsUsage()
        {
            Sandbox sandbox = new Sandbox();

            sandbox.Run(Exe, "LantaNixPort", sandbox.Dir, "LantaNix.inf");

            string message = Assert.Single(sandbox.EventLogMessages());
            Assert.StartsWith("AddPrinter takes 4 parameters", message);
            Assert.EndsWith("Parameter Count: 3", message);
        }

        [Fact]
        public void Install_AddsPortDriverAndPrinter()
        {
            PrinterGenerator generator = Generator();
            File.Copy(Path.Combine(Sandbox.StubsDir, "winaddlocalport.exe"), Path.Combine(generator.InstallDir, "winaddlocalport.exe"));

            Assert.Equal("LantaNix Printer", generator.Model);
            Assert.True(generator.addPrinterPort());
            generator.installPrintDriver();
            generator.installPrinter();

            string model = generator.Model, inf = generator.InfPath, port = generator.PortPath;
            Assert.Equal(new[]
            {
                new[] { "winaddlocalport.exe", "-d", port },
                new[] { "winaddlocalport.exe", "-a", port },
                new[] { "rundll32.exe", PrintUI, "/ia", "/f", inf, "/m", model },
                new[] { "rundll32.exe", PrintUI, "/if", "/q", "/j", Provider, "/b", model, "/f", inf, "/r", port,
                        "/m", model, "/n", model },
            }, shared.StubCalls());
        }

        [Fact]
        public void Install_WithoutDriverNameOrPortTool_FindsNoModelAndAddsNoPort()
        {
            PrinterGenerator generator = Generator(Guid.NewGuid().ToString("B"), "[Strings]\nVENDOR=\"Northwind\"\n");

            Assert.Equal("", generator.Model);
            Assert.False(generator.addPrinterPort());
            Assert.Empty(shared.StubCalls());
            Assert.Contains(generator.InstallDir + "\\winaddlocalport.exe doesn't exist", shared.EventLogMessages());
        }

        [Fact]
        public void EarlierPrinters_AreFoundFromTheInstallLocationAndDeletedFromTheStore()
        {
            PrinterGenerator generator = Generator();
            using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + generator.ProductCode))
                uninstall.SetValue("InstallLocation", Path.Combine(shared.Dir, "LantaNix Printer") + "/");
            SeedStore(generator.ProductCode, "LantaNix Printer", "LantaNix Printer (Copy 1)");

            Assert.Equal("LantaNix Printer", generator.getPrinterNameFromInstallPath());
            Assert.Equal("", Generator().getPrinterNameFromInstallPath());
            generator.uninstallPrevious();

            Assert.Equal(new[]
            {
                new[] { "rundll32.exe", PrintUI, "/dl", "/q", "/n", "LantaNix Printer" },
                new[] { "rundll32.exe", PrintUI, "/dl", "/q", "/n", "LantaNix Printer (Copy 1)" },
            }, shared.StubCalls());
            using (RegistryKey store = Store(generator.ProductCode))
                Assert.Empty(store.GetValueNames());
        }

        [Fact]
        public void Remove_DeletesThePrinterAndItsStoreValue()
        {
            PrinterGenerator generator = Generator();
            SeedStore(generator.ProductCode, "LantaNix Printer", "Other Printer");

            Assert.True(generator.deletePrinter(generator.Model));
            Assert.False(generator.deletePrinter("Not Installed"));

            Assert.Equal(new[]
            {
                new[] { "rundll32.exe", PrintUI, "/dl", "/q", "/n", "LantaNix Printer" },
                new[] { "rundll32.exe", PrintUI, "/dl", "/q", "/n", "Not Installed" },
            }, shared.StubCalls());
            using (RegistryKey store = Store(generator.ProductCode))
                Assert.Equal(new[] { "Other Printer" }, store.GetValueNames());
        }
    }
}
