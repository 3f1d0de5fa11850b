namespace RalmeTor.Core.Utils
{
    /// <summary>Where the engine's managed assemblies (xsm_studio*.dll, searched for plugin serializers)
    /// are: beside its native plugins.</summary>
    public static class Assemblies
    {
        public static string Path => Plugins.Path;
    }
}
