// Stands in for Sentry's Unity SDK (crash reporting): the options-configuration hook a project
// overrides to set its options, and the one option XRTwin sets. Nothing is ever sent.
namespace Sentry.Unity
{
    public class SentryUnityOptions
    {
        public bool Enabled { get; set; } = true;
    }

    public abstract class SentryOptionsConfiguration : UnityEngine.ScriptableObject
    {
        public abstract void Configure(SentryUnityOptions p_options);
    }
}
