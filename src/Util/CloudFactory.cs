/*
 * Builds the cloud service named by a string, first looking up its credentials in the app manifest
 * under "WalletManager_" plus the name. The stored value is decrypted with that key as the
 * password and split on '&' into client id, secret and private key, any of which may be absent.
 * Dropbox2 is built even without credentials, Microsoft and Google need a client id, and any other
 * name gives null.
 */
using System;
using Quatetec.AppBase;
using Quatetec.Crypto;

namespace Quatetec.Util
{
    public static class CloudFactory
    {

        public static ICloudService Create(string strServiceName)
        {
            string strClientID = "";
            string strClientSecret = "";
            string strMobilePrivKey = "";
            ICloudService aCloudService = null;

            // If reading or decrypting fails, the error is logged and the service is still built
            // with whatever values were set before the failure.
            try
            {
                AppManifest oManifest = AppBase.AppBase.Singleton.Manifest;

                string sKey = "WalletManager_" + strServiceName;
                if (oManifest.AppParameters.ContainsKey(sKey))
                {
                    string sParameters = (oManifest.AppParameters[sKey]);
                    CrySimpleCrypt cry = new CrySimpleCrypt();
                    cry.SetPassword(sKey);
                    sParameters = cry.Decrypt(sParameters);
                    // A decrypted 'id&secret' fills the first two values and leaves the private
                    // key empty; any parts after the third are ignored.
                    string[] values = sParameters.Split('&');
                    if (values != null)
                    {
                        if (values.Length > 0)
                        {
                            strClientID = values[0];
                        }
                        if (values.Length > 1)
                        {
                            strClientSecret = values[1];
                        }
                        if (values.Length > 2)
                        {
                            strMobilePrivKey = values[2];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppBase.AppBase.Singleton.Logging.Message(ex.Message);
            }

            switch (strServiceName)
            {
                case "Dropbox2":
                    aCloudService = new CloudDropbox2(strClientID, strClientSecret);
                    break;
                case "Microsoft":
                    if (strClientID != "")
                    {
                        aCloudService = new CloudMicrosoft(strClientID, strClientSecret);
                    }
                    break;
                // Magenta ignores the manifest values and uses the credentials set in this case.
                case "Magenta":
                    {
                          strMobilePrivKey = "YOUR_MAGENTA_PRIVATE_KEY";
                          strClientSecret = "YOUR_MAGENTA_CLIENT_SECRET";
                          strClientID = "YOUR_MAGENTA_CLIENT_ID";

                        strClientID = "YOUR_MAGENTA_CLIENT_ID";
                        if (strClientID != "")
                        {
                            aCloudService = new CloudMagenta(strClientID, strMobilePrivKey, strClientSecret);
                        }
                        break;
                    }
                case "Google":
                    if (strClientID != "")
                    {
                        aCloudService = new CloudGoogle(strClientID, strClientSecret);
                    }
                    break;
            }
            return aCloudService;
        }

    }
}
