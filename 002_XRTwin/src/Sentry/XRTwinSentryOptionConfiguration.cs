using Sentry.Unity;

namespace XRTwin.Sentry
{
    /// <summary>
    /// A Sentry configuration that disabled all sentry requests.
    /// </summary>
    public class XRTwinSentryOptionConfiguration : SentryOptionsConfiguration
    {
        /// <summary>
        /// Turns Sentry off entirely, so no events are sent.
        /// </summary>
        public override void Configure(SentryUnityOptions p_options)
        {
            p_options.Enabled = false;
        }
    }
}
