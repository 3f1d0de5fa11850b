/*
 * Saves a velocity manipulator as a version 0 record. The record holds the velocity provider id, a
 * client id string, the linear and angular scales, then a count of velocity DoFs followed by each
 * DoF as an int. Size walks the same fields as Serialize, so the buffer it sizes fits. On load,
 * the client id is stored on the GameObject's XdeIdentity component, which is added when missing,
 * and the DoF array is rebuilt from the stored count.
 */
using System;
using UnityEngine;


namespace RalmeTor.Studio.SerializerV7
{
	public class XdeSteamVrVelocityManipulatorSerializer : RalmeTor.Studio.SerializerV8.ComponentSerializer<RalmeTor.Studio.XdeXRInputVelocityManipulator>
	{
		static int version = 0;

		public override int Size(RalmeTor.Studio.XdeXRInputVelocityManipulator comp)
		{
			int size = 0;

			size += xde_types.xde_int.size(ref XdeSteamVrVelocityManipulatorSerializer.version);

			// Instance id of the provider's GameObject, or -1 when there is no provider.
			int velocityProviderId = comp.velocityProvider != null ? comp.velocityProvider.gameObject.GetInstanceID() : -1;
			size += xde_types.xde_int.size(ref velocityProviderId);

			// An empty string is counted here and written by Serialize, so a record produced by
			// this class always loads with an empty clientId.
			string clientId = "";
			size += xde_types.xde_string.size(ref clientId);

			size += xde_types.xde_float.size(ref comp.linearScale);
			size += xde_types.xde_float.size(ref comp.angularScale);

			// Example: three DoFs add one count int plus three more ints, with each enum value
			// cast to int.
			int nofDofs = comp.VelocityDoFs.Length;
			size += xde_types.xde_int.size(ref nofDofs);
			for (int dof = 0; dof < nofDofs; ++dof)
			{
				int dofComp = (int) comp.VelocityDoFs[dof];
				size += xde_types.xde_int.size(ref dofComp);
			}

			return size;
		}

		public override int Serialize(byte[] dest, RalmeTor.Studio.XdeXRInputVelocityManipulator comp, int offset)
		{
			int offsetStart = offset;

			offset += xde_types.xde_int.serialize(dest, XdeSteamVrVelocityManipulatorSerializer.version, offset);

			int velocityProviderId = comp.velocityProvider != null ? comp.velocityProvider.gameObject.GetInstanceID() : -1;
			offset += xde_types.xde_int.serialize(dest, velocityProviderId, offset);

			string clientId = "";
			offset += xde_types.xde_string.serialize(dest, clientId, offset);

			offset += xde_types.xde_float.serialize(dest, comp.linearScale, offset);
			offset += xde_types.xde_float.serialize(dest, comp.angularScale, offset);

			int nofDofs = comp.VelocityDoFs.Length;
			offset += xde_types.xde_int.serialize(dest, nofDofs, offset);
			for (int dof = 0; dof < nofDofs; ++dof)
			{
				offset += xde_types.xde_int.serialize(dest, (int)comp.VelocityDoFs[dof], offset);
			}

			return offset - offsetStart;
		}

		/// <summary>
		/// Returns the bytes consumed. Any version other than 0 logs an error and consumes only the
		/// version int.
		/// </summary>
		public override int Deserialize(byte[] src, RalmeTor.Studio.XdeXRInputVelocityManipulator comp, int offset)
		{
			int offsetStart = offset;

			// Version
			int currentVersion = 0;
			offset += xde_types.xde_int.deserialize(src, ref currentVersion, offset);

			if (currentVersion == 0)
			{
				offset += DeserializeV0(src, comp, offset);
			}
			else
			{
				Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + currentVersion + " not supported");
			}

			return offset - offsetStart;
		}

		private static int DeserializeV0(byte[] src, RalmeTor.Studio.XdeXRInputVelocityManipulator comp, int offset)
		{
			int offsetStart = offset;

			// Velocity provider
			offset += ComponentIdSerializer.Deserialize<Core.XdeVelocityProvider>(src, ref comp.velocityProvider, offset);

			// XdeNetwork
			string clientId = "";
			offset += xde_types.xde_string.deserialize(src, ref clientId, offset);
			// Deserializing changes the GameObject: an XdeIdentity is added when none exists, and
			// its clientId is then overwritten with the value read.
			XdeNetwork.XdeIdentity id = comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
			if (id == null)
			{
				id = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
			}
			id.clientId = clientId;

			offset += xde_types.xde_float.deserialize(src, ref comp.linearScale, offset);
			offset += xde_types.xde_float.deserialize(src, ref comp.angularScale, offset);

			int nofDofs = 0;
			offset += xde_types.xde_int.deserialize(src, ref nofDofs, offset);

			// The array is replaced, not resized. A count of 0 gives an empty array and skips the
			// loop, and a negative count makes the allocation throw.
			comp.VelocityDoFs = new XdeXRInputVelocityManipulator.VelocityDoF[nofDofs];
			int dofValue = 0;
			for (int dof = 0; dof < nofDofs; ++dof)
			{
				offset += xde_types.xde_int.deserialize(src, ref dofValue, offset);
				comp.VelocityDoFs[dof] = (XdeXRInputVelocityManipulator.VelocityDoF) dofValue;
			}


			return offset - offsetStart;
		}
	}
}
