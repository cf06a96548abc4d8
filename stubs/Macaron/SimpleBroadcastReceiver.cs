// Replacement of the Macaron library for running the app without Android.
using System;
using Android.Content;

namespace Macaron.Content
{
    // A broadcast receiver that hands each received intent to an action.
    public class SimpleBroadcastReceiver : BroadcastReceiver
    {
        readonly Action<Intent> _onReceive;

        public SimpleBroadcastReceiver(Action<Intent> onReceive)
        {
            _onReceive = onReceive;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            _onReceive(intent);
        }
    }
}
