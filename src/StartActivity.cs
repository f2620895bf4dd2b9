using System;

using Android.App;
using Android.OS;

namespace Quatetec
{
    /// <summary>
    /// The activity the host launches first: it creates the app, the model and the wallet
    /// manager, lists the keychains and starts the cloud listing of a restored cloud service.
    /// </summary>
    public class StartActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            AppBase.App.CreateAppSingleton(this);
            Main.StartActivity = this;
            MainBase.InitMain();

            WalletManager aWalletManager = new WalletManager(RunOnUiThread);
            aWalletManager.RefreshWalletList();
            if (aWalletManager.CloudAuthorized)
            {
                aWalletManager.CloudStartFindAllFiles();
            }
        }
    }
}
