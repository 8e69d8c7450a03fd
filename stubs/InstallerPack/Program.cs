/*
 * Stand-in for the installer's packaging step (not part of the product): appends the installer
 * config to the setup exe (as makensis compiles the product data into a real setup) and writes both
 * LSEC-encrypted with the launcher's ConfigCrypto as installer_config.enc and setup.enc, which the
 * Bootstrapper build embeds.
 *   mono InstallerPack.exe <installer_config.json> <setup.exe> <out dir>
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PCLauncher.Services;

namespace InstallerPack
{
    public static class Program
    {
        // Must match NsisSetup's DataMarker.
        private const string DataMarker = "\n#NSIS-SETUP-DATA#\n";

        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: InstallerPack <installer_config.json> <setup.exe> <out dir>");
                return 1;
            }
            string json = File.ReadAllText(args[0]);
            byte[] setup = File.ReadAllBytes(args[1]).Concat(Encoding.UTF8.GetBytes(DataMarker + json)).ToArray();
            Directory.CreateDirectory(args[2]);
            File.WriteAllBytes(Path.Combine(args[2], "installer_config.enc"), ConfigCrypto.EncryptString(json));
            File.WriteAllBytes(Path.Combine(args[2], "setup.enc"), ConfigCrypto.Encrypt(setup));
            Console.WriteLine("packed " + args[1] + " into " + args[2]);
            return 0;
        }
    }
}
