/*
 * Adapts Android network callbacks to a plain action: gaining or losing any matching network both
 * invoke the same callback, so the caller must re-check connectivity itself to learn which
 * happened.
 */
using System;
using Android.Net;

namespace SolsaVia.TeeBooking.Mobile.Net
{
    public class ConnectivityChangeCallback : ConnectivityManager.NetworkCallback
    {
        readonly Action _callback;

        public ConnectivityChangeCallback(Action callback)
        {
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        public override void OnAvailable(Network network)
        {
            base.OnAvailable(network);

            _callback.Invoke();
        }

        public override void OnLost(Network network)
        {
            base.OnLost(network);

            _callback.Invoke();
        }

        /// <summary>
        /// With two transport types added, a network matches if it uses either cellular or Wi-Fi.
        /// </summary>
        public static NetworkRequest CreateRequest()
        {
            return new NetworkRequest.Builder()
                .AddTransportType(TransportType.Cellular)
                .AddTransportType(TransportType.Wifi)
                .Build();
        }
    }
}
