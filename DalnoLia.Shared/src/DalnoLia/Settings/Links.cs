/*
 * Keeps four static link strings and opens two of them in the system's default handler by
 * shell-executing them. Both open methods catch any launch failure and only write it to the
 * console, so callers never see an exception.
 */
using System;
using System.Diagnostics;

namespace DalnoLia.Settings
{
    public static class Links
    {

        public static string BuyNow = "https://www.store.example/buy-now-btn/";
        public static string BuyNowPort = "https://www.store.example/buy-now-btn-port/";
        public static string UpdateSubscription = "https://www.store.example/buy-update-subscription-btn/";
        public static string UpdateSubscriptionPort = "https://www.store.example/buy-update-subscription-port-btn/";

        public static void InitLinks()
        {
        }

        // Function to open the URL
        public static void OpenBuyNowLink()
        {
            try
            {
                // UseShellExecute lets the operating system pick the handler registered for the
                // link; without it Process.Start would try to run the string as an executable
                // file.
                ProcessStartInfo processInfo = new ProcessStartInfo
                {
                    FileName = BuyNowPort,
                    UseShellExecute = true
                };

                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to open link: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the Port variant of the update link, in the same way that OpenBuyNowLink opens
        /// BuyNowPort.
        /// </summary>
        public static void OpenUpdateSubscriptionLink()
        {
            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo
                {
                    FileName = UpdateSubscriptionPort,
                    UseShellExecute = true
                };

                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to open link: " + ex.Message);
            }
        }
    }
}
