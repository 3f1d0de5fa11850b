using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace RalmeTor.Studio.Tests
{
    [Collection("Unity host")]
    public class LibraryPartTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "studio-lib-" + Guid.NewGuid().ToString("N"));
        int m_PostLoaded;

        public LibraryPartTests() { Host.Reset(); Directory.CreateDirectory(m_Dir); Host.SetPaths(m_Dir); }
        public void Dispose() { Host.Reset(); Directory.Delete(m_Dir, true); }

        // LibraryLoaderPopup.OnFileSave / OnFileLoad -> LibraryLoader.SaveLibraryPart / LoadLibraryPart, target = the selected object
        [Fact]
        public void SavedPartReplacesTheSelectedTargetAtItsPlace()
        {
            var scene = new GameObject("Scene");
            var part = new GameObject("Wheel");
            part.transform.SetParent(scene.transform);
            var hub = new GameObject("Hub");
            hub.transform.SetParent(part.transform);
            hub.transform.localPosition = new Vector3(0, 1, 0);
            hub.AddComponent<CustomComponent>().intParam = 7;
            var slot = new GameObject("Slot");
            slot.transform.SetParent(scene.transform);
            slot.transform.position = new Vector3(5, 0, 0);

            var plugins = new GameObject("Plugins");
            var loader = new GameObject("LibraryLoader").AddComponent<LibraryLoader>();
            loader.pluginSerializers = new List<PluginSerializer> { plugins.AddComponent<UnitySerializer>(), plugins.AddComponent<SampleCustomSerializer>() };
            loader.postLoadingCollidersMode = SceneSerializer.PostLoadingCollidersCreationMode.NO_CREATION;
            loader.scenePath = Path.Combine(m_Dir, "wheel.xbf");
            loader.PostLoadingEnded += () => m_PostLoaded++;
            Host.Step();

            loader.libraryTarget = part;
            var saved = new List<bool>();
            loader.SavingEnded += ok => saved.Add(ok);
            Assert.True(FramePump.Run(() => loader.SaveLibraryPartAsync(), () => saved.Count > 0));
            Assert.Equal(new[] { true }, saved);
            Assert.True(File.Exists(loader.scenePath));

            loader.libraryTarget = slot;
            Assert.True(FramePump.Run(() => loader.LoadLibraryPartAsync(), () => m_PostLoaded > 0));
            Host.Step();
            Assert.Null(scene.transform.Find("Slot"));
            Assert.Equal(2, scene.transform.childCount);
            Transform loaded = scene.transform.GetChild(1);
            Assert.True(Vector3.Distance(new Vector3(5, 0, 0), loaded.position) < 1e-4f, "at " + loaded.position);
            var lhub = loaded.GetComponentInChildren<CustomComponent>();
            Assert.NotNull(lhub);
            Assert.Equal(7, lhub.intParam);
        }
    }
}
