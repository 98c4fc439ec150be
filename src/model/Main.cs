using System.Net.NetworkInformation;
using System.Windows;

namespace CertiControl.model
{
    public static class Main
    {
        /// <summary>
        /// Indica si hay alguna red disponible, sin llamar a ninguna dirección externa.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static void CloseApplication()
        {
            Application.Current.Shutdown();
        }
    }
}
