// Plays the Android host for the app: points the host stand-in at a documents folder and at the
// app's packaged assets and strings, launches the start activity and prints the keychain list.
// With a service name it first does the host's part of a cloud sign-in (the device's browser).
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

using Quatetec;
using Quatetec.Helper;
using Quatetec.Util;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <documents folder> [Dropbox2|Google|Microsoft|Magenta]");
                return 2;
            }

            string sRoot = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(sRoot, "Security.csproj")))
                sRoot = Path.GetDirectoryName(sRoot);

            Android.Host.DocumentsFolder = Path.GetFullPath(args[0]);
            Android.Host.AssetsFolder = Path.Combine(sRoot, "Assets");
            Android.Host.StringsXml = Path.Combine(sRoot, "Resources", "values", "Strings.xml");

            Android.Host.Launch<StartActivity>();
            Android.Host.WaitUntilIdle();
            WalletManager aManager = Quatetec.Main.WalletManager;

            if (args.Length > 1)
            {
                var aCloud = CloudFactory.Create(args[1]) as OAuth2CloudService;
                if (aCloud == null)
                {
                    Console.Error.WriteLine("unknown cloud service: " + args[1]);
                    return 2;
                }
                if (!SignIn(aCloud))
                {
                    Console.Error.WriteLine("sign-in to " + args[1] + " failed");
                    return 1;
                }
                Quatetec.Main.StartActivity.RunOnUiThread(() => { aManager.ConnectCloud(aCloud); aManager.CloudStartFindAllFiles(); });
                Android.Host.WaitUntilIdle();
            }

            if (aManager.CloudAuthorized)
            {
                for (int i = 0; i < 600 && !aManager.CloudHaveFileInfos; i++)
                    Thread.Sleep(100);
                if (!aManager.CloudHaveFileInfos)
                    Console.Error.WriteLine("the cloud listing did not come");
                Android.Host.WaitUntilIdle();
            }

            foreach (WalletInfo aInfo in aManager)
                Console.WriteLine(aInfo.WalletName + "\t" + aInfo.SyncState);
            return 0;
        }

        /// <summary>Opens the sign-in page without following its redirect and hands the code in the
        /// redirect's query to the client, then waits until it is authorized.</summary>
        private static bool SignIn(OAuth2CloudService aCloud)
        {
            var aAuthorized = new ManualResetEventSlim();
            aCloud.Authorized += (s, e) => aAuthorized.Set();
            aCloud.DoAuth();
            using (var aHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            using (HttpResponseMessage aResponse = aHttp.GetAsync(aCloud.BuildAuthorizationUrl()).Result)
            {
                string sLocation = aResponse.Headers.Location?.OriginalString ?? "";
                string sCode;
                if (aResponse.StatusCode != HttpStatusCode.Found
                    || !WebHelper.ParseQueryStringDictionary(sLocation.Substring(sLocation.IndexOf('?') + 1)).TryGetValue("code", out sCode)
                    || !aCloud.RequestToken(sCode))
                    return false;
            }
            return aAuthorized.Wait(TimeSpan.FromMinutes(1)) && aCloud.State == CloudState.Authorized;
        }
    }
}
