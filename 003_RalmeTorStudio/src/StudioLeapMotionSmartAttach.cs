using System.Threading.Tasks;
using UnityEngine;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Hand;
using RalmeTor.Hand.Device;
using Zenject;

namespace RalmeTor.Studio
{
	public class StudioLeapMotionSmartAttach : MonoBehaviour
	{
		/// <summary>
		/// Injected by Zenject; Update dereferences it.
		/// </summary>
		[Inject]
		private LeapMotionManager leapManager;

		public XdeSkeletonTracker handTracker;


		/// <summary>
		/// The Leap Motion's id, which is the ID of the camera actually trackig the hand
		/// </summary>
		private int leapId = 0;

		/// <summary>
		/// The Leap's hand side tracked by the tracking system
		/// </summary>
		private leap_hands handSide;

		public bool enableAtStart = true;

		/// <summary>
		/// Determines if the leap is authorized to attach its handTracker
		/// </summary>
		private bool isEnabled;

		/// <summary>
		/// Specific behaviours for skeletons that can have different positions regarding the rest of the scene.
		/// For exemple, a mocap suit could  be positioned a few meters away from the hands tracked with hand gestures.
		/// This position difference has to be taken into account and to be removed when the skeleton attaches the zone
		/// of the hand gestures, and vice versa, otherwise the skeleton seems to teleport itself between the position it has
		/// before attaching and the one it has after.
		/// </summary>
		public XdePositionBasedManipulator bodyTracker;

		/// <summary>
		/// Determines if the skeleton keeps attach when it is not in the LeapMotion field of view, or if it detaches and
		/// switches back to a default skeleton with one trackable with an other tracking tool (a mocap suit for exemple).
		/// If true, then attaching/detaching is indedendent from the skeleton being in the Leap field of view.
		/// </summary>
		public bool detachWhenOutOfField;


		/// <summary>
		/// If detachWhenOutOfField is true, this is the default skeleton tracked by the skeleton of the user if it leaves
		/// the field of view of this LeapMotion
		/// </summary>
		[HideInInspector]
		public XdeSkeletonTracker outfieldTracker;

		[HideInInspector]
		public float attachTimer = 0.5f;
		/// <summary>
		/// Seconds accumulated toward attachTimer; reset to 0 on any change of hand presence or
		/// after acting.
		/// </summary>
		private float attachTime = 0f;

		private IXdePermissionFilter permissionFilter;

		private XdeScene xdeScene;

		/// <summary>
		/// With no permission filter on the object, permission is always granted.
		/// </summary>
		bool CheckPermission()
		{
			bool ret = true;
			if (permissionFilter != null)
			{
				ret = permissionFilter.HasPermission();
			}
			return ret;
		}

		/// <summary>
		/// Determines if this skeleton is attach to its tracking system
		/// </summary>
		private bool isAttached = false;

		/// <summary>
		/// Determines if this skeleton is in the attaching/detaching phase, where this method is asynchronous
		/// </summary>
		private bool isAttaching = false;

		[HideInInspector]
		[System.Obsolete]
		public string clientId = "";


		private void Reset()
		{
			handTracker = GetComponent<XdeHandTracker>();
		}


		void Awake()
		{
			xdeScene = FindObjectOfType<XdeScene>();
			permissionFilter = GetComponent<IXdePermissionFilter>();

			// handTracker must carry an XdeLeapSkeletonDevice, or Awake throws.
			leapId = handTracker.GetComponent<XdeLeapSkeletonDevice>().deviceId;
			handSide = handTracker.GetComponent<XdeLeapSkeletonDevice>().handSide;
			if (detachWhenOutOfField && permissionFilter == null)
			{
				Debug.LogWarning("LeapSmartAttach permissionFilter is not set: this could lead to awkward behaviours in collaborative scenarios.");
			}
		}

		void OnEnable()
		{
			xdeScene.SimulationStateChangedEvent += SimulationStateChanged;
		}

		void OnDisable()
		{
			xdeScene.SimulationStateChangedEvent -= SimulationStateChanged;
		}

		/// <summary>
		/// Sets is handTracker activity, its name is enable with 'b' as a parameter
		/// </summary>
		/// <param name="b"></param>
		public async Task EnableAsync(bool b)
		{
			if (!CheckPermission())
				return;

			isEnabled = b;
			// Detaches regardless of b, so enabling also returns to the unattached state; Update
			// then reattaches.
			await DetachAsync();
		}

		private async void SimulationStateChanged(SIMULATION_STATE state)
		{
			if (state == SIMULATION_STATE.STOP)
			{
				// On stop all attachment state is cleared without calling detach.
				isAttached = false;
				isAttaching = false;
				attachTime = 0;
				isEnabled = false;
			}
			else if (state == SIMULATION_STATE.PLAY)
			{
				// Enable and Attach if enableAtStart is true
				await EnableAsync(enableAtStart);
			}
		}

		async void Update()
		{
			if (!CheckPermission())
				return;

			if (xdeScene.SimulationState != SIMULATION_STATE.PLAY)
				return;

			if (!isEnabled)
				return;

			// True only if this device currently sees a hand of this side.
			bool leapHasHand = leapManager.HandIds.ContainsKey(leapId) && leapManager.HandIds[leapId].Contains(handSide);

			//Step 1 : handTracker attach feature is independent from its state in the LeapMotion field of view
			if (!detachWhenOutOfField)
			{
				//decides to attach or not the tracked skeleton. Always attaches if not in field of detection.
				if (!isAttached)
				{
					//increases attach timer until it reaches the attach timer value
					if (leapHasHand)
					{
						attachTime += Time.deltaTime;
					}
					//resets timer if the hand is not in field of view
					else
					{
						attachTime = 0f;
					}

					// Example: at 60 fps with attachTimer 0.5 the hand must be seen for about 30
					// consecutive frames.
					if (attachTime >= attachTimer)
					{
						await AttachAsync();
						attachTime = 0;
					}
				}
			}

			//Step 2 : skeleton is attached as it is in the LeapMotion field of view, switches back to mocap if it is not.
			else
			{
				//decides to attach or detach depending on the Leap's hands detection
				if (!isAttached)
				{
					//increases attach timer until it reaches the attach timer value
					if (leapHasHand)
					{
						attachTime += Time.deltaTime;
						if (attachTime >= attachTimer)
						{
							await AttachAsync();
							attachTime = 0;
						}
					}
					//resets timer if the hand is not in field of view
					else
					{
						attachTime = 0f;
					}
				}
				else
				{
					// When attached, the hand must be missing for attachTimer seconds before
					// detaching, which avoids flicker.
					if (!leapHasHand)
					{
						attachTime += Time.deltaTime;
						if (attachTime >= attachTimer)
						{
							await DetachAsync();
							attachTime = 0;
						}
					}
					else
					{
						attachTime = 0f;
					}
				}
			}
		}

		private async Task AttachAsync()
		{
			// isAttaching blocks overlapping attach or detach calls from Update, which is async
			// void and can re-enter each frame.
			if (isAttaching)
			{
				return;
			}

			isAttaching = true;

			// The fallback tracker is released before the hand tracker takes over.
			if (detachWhenOutOfField && outfieldTracker != null)
			{
				await outfieldTracker.DetachAsync();
			}

			bool attachSuccess = await handTracker.AttachAsync();
			// On failure isAttached stays false and the timer restarts, so attachment is retried.
			isAttached = attachSuccess;

			if (!attachSuccess && detachWhenOutOfField && outfieldTracker != null)
			{
				await outfieldTracker.AttachAsync();
			}

			if (isAttached && bodyTracker != null)
			{
				await ((XdeManipulator)bodyTracker).AttachAsync();
			}

			isAttaching = false;

			// Disabled while the attach was in progress: release the hand now.
			if (!isEnabled && isAttached)
			{
				await DetachAsync();
			}
		}

		private async Task DetachAsync()
		{
			if (isAttaching)
			{
				return;
			}

			isAttaching = true;
			// Reverse of AttachAsync: hand and body are released, then the fallback tracker is
			// reattached.
			await handTracker.DetachAsync();

			if (bodyTracker != null)
			{
				await ((XdeManipulator)bodyTracker).DetachAsync();
			}

			//outfieldTracker can be null if not manually set, we could imagine a feature returning to the default Leap's skeleton
			if (detachWhenOutOfField && outfieldTracker != null)
			{
				await outfieldTracker.AttachAsync();
			}

			isAttached = false;
			isAttaching = false;
		}
	}
}
