// XDE networking's bindings of this client's settings and engine client, and the OpenVR devices,
// which the Studio's managers and XRTwin's behaviours inject (an installer of both main scenes, StudioScenes and
// XRTwinScenes; the engine stand-in has none).
public class ClientSettingsInstaller : Zenject.MonoInstaller
{
    public override void InstallBindings()
    {
        Container.Bind<XdeNetwork.ClientConfig>().FromInstance(XdeNetwork.ClientSettings.getClientSettings());
        Container.Bind<XdeNetwork.XsmClient>().AsSingle();
        Container.Bind<RalmeTor.Core.Device.OpenVRManager>().AsSingle(); // the devices TrackerManager injects
    }
}
