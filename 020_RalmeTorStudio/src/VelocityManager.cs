/*
 * Ties velocity displays to simulation state. It listens to the scene's state event, replaces each
 * displayer's monitor velocity with a new Twist on reset, and shows displays only while running.
 * ShowDisplayer switches one displayer locally, or through a server RPC when an XdeIdentity is
 * present. It identifies the displayer by its index among FindObjectsOfType results, so both ends
 * need the same object order.
 */
using UnityEngine;
using XdeNetwork;

using RalmeTor.Core;
using RalmeTor.Core.Monitoring;

using System;

namespace RalmeTor.Studio
{
   public class VelocityManager : MonoBehaviour
   {
      private XdeScene xdeScene;
      private XdeIdentity xdeIdentity = null;
      
      // sim state only
      void Awake()
      {
         // An XdeScene must exist or the subscription throws; OnDestroy removes the same handler.
         xdeScene = FindObjectOfType<XdeScene>();
         xdeIdentity = GetComponent<XdeIdentity>();
         xdeScene.SimulationStateChangedEvent += SimulationStateChanged;
      }
      
      void OnDestroy()
      {
         xdeScene.SimulationStateChangedEvent -= SimulationStateChanged;
      }
      
      void SimulationStateChanged(RalmeTor.Core.SIMULATION_STATE state)
      {
         // kill all velocity
         if (state == SIMULATION_STATE.SIMULATION_RESET)
         {
            foreach (VelocityDisplayer displayer in FindObjectsOfType<VelocityDisplayer>())
            {
               XdeRigidBodyVelocityMonitor monitor = displayer.GetComponent<XdeRigidBodyVelocityMonitor>();
               if (monitor != null)
               {
                  monitor.velocity = new cysario.unity.math.Twist();
               }
            }
         }
         
         // show
         ShowVelocityDisplay(state == SIMULATION_STATE.RUNNING);
      }
      
      public static void ShowVelocityDisplay(bool show)
      {
         foreach (VelocityDisplayer displayer in FindObjectsOfType<VelocityDisplayer>())
         {
            // A displayer shows only while running and only if its showVelocityAtStart is set; any
            // other state hides it.
            displayer.ShowVelocity(displayer.showVelocityAtStart && show);
         }
      }

      public void CheckMonitors()
      {
         // controller listing
         XdeRigidBodyVelocityMonitor[] monitors = FindObjectsOfType<XdeRigidBodyVelocityMonitor>();

         // instantiate wrappers
         foreach (XdeRigidBodyVelocityMonitor monitor in monitors)
         {
            // Adds a displayer to each monitor object lacking one; its Awake then picks up the
            // monitor on the same object.
            if (monitor.gameObject.GetComponent<VelocityDisplayer>() == null)
            {
               monitor.gameObject.AddComponent<VelocityDisplayer>();
            }
         }
      }

      public void ShowDisplayer(VelocityDisplayer displayer, bool show)
      {
         // Without an identity the change is applied here and not sent.
         if (xdeIdentity == null)
         {
            displayer.showVelocityAtStart = show;
            displayer.ShowVelocity(show);
            return;
         }

         xdeIdentity.CallRPC("RPCShowDisplayer", XdeRPCMode.SERVER, null, GetDisplayerId(displayer), show);
      }

      [XdeRPC]
      void RPCShowDisplayer(int displayerId, bool show)
      {
         VelocityDisplayer displayer = GetDisplayer(displayerId);

         if (displayer == null)
            return;

         displayer.showVelocityAtStart = show;
         displayer.ShowVelocity(show);
      }

      int GetDisplayerId(VelocityDisplayer displayer)
      {
         return Array.IndexOf(FindObjectsOfType<VelocityDisplayer>(), displayer);
      }

      VelocityDisplayer GetDisplayer(int displayerId)
      {
         VelocityDisplayer[] displayers = FindObjectsOfType<VelocityDisplayer>();
         // Unknown ids, including -1 from IndexOf, yield null, and the RPC then does nothing.
         if (displayerId < 0 || displayerId >= displayers.Length)
            return null;

         return displayers[displayerId];
      }
   }
}
