/*
 * Declares a manager that creates, clones, duplicates, shows or hides, retypes and removes scene
 * entities, with a separate event for each kind of change. Scene-part creation and removal come
 * from settable delegate properties, resource loaders are registered and unregistered, and context
 * menus are built per entity. An internal sub-interface adds creation with a chosen id and a clone
 * overload that takes a GameObject map.
 */
using System;
using System.Collections.Generic;

using GARTATRO.RuntimeEditor;
using GARTATRO.RuntimeEditor.ModelView;
using GARTATRO.Utility.Unity;

using Newtonsoft.Json;
using UnityEngine;

namespace XRTwin.Data {
using Network.NetworkObjects;

/// <summary>
/// Creation handlers receive an EntityCreationEvent, while update, deletion, type, visibility and
/// GameObject handlers receive a sequence of SceneEntity values.
/// </summary>
public delegate void                EntityCreationHandler               (EntityCreationEvent p_event);
public delegate void                EntityUpdateHandler                 (IEnumerable<SceneEntity> p_event);
public delegate void                EntityDeletionHandler               (IEnumerable<SceneEntity> p_event);
public delegate void                EntityTypeChangedHandler            (IEnumerable<SceneEntity> p_event);
public delegate void                EntityUpdateDataHandler             (SceneEntity p_event);
public delegate void                EntityNameChangedHandler            (string p_event);
public delegate void                EntityVisibilityChangedHandler      (IEnumerable<SceneEntity> p_event);
public delegate void                FeatureUpdatedHandler               ();
public delegate void                EntityGameObjectUpdateHandler       (IEnumerable<SceneEntity> p_event);
public delegate void                EntityGameObjectUpdateDataHandler   (SceneEntity p_event);
/// <summary>
/// Receives the moved entity together with its old and new parent, so handlers need not track the
/// previous parent.
/// </summary>
public delegate void                EntityParentChangedHandler          (Entity p_entity, Entity p_oldParent, Entity p_newParent);

public interface IEntityManager {
    event EntityCreationHandler     EntitiesCreated;
    event EntityDeletionHandler     EntitiesRemoved;
    event EntityUpdateHandler       EntitiesUpdated;
    /// <summary>
    /// Shares EntityUpdateHandler with EntitiesUpdated, so one method can handle both.
    /// </summary>
    event EntityUpdateHandler       EntitiesCleaned;
    event EntityTypeChangedHandler  EntitiesTypeChanged;
    event EntityUpdateDataHandler   EntitiesDataUpdated;
    event EntityNameChangedHandler  EntitiesNameChanged;
    event EntityVisibilityChangedHandler EntitiesVisibilityChanged;
    event FeatureUpdatedHandler     FeaturesUpdated;

    event EntityGameObjectUpdateHandler EntitiesGameObjectUpdated;
    event EntityParentChangedHandler EntityReParented;

    /// <summary>
    /// These are settable delegate properties, not events: assigning one replaces the previous
    /// delegate, so each manager holds one creator, one provider and one destructor at a time.
    /// </summary>
    Func<Entity, GameObject>        ScenePartCreator                    { get; set; }
    Action<SceneEntity>             ScenePartProvider                   { get; set; }
    Action<Entity>                  ScenePartDestructor                 { get; set; }
    XRClipboard                     Clipboard                           { get; set; }
    XRModelConfiguration            XrModelConfiguration                { get; }
    string                          AssetPath                           { get; set; }
    Transform                       Source                              { get; set; }
    string                          IconName                            { get; }

    /// <summary>
    /// Takes the operation kind as an argument; CancelOperation and EndOperation take none, so they
    /// can't say which operation they close.
    /// </summary>
    void                            BeginOperation                      (EntityOperation p_operation);
    void                            CancelOperation                     ();
    void                            EndOperation                        ();

    void                            CloneEntity                         (SceneEntity p_entity);
    /// <summary>
    /// The managers argument is a HashSet, so a manager added twice is stored once;
    /// OnVisibilityChanged takes the same kind of set.
    /// </summary>
    void                            DestroyEntity                       (SceneEntity p_entity, HashSet<IEntityManager> p_managers);
    void                            CleanEntity                         (SceneEntity p_entity);
    void                            ShowEntity                          (Entity p_entity, bool p_value);
    /// <summary>
    /// Omitting p_parent passes null; optional defaults are copied into each call site at compile
    /// time, so callers built against an old default keep it until they are recompiled.
    /// </summary>
    SceneEntity                     DuplicateEntity                     (GameObject p_clonePart, Entity p_parent = null);
    void                            UpdateScenePart                     (Entity p_entity);
    void                            UpdateSceneParts                    (IEnumerable<Entity> p_entities);
    /// <summary>
    /// With the overload below, a bare null first argument is ambiguous, since neither
    /// List&lt;Behaviour&gt; nor GameObject converts to the other; cast the null to choose one.
    /// </summary>
    SceneEntity                     CreateEntity                        (List<Behaviour> p_data, Entity p_parent = null);
    SceneEntity                     CreateEntity                        (GameObject p_scenePart, Entity p_parent = null);
    SceneEntity                     CreateDefaultEntity                 (List<Feature> p_data, GameObject p_scenePart, Entity p_parent = null, bool p_select = false);
    void                            RemoveEntity                        (Entity p_entity);
    List<SceneEntity>               ChangeEntityType                    (IEnumerable<SceneEntity> p_entities);
    void                            RemoveFromWithoutNotifyAtTypeChange (Entity p_entity);
    void                            RegisterConfigurations              (Entity p_entity, EntityType p_type);
    void                            OnVisibilityChanged                 (Entity p_entity, HashSet<IEntityManager> p_managers);
    void                            OnEntitiesDataUpdated               (SceneEntity p_event);
    void                            Clear                               ();
    void                            RegisterLoader                      (IResourceLoader p_resourceLoader);
    void                            UnregisterLoader                    (IResourceLoader p_resourceLoader);
    /// <summary>
    /// The menu list is passed in rather than returned, so items go into the caller's list;
    /// ContextMenuOption instead returns a new list for one feature.
    /// </summary>
    void                            ContextMenuRequest                  (SceneEntity p_entity, List<GARTATRO.RuntimeEditor.IMenuItem> p_menu);
    List<GARTATRO.RuntimeEditor.IMenuItem> ContextMenuOption                   (SceneEntity p_entity, Feature p_currentFeature);

}

/// <summary>
/// Internal, so only code in the same assembly sees it; its CloneEntity has different parameters
/// from the public one, so both overloads coexist on an implementer.
/// </summary>
internal interface IEntityManagerInternal : IEntityManager {
    SceneEntity                     CreateEntityWithId                  (List<Behaviour> p_data, int p_id, Entity p_parent = null);
    SceneEntity                     CloneEntity                         (Entity p_entity, GameObject p_clonePart, Entity p_parent, HashSet<IEntityManager> p_managers, Dictionary<GameObject, GameObject> p_scenePartMap);
}

}
