/*
 * Provides two static helpers that read the active network from the system ConnectivityManager:
 * one builds a text description of it and the other reports whether it is connected. In both, an
 * exception gives a fallback result instead of propagating.
 */
using System;
using Android.Content;
using Android.Net;

namespace Mobile.Android
{
    public class NetworkConnectionManager
    {
        /// <summary>
        /// get network connectivity type
        /// </summary>
        /// <returns></returns>
        public static string GetNetworkConnectionType(Context context)
        {
            try
            {
                NetworkInfo activeConnection = (context.GetSystemService(Context.ConnectivityService) as ConnectivityManager).ActiveNetworkInfo;

                if (activeConnection != null && activeConnection.IsConnected)
                {
                            // Combines the connection type name with the subtype name, for example
                            // a mobile connection with its radio subtype.
                            return "Connection type = " + activeConnection.Type.ToString() +
                        "  Sub type = " + activeConnection.SubtypeName
                        ;
                }
                else
                    return "No network connection!";
            }
            catch (Exception ex)
            {
                return "Unable to determine connection type.";
            }
        }

        public static bool GetNetworkConnected(Context context)
        {
            try
            {
                NetworkInfo activeConnection = (context.GetSystemService(Context.ConnectivityService) as ConnectivityManager).ActiveNetworkInfo;
                
                // Connected only when an active network exists and reports itself as connected.
                if (activeConnection != null && activeConnection.IsConnected)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
