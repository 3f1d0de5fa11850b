/*
 * Models a player in the scene, keeping its player data and device list inside the USER behaviour
 * and a parallel local list of device handlers. Setting PlayerInfo adds or removes the ERGO
 * feature from the body tracker mode before storing the data. ConfigureFeatures ensures USER
 * exists, and ConfigureHandlers reads PlayerInfo to pick the avatar mode. Controllers are added
 * and removed by position, so handler and device lists are kept index-aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IngameDebugConsole;
using Interact.Ergonomics;
using LS.XRSuite.DesignSystem;
using QFSW.QC;
using RuntimeEditor;
using UnityEngine;
using static XRTwin.Data.UserBehaviour;
using AvatarModes = XRTwin.PlayerDevice.BodyTracker;

namespace XRTwin.Data
{
    public class PlayerEntity : SceneEntity
    {
        List<DeviceHandler> m_deviceHandler;
        UserHandler m_userHandler;
        public override EntityType EntityType => EntityType.PLAYER;

        public PlayerInfo PlayerInfo
        {
            get
            {
                // The bool from TryGetBehaviour is not checked; the getter expects the USER
                // behaviour added in ConfigureFeatures.
                TryGetBehaviour(Feature.USER, out UserBehaviour behaviour);
                return behaviour.player;
            }
            set
            {
                // Any tracker mode other than NONE adds ERGO once; NONE removes it.
                if (value.playerRule.BodyTracker != AvatarModes.NONE)
                {
                    if (!HasFeature(Feature.ERGO))
                    {
                        AddFeature(Feature.ERGO);
                    }
                }
                else RemoveFeature(Feature.ERGO);

                TryGetBehaviour(Feature.USER, out UserBehaviour userBehaviour);
                userBehaviour.player = value;
            }
        }

        public Device Device
        {
            set
            {
                TryGetBehaviour(Feature.USER, out UserBehaviour userBehaviour);
                // Assignment appends to the device list rather than replacing it; there is no
                // getter.
                userBehaviour.devices.Add(value);
            }
        }

        public UserHandler UserHandler => m_userHandler;

        public List<DeviceHandler> DeviceHandler => m_deviceHandler;


        internal PlayerEntity(IEntityManagerInternal p_manager) : base(p_manager)
        {
            m_deviceHandler = new();
        }
        internal PlayerEntity(IEntityManagerInternal p_manager, int p_id) : base(p_manager, p_id)
        {
            m_deviceHandler = new();
        }

        protected override void ConfigureFeatures()
        {
            base.ConfigureFeatures();
            if (!HasFeature(Feature.USER))
            {
                AddFeature(Feature.USER);
            }
        }

        protected override void ConfigureHandlers()
        {
            base.ConfigureHandlers();
            m_userHandler = new(this);

            // Reads PlayerInfo, so the USER behaviour must already exist when handlers are
            // configured.
            if (PlayerInfo.playerRule.BodyTracker != AvatarModes.NONE)
            {
                m_userHandler.AvatarMode = ManikinManager.AvatarModes.HUDROOM_23AVG;
            }
        }

        public override void Clear()
        {
            base.Clear();
            // Each handler is cleared but kept in the list.
            foreach (DeviceHandler handler in m_deviceHandler)
            {
                handler.ClearHandler();
            }
        }

        public void AddController(DeviceController p_deviceController, ManipulatorComplement p_xdeManipulatorComplement, GameObject p_device)
        {
            // The handler's index is the count before adding, e.g. the third controller gets index
            // 2; later removals do not renumber existing handlers.
            DeviceHandler handler = new(m_deviceHandler.Count, p_deviceController, p_xdeManipulatorComplement, p_device);
            m_deviceHandler.Add(handler);
        }

        public void RemoveController(int p_controllerIndex)
        {
            // Only emptiness is checked; the same index is removed from both lists, so they must
            // hold matching positions.
            if (m_deviceHandler.Any())
            {
                m_deviceHandler.RemoveAt(p_controllerIndex);
                TryGetBehaviour(Feature.USER, out UserBehaviour userBehaviour);
                userBehaviour.devices.RemoveAt(p_controllerIndex);
            }
        }

        public void ClearControllers()
        {
            // Drops handlers without calling ClearHandler, unlike Clear.
            m_deviceHandler.Clear();
            TryGetBehaviour(Feature.USER, out UserBehaviour userBehaviour);
            userBehaviour.devices.Clear();
        }

        public bool HasDeviceHandler()
        {
            return m_deviceHandler.Any();
        }

        public DeviceHandler GetDeviceHandler(int p_index)
        {
            return m_deviceHandler[p_index];
        }
    }
}
