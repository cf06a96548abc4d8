// Replacement of the Macaron library for running the app without Android.
namespace Macaron.Behaviours
{
    // The app imports this namespace but uses none of its behaviours; this keeps the namespace.
    internal static class Namespace
    {
    }
}
