/*
 * Creates and removes trajectory components on a target. It sends each user action on a recorder
 * or displayer either straight to that component or, when the same object has an XdeIdentity,
 * through an XDE RPC sent to all peers including this one. An RPC carries no component reference,
 * only the component's index in the array FindObjectsOfType returns. Each receiver looks the
 * component up again with the same call, so an index names the same component only where that
 * array order matches. When the scene's simulation state changes, every recorder is stopped on
 * STOPPED and eligible ones are started on RUNNING.
 */
using System;
using UnityEngine;
using RalmeTor.Core;
using XdeNetwork;

namespace RalmeTor.Studio
{
	public class TrajectoryManager : MonoBehaviour
	{
		private XdeIdentity xdeIdentity;
		private XdeScene xdeScene;

		private void Awake()
		{
			// Requires an XdeScene in the scene; this subscription is how recorders get started
			// and stopped together with the simulation.
			xdeScene = FindObjectOfType<XdeScene>();
			xdeScene.SimulationStateChangedEvent += SimulationStateChanged;

			// Null when this object has no XdeIdentity; every networked setter below tests it to
			// choose between a local call and an RPC.
			xdeIdentity = GetComponent<XdeIdentity>();
		}

		/// <summary>
		/// Returns null when the target is null or when IsPartTrajectoryRecorderValid returns true
		/// for it. AddComponent also adds the TrajectoryData the recorder requires.
		/// </summary>
		public TrajectoryRecorder CreateTrajectoryRecorder(Transform target)
		{
			if (target == null || IsPartTrajectoryRecorderValid(target))
			{
				return null;
			}
			TrajectoryRecorder traj = target.gameObject.AddComponent<TrajectoryRecorder>();
			traj.body = target;
			// When IsPartTrajectoryDisplayerValid returns true for the target, this call returns
			// null and the recorder's displayer stays null, which the recorder checks before every
			// use.
			TrajectoryDisplayer p = CreateTrajectoryDisplayer(target);
			traj.displayer = p;
			return traj;
		}

		public TrajectoryDisplayer CreateTrajectoryDisplayer(Transform target)
		{
			if (target == null || IsPartTrajectoryDisplayerValid(target))
			{
				return null;
			}
			// RequireComponent makes Unity add a LineRenderer and a TrajectoryData if the object
			// lacks them.
			return target.gameObject.AddComponent<TrajectoryDisplayer>();
		}

		public void RemoveTrajectoryRecorder(Transform target)
		{
			if (target == null || !IsPartTrajectoryRecorderValid(target))
			{
				return;
			}
			// Order matters: a component cannot be destroyed while another on the object requires
			// it, so the recorder and displayer go before the LineRenderer and TrajectoryData they
			// depend on.
			DestroyImmediate(target.GetComponent<TrajectoryRecorder>());
			DestroyImmediate(target.GetComponent<TrajectoryDisplayer>());
			DestroyImmediate(target.GetComponent<LineRenderer>());
			DestroyImmediate(target.GetComponent<TrajectoryData>());
		}
		
		public void RemoveTrajectoryDisplayer(Transform target)
		{
			if (target == null || !IsPartTrajectoryDisplayerValid(target))
			{
				return;
			}
			// The recorder requires TrajectoryData, so the displayer's data cannot be removed from
			// under it; the caller must remove the recorder first.
			if (IsPartTrajectoryRecorderValid(target))
			{
				Debug.LogError("Please remove the TrajectoryRecorder on " + target.name + " first");
				return;
			}
			DestroyImmediate(target.GetComponent<TrajectoryDisplayer>());
			DestroyImmediate(target.GetComponent<LineRenderer>());
			DestroyImmediate(target.GetComponent<TrajectoryData>());
		}
		
		public static bool IsPartTrajectoryRecorderValid(Transform target)
		{
			return KinematicsManager.IsPartValid<TrajectoryRecorder>(target);
		}
		
		public static bool IsPartTrajectoryDisplayerValid(Transform target)
		{
			return KinematicsManager.IsPartValid<TrajectoryDisplayer>(target);
		}
		
		/// <summary>
		/// On RUNNING only recorders with recordAtStart begin, and on STOPPED every recorder is
		/// stopped. The RPC methods are invoked directly here, so this runs on this peer only and
		/// is not broadcast.
		/// </summary>
		private void SimulationStateChanged(SIMULATION_STATE state)
		{
			// stop recording
			if (state == SIMULATION_STATE.STOPPED)
			{
				var allTrajs = FindObjectsOfType<TrajectoryRecorder>();
				foreach (var traj in allTrajs)
				{
					RPCStopRecording(GetTrajId(traj));
				}
			}
			if (state == SIMULATION_STATE.RUNNING)
			{
				var allTrajs = FindObjectsOfType<TrajectoryRecorder>();
				foreach (var traj in allTrajs)
				{
					RPCStartRecordingIfPossible(GetTrajId(traj));
				}
			}
		}

		/// <summary>
		/// get trajectory id for com traj rpc
		/// does not work if traj is removed (SLOW)
		/// </summary>
		/// <param name="traj"></param>
		/// <returns></returns>
		private int GetTrajId(TrajectoryRecorder traj)
		{
			// Scans all recorders on every call; a recorder missing from the array gives -1.
			return Array.IndexOf(FindObjectsOfType<TrajectoryRecorder>(), traj);
		}
		private int GetTrajId(TrajectoryDisplayer traj)
		{
			return Array.IndexOf(FindObjectsOfType<TrajectoryDisplayer>(), traj);
		}

		private TrajectoryRecorder GetTraj(int trajId)
		{
			TrajectoryRecorder[] trajs = FindObjectsOfType<TrajectoryRecorder>();
			// An id past the end of the array gives null.
			if (trajId >= trajs.Length)
			{
				return null;
			}
			return trajs[trajId];
		}
		
		private TrajectoryDisplayer GetTrajectoryDisplayer(int trajId)
		{
			TrajectoryDisplayer[] trajs = FindObjectsOfType<TrajectoryDisplayer>();
			if (trajId >= trajs.Length)
			{
				return null;
			}
			return trajs[trajId];
		}

		public void SetTrajWidth(TrajectoryDisplayer traj, float w)
		{
			if (xdeIdentity == null)
			{
				traj.trajWidth = w;
				traj.UpdateTrajectoryLine();
			}
			else
			{
				// ALL_INCLUDING_SELF means this peer also applies the change through the handler,
				// so the fields are not set locally here.
				xdeIdentity.CallRPC(nameof(RPCSetTrajWidth), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj), w);
			}
		}

		/// <summary>
		/// Resolves the displayer by index and returns without change when the id cannot be
		/// resolved.
		/// </summary>
		[XdeRPC]
		void RPCSetTrajWidth(int trajId, float w)
		{
			var traj = GetTrajectoryDisplayer(trajId);
			if (traj == null)
			{
				return;
			}
			traj.trajWidth = w;
			traj.UpdateTrajectoryLine();
		}
		
		public void SetTrajColor(TrajectoryDisplayer traj, Color32 c)
		{
			if (xdeIdentity == null)
			{
				traj.trajColor = c;
				traj.UpdateTrajectoryLine();
			}
			else
			{
				// Color32 is sent as four bytes in r, g, b, a order, and RPCSetTrajColor rebuilds
				// it from indices 0 to 3 in that same order.
				byte[] col = new[] {c.r, c.g, c.b, c.a};
				xdeIdentity.CallRPC(nameof(RPCSetTrajColor), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj), col);
			}
		}

		[XdeRPC]
		private void RPCSetTrajColor(int trajId, byte[] c)
		{
			var traj = GetTrajectoryDisplayer(trajId);
			if (traj == null)
			{
				return;
			}
			traj.trajColor = new Color32(c[0], c[1], c[2], c[3]);
			traj.UpdateTrajectoryLine();
		}

		/// <summary>
		/// Applied locally only; no RPC is sent, so other peers keep their own setting.
		/// </summary>
		public void SetTrajRecordAtStart(TrajectoryRecorder traj, bool b)
		{
			traj.recordAtStart = b;
		}

		public void ShowTraj(TrajectoryDisplayer traj, bool show)
		{
			if (xdeIdentity == null)
			{
				traj.showTrajectory = show;
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCShowTraj), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj), show);
			}
		}
		
		[XdeRPC]
		private void RPCShowTraj(int trajId, bool show)
		{
			var traj = GetTrajectoryDisplayer(trajId);
			if (traj == null)
			{
				return;
			}
			traj.showTrajectory = show;
		}
		
		
		public void ShowFrames(TrajectoryDisplayer traj, bool show)
		{
			if (xdeIdentity == null)
			{
				traj.showOrientations = show;
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCShowFrames), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj), show);
			}
		}
		
		[XdeRPC]
		private void RPCShowFrames(int trajId, bool show)
		{
			var traj = GetTrajectoryDisplayer(trajId);
			if (traj == null)
			{
				return;
			}
			traj.showOrientations = show;
		}
		
		public void ShowVelocities(TrajectoryDisplayer traj, bool show)
		{
			if (xdeIdentity == null)
			{
				traj.showVelocities = show;
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCShowVelocities), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj), show);
			}
		}
		
		[XdeRPC]
		private void RPCShowVelocities(int trajId, bool show)
		{
			var traj = GetTrajectoryDisplayer(trajId);
			traj.showVelocities = show;
		}
		
		/// <summary>
		/// Every recording command below follows one pattern: a local call when there is no
		/// identity, otherwise a broadcast RPC whose handler looks the recorder up by index and
		/// calls the TrajectoryRecorder method of the same name.
		/// </summary>
		public void StartRecording(TrajectoryRecorder traj)
		{
			if (xdeIdentity == null)
			{
				traj.StartRecording();
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCStartRecording), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj));
			}
		}
		
		[XdeRPC]
		private void RPCStartRecording(int trajId)
		{
			var traj = GetTraj(trajId);
			traj.StartRecording();
		}
		
		public void StartRecordingIfPossible(TrajectoryRecorder traj)
		{
			if (xdeIdentity == null)
			{
				traj.StartRecordingIfPossible();
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCStartRecordingIfPossible), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj));
			}
		}
		
		[XdeRPC]
		private void RPCStartRecordingIfPossible(int trajId)
		{
			var traj = GetTraj(trajId);
			traj.StartRecordingIfPossible();
		}
		
		public void PauseRecording(TrajectoryRecorder traj)
		{
			if (xdeIdentity == null)
			{
				traj.PauseRecording();
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCPauseRecording), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj));
			}
		}
		
		[XdeRPC]
		private void RPCPauseRecording(int trajId)
		{
			var traj = GetTraj(trajId);
			traj.PauseRecording();
		}
		
		public void ResumeRecording(TrajectoryRecorder traj)
		{
			if (xdeIdentity == null)
			{
				traj.ResumeRecording();
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCResumeRecording), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj));
			}
		}
		
		[XdeRPC]
		private void RPCResumeRecording(int trajId)
		{
			var traj = GetTraj(trajId);
			traj.ResumeRecording();
		}
		
		public void StopRecording(TrajectoryRecorder traj)
		{
			if (xdeIdentity == null)
			{
				traj.StopRecording();
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCStopRecording), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj));
			}
		}
		
		[XdeRPC]
		private void RPCStopRecording(int trajId)
		{
			var traj = GetTraj(trajId);
			traj.StopRecording();
		}
		
		public void ClearRecording(TrajectoryRecorder traj)
		{
			if (xdeIdentity == null)
			{
				traj.ClearRecording();
			}
			else
			{
				xdeIdentity.CallRPC(nameof(RPCClearRecording), XdeRPCMode.ALL_INCLUDING_SELF, null, GetTrajId(traj));
			}
		}
		
		[XdeRPC]
		private void RPCClearRecording(int trajId)
		{
			var traj = GetTraj(trajId);
			traj.ClearRecording();
		}
		
		/// <summary>
		/// Runs on this peer only and writes to the exportFile of the recorder's TrajectoryData.
		/// </summary>
		public void ExportTrajectory(TrajectoryRecorder traj)
		{
			traj.data.ExportTrajectoryData();
		}
	}
} // end namespace
