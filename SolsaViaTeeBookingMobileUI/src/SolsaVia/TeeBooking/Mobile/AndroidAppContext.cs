/*
 * Gives the SolsaVia services the app's name, platform, assembly version and a per-install device
 * id.
 */
using System;
using Android.Content;
using SolsaVia.Core;

namespace SolsaVia.TeeBooking.Mobile
{
    // Names the app to the SolsaVia services; the device id is made on the first start and kept.
    public class AndroidAppContext : IAppContext
    {
        const string DeviceIdKey = "solsavia.deviceId";

        public AndroidAppContext(Context context)
        {
            var preferences = context.GetSharedPreferences(context.GetString(Resource.String.sharedPreferencesName), FileCreationMode.Private);

            UniqueId = preferences.GetString(DeviceIdKey, null);

            // A missing key means the first start. A GUID in "N" form (32 hex digits, no dashes)
            // is stored; Apply writes it in the background while UniqueId is already set.
            if (UniqueId == null)
            {
                UniqueId = Guid.NewGuid().ToString("N");
                preferences.Edit().PutString(DeviceIdKey, UniqueId).Apply();
            }
        }

        public string Name => "TeeBooking";

        public string Platform => "Android";

        public string UniqueId { get; }

        public string Version => typeof(AndroidAppContext).Assembly.GetName().Version.ToString();
    }
}
