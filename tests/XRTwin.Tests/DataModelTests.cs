/*
 * Exercises XRTwin's DataModel, built with a null argument, by parsing GameObjects into entities,
 * creating nodes and groups, selecting, filtering, clearing and changing an entity's type in
 * place. MeshObject builds an object with a MeshFilter and a MeshRenderer, which parsing turns
 * into a ModelEntity, while a bare GameObject becomes a NODE entity. Most tests check that an
 * entity is found both from its scene object and by its id, because the model keeps both lookups.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using XRTwin.Data;

namespace XRTwin.Tests
{
    /// <summary>The data model's jobs, through XRTwin's own DataModel and its managers.</summary>
    public class DataModelTests
    {
        private static GameObject MeshObject(string p_name)
        {
            var l_object = new GameObject(p_name);
            l_object.AddComponent<MeshFilter>();
            l_object.AddComponent<MeshRenderer>();
            return l_object;
        }

        [Fact]
        public void ParsedObjectsBecomeModelsAndNodesFoundByObjectAndById()
        {
            var l_model = new DataModel(null);
            GameObject l_part = MeshObject("Part");
            var l_empty = new GameObject("Empty");
            l_empty.transform.SetParent(l_part.transform);

            // ParseObject reaches the child as well and returns the entity of the object it was
            // given.
            Entity l_root = l_model.ParseObject(l_part);

            SceneEntity l_partEntity = l_model.GetEntityFromObject(l_part);
            SceneEntity l_emptyEntity = l_model.GetEntityFromObject(l_empty);
            Assert.Same(l_root, l_partEntity);
            Assert.IsType<ModelEntity>(l_partEntity);
            Assert.Equal(EntityType.NODE, l_emptyEntity.EntityType);
            Assert.Same(l_partEntity, l_emptyEntity.Parent);
            // Entity paths start at root and follow the object names, here root/Part/Empty.
            Assert.Equal("root/Part/Empty", l_emptyEntity.Path);
            Assert.Same(l_emptyEntity, l_model.GetEntityById(l_emptyEntity.Id));
            // Only the parsed object is a root entity; the child is reached through its parent.
            Assert.Equal(new[] { l_partEntity }, l_model.RootEntities);
        }

        [Fact]
        public void NewNodeIsCreatedSelectedAndFound()
        {
            var l_model = new DataModel(null);
            // The creator makes a GameObject named after the entity, which is why the new node's
            // ScenePart is also called Empty Node.
            l_model.Managers.Nodes.ScenePartCreator = p_entity => new GameObject(p_entity.Name);

            SceneEntity l_node = l_model.Managers.Nodes.CreateNode();

            Assert.Equal("Empty Node", l_node.Name);
            Assert.Equal("Empty Node", l_node.ScenePart.name);
            Assert.Same(l_node, l_model.GetEntityFromObject(l_node.ScenePart));
            // The new node is the only selected entity.
            Assert.Equal(new[] { l_node }, l_model.Selection.Entities);
        }

        [Fact]
        public void GroupIsCreatedFromSceneObjectAndFound()
        {
            var l_model = new DataModel(null);
            // The object has an empty name, yet the group is named Combined.
            var l_object = new GameObject("");

            SceneEntity l_group = l_model.Managers.Groups.CreateEntity(l_object);

            Assert.IsType<GroupEntity>(l_group);
            Assert.Equal("Combined", l_group.Name);
            Assert.Same(l_group, l_model.GetEntityFromObject(l_object));
            Assert.Same(l_group, l_model.GetEntityById(l_group.Id));
        }

        [Fact]
        public void SelectAndDeselectRaiseSelectionChanged()
        {
            var l_model = new DataModel(null);
            l_model.ParseObjects(new[] { MeshObject("A"), MeshObject("B") });
            SceneEntity[] l_entities = l_model.RootEntities.ToArray();
            int l_changes = 0;
            l_model.Selection.SelectionChanged += () => l_changes++;

            // Adding the same entities a second time keeps each once and raises no change; the
            // three changes counted come from the first add, the remove and the clear.
            l_model.Selection.AddEntities(l_entities);
            l_model.Selection.AddEntities(l_entities);
            Assert.Equal(l_entities, l_model.Selection.Entities);
            l_model.Selection.RemoveEntities(new[] { l_entities[0] });
            Assert.Equal(new[] { l_entities[1] }, l_model.Selection.Entities);
            l_model.Selection.ClearSelection();

            Assert.Empty(l_model.Selection.Entities);
            Assert.Equal(3, l_changes);
        }

        [Fact]
        public void FilterShowsMatchingEntitiesAsFlatList()
        {
            var l_model = new DataModel(null);
            GameObject l_motor = MeshObject("Motor");
            new GameObject("Motor frame").transform.SetParent(l_motor.transform);
            l_model.ParseObjects(new[] { l_motor, MeshObject("Wheel") });

            l_model.Filter.SearchText = "motor";
            // With search text set, GetChildren(null) returns every matching entity as one flat
            // list, with the child Motor frame next to Motor; the match ignores case.
            Assert.Equal(new[] { "Motor", "Motor frame" }, l_model.GetChildren(null).Select(p_entity => p_entity.Name));
            // The MODEL option keeps only model entities, which drops the node Motor frame.
            l_model.Filter.AddOption(EntityFilter.MODEL);
            Assert.Equal(new[] { "Motor" }, l_model.GetChildren(null).Select(p_entity => p_entity.Name));
            l_model.Filter.RemoveOption(EntityFilter.MODEL);
            l_model.Filter.SearchText = "";

            // With no text and no option the filter is off, and GetChildren(null) returns the root
            // entities again without the child.
            Assert.False(l_model.Filter.IsActive);
            Assert.Equal(new[] { "Motor", "Wheel" }, l_model.GetChildren(null).Select(p_entity => p_entity.Name));
        }

        [Fact]
        public void ClearEmptiesModelAndDestroysSceneObjects()
        {
            var l_model = new DataModel(null);
            GameObject l_part = MeshObject("Part");
            SceneEntity l_entity = (SceneEntity)l_model.ParseObject(l_part);
            l_model.Selection.AddEntities(new[] { l_entity });

            l_model.Clear();

            Assert.Empty(l_model.RootEntities);
            Assert.Empty(l_model.Selection.Entities);
            Assert.Null(l_model.GetEntityById(l_entity.Id));
            // Unity's overloaded == is true for a destroyed object, so this checks that Clear
            // destroyed the GameObject.
            Assert.True(l_part == null);
            Assert.Empty(l_model.Managers.Models.Entities);
        }

        [Fact]
        public void RestoredTypeKeepsIdPlaceChildrenAndSelection()
        {
            var l_model = new DataModel(null);
            var l_part = new GameObject("Part");
            var l_child = new GameObject("Child");
            l_child.transform.SetParent(l_part.transform);
            var l_node = (SceneEntity)l_model.ParseObject(l_part);
            SceneEntity l_childEntity = l_model.GetEntityFromObject(l_child);
            l_model.Selection.AddEntities(new[] { l_node });
            // The mesh components are added after parsing, so the entity stays a node until
            // RestoreEntityType looks at the object again.
            l_part.AddComponent<MeshFilter>();
            l_part.AddComponent<MeshRenderer>();

            // The node is replaced by a ModelEntity with the same id, in the same place among the
            // roots, as the same child's parent and still selected; it also moves from the Nodes
            // manager to the Models manager.
            l_model.RestoreEntityType(new[] { l_node });

            var l_converted = Assert.IsType<ModelEntity>(l_model.GetEntityFromObject(l_part));
            Assert.Equal(l_node.Id, l_converted.Id);
            Assert.Same(l_converted, l_model.GetEntityById(l_node.Id));
            Assert.Equal(new SceneEntity[] { l_converted }, l_model.RootEntities);
            Assert.Same(l_converted, l_childEntity.Parent);
            Assert.Equal(new[] { l_converted }, l_model.Selection.Entities);
            Assert.Equal(new[] { l_converted }, l_model.Managers.Models.Entities);
            Assert.DoesNotContain(l_node, l_model.Managers.Nodes.Entities);
        }
    }
}
