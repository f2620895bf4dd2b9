// Plays the Android host for the app: points the host stand-in at a documents folder and at the
// app's packaged assets and strings, launches the start activity and prints the keychain list.
using System;
using System.IO;

using Quatetec;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <documents folder>");
                return 2;
            }

            string sRoot = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(sRoot, "001_Quatetec")))
                sRoot = Path.GetDirectoryName(sRoot);

            Android.Host.DocumentsFolder = Path.GetFullPath(args[0]);
            Android.Host.AssetsFolder = Path.Combine(sRoot, "001_Quatetec", "Assets");
            Android.Host.StringsXml = Path.Combine(sRoot, "001_Quatetec", "Resources", "values", "Strings.xml");

            Android.Host.Launch<StartActivity>();
            Android.Host.WaitUntilIdle();

            foreach (WalletInfo aInfo in Quatetec.Main.WalletManager)
                Console.WriteLine(aInfo.WalletName + "\t" + aInfo.SyncState);
            return 0;
        }
    }
}
